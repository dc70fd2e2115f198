using GTP.Entities;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GTP.DialogWindows;

/// <summary>
/// Holds one row of the apply-to-class preview grid. The descriptive texts are set once when the
/// row is created and never raise change events. The four status flags and the status text and
/// colour raise PropertyChanged on every set, even when the value is unchanged, so the grid shows
/// each step of the apply loop. The class does not keep the flags mutually exclusive: the dialog
/// clears IsWaiting and IsProcessing itself before setting success or error.
/// </summary>
public class ApplyToClassStudentViewModel : INotifyPropertyChanged
{
    public Student Student { get; set; } = null!;
    public string ClassName { get; set; } = null!;
    public string FullName { get; set; } = null!;
    public string CurrentOfferings { get; set; } = null!;
    public string NewOfferings { get; set; } = null!;

    private bool _isWaiting;
    public bool IsWaiting
    {
        get => _isWaiting;
        set
        {
            _isWaiting = value;
            OnPropertyChanged();
        }
    }

    private bool _isProcessing;
    public bool IsProcessing
    {
        get => _isProcessing;
        set
        {
            _isProcessing = value;
            OnPropertyChanged();
        }
    }

    private bool _isSuccess;
    public bool IsSuccess
    {
        get => _isSuccess;
        set
        {
            _isSuccess = value;
            OnPropertyChanged();
        }
    }

    private bool _isError;
    public bool IsError
    {
        get => _isError;
        set
        {
            _isError = value;
            OnPropertyChanged();
        }
    }

    private string _statusText = null!;
    public string StatusText
    {
        get => _statusText;
        set
        {
            _statusText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Holds a hex colour string, such as "#4CAF50", that the dialog sets for each status.
    /// </summary>
    private string _statusColor = null!;
    public string StatusColor
    {
        get => _statusColor;
        set
        {
            _statusColor = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the name of the calling property setter, so each setter raises its
    /// own property name.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
