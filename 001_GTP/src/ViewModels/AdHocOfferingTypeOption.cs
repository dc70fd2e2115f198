/*
 * Pairs an offering type with its display text as an immutable option; the constructor sets both
 * values once and nothing changes them afterwards.
 */
using GTP.Types;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace GTP.ViewModels;

public class AdHocOfferingTypeOption
{
    /// <summary>
    /// The label is stored exactly as passed, with no null or empty check.
    /// </summary>
    public AdHocOfferingTypeOption(OfferingType value, string label)
    {
        Value = value;
        Label = label;
    }

    public OfferingType Value { get; }
    public string Label { get; }
}
