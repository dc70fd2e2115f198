using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GTP.Models;

/// <summary>
/// Represents the mapping between a CSV column and a StudentData field
/// </summary>
public class CsvColumnMapping : INotifyPropertyChanged
{
    /// <summary>
    /// The 0-based index of the column in the CSV file
    /// </summary>
    public int ColumnIndex { get; set; }
    
    /// <summary>
    /// The original header name from the CSV file
    /// </summary>
    public string OriginalHeaderName { get; set; }
    
    /// <summary>
    /// Notification is raised only for MappedField, since that is the value the user changes in the
    /// mapping view.
    /// </summary>
    private CsvFieldType _mappedField;
    
    /// <summary>
    /// The StudentData field this column maps to
    /// </summary>
    public CsvFieldType MappedField
    {
        get => _mappedField;
        set
        {
            // Assigning the same field again raises no notification.
            if (_mappedField != value)
            {
                _mappedField = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Whether this mapping was automatically suggested
    /// </summary>
    public bool IsAutoSuggestion { get; set; }
    
    /// <summary>
    /// Sample values from this column for preview
    /// </summary>
    public List<string> SampleValues { get; set; } = [];
    
    public event PropertyChangedEventHandler? PropertyChanged;
    
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
