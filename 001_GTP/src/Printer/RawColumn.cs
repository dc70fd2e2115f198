using MigraDoc.DocumentObjectModel;

namespace GTP.Printer;

/// <summary>
/// Column header text plus how it is aligned and whether it is totalled.
/// </summary>
public class RawColumn
{
    public string Header { get; set; }
    public ParagraphAlignment Alignment { get; set; }
    /// <summary>
    /// Set together with AggregationType by FromRadGridView when the grid column defines an
    /// aggregate function.
    /// </summary>
    public bool ShouldAggregate { get; set; }
    public AggregationType AggregationType { get; set; }
}
