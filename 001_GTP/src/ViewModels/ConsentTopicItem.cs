/*
 * Holds an editable consent topic whose fields raise change notifications through
 * toolkit-generated properties. It also holds a status grid row, with a student's name and class,
 * whose Cells map keys to a display text and a tooltip.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GTP.ViewModels;

public partial class ConsentTopicItem : ObservableObject
{
    [ObservableProperty] private string key;
    [ObservableProperty] private string title;
    [ObservableProperty] private string text;
    [ObservableProperty] private bool isActive;
}

public class ConsentStatusRow
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string ClassName { get; set; }
    /// <summary>
    /// Cells has no setter, so callers add entries to the existing dictionary instead of replacing
    /// it.
    /// </summary>
    public Dictionary<string, ConsentStatusCell> Cells { get; } = new();
}

public class ConsentStatusCell
{
    public string Text { get; set; }
    public string Tooltip { get; set; }
}
