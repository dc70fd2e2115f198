/*
 * Shows a preview of the children read from an import, lets the user choose which ones to import,
 * and then writes the selected ones through the data service. The constructor builds one
 * ImportStudentViewModel per imported child and binds the list to the grid. Only rows still
 * waiting react to the duplicate checkbox. The import button runs PerformImport, which creates
 * missing classes first and then adds each selected child. Each row's status and the progress bar
 * update as it goes, and the shared counters feed the final summary and the dialog result.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using GTP.Entities;
using GTP.Extensions;
using GTP.Import;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;
using Telerik.Windows.Controls;

namespace GTP.Dialogs;

public partial class ImportPreviewDialog
{
    private readonly ILogger _logger;
    private readonly ImportResult _importResult;
    private readonly IDataServiceProxy _dataServiceProxy;
    private ObservableCollection<ImportStudentViewModel> _students;
    /// <summary>
    /// Each counter goes up once per processed row. Nothing resets them; the import button is
    /// disabled on first click, so they cover a single run.
    /// </summary>
    private int _successCount;
    private int _errorCount;
    private int _skippedCount;

    public ImportPreviewDialog(ImportResult importResult, IDataServiceProxy unitOfWork, ILogger logger)
    {
        // InitializeComponent must run before InitializeData, because InitializeData reads the
        // checkbox state and fills the grid.
        InitializeComponent();
        this.ApplyThemeTitleBar();
        _importResult = importResult;
        _dataServiceProxy = unitOfWork;
        _logger = logger;
        InitializeData();
    }

    private void InitializeData()
    {
        // A null check state counts as unchecked, so duplicates stay selected.
        bool autoDeselectDuplicates = AutoDeselectDuplicatesCheckBox.IsChecked ?? false;
        
        // The initializer sets IsWaiting before IsSelected. The IsSelected setter then finds the
        // row waiting and writes its first status text. For example, a duplicate with the box
        // checked starts as "Bereits vorhanden - wird nicht importiert".
        _students = new ObservableCollection<ImportStudentViewModel>(
            _importResult.ImportedStudents.Select(s => new ImportStudentViewModel
            {
                FirstName = s.FirstName,
                LastName = s.LastName,
                SchoolClassName = s.SchoolClassName,
                AddInfo = s.AddInfo ?? s.AdditionalInformation,
                IsBusChild = s.IsBusChild,
                BusInfo = s.BusInfo,
                NeedsSpecialEducation = s.NeedsSpecialEducation,
                Email = s.Email,
                IsDuplicate = s.IsDuplicate,
                IsWaiting = true,
                IsSelected = !(s.IsDuplicate && autoDeselectDuplicates)
            })
        );
        
        StudentsGrid.ItemsSource = _students;
        UpdateImportSummary();
    }

    private void AutoDeselectDuplicates_Changed(object sender, RoutedEventArgs e)
    {
        // This guards against the handler running before InitializeData has built the list.
        if (_students == null) return;
        bool autoDeselect = AutoDeselectDuplicatesCheckBox.IsChecked ?? false;
        // Only rows still waiting are changed, so finished rows keep their result. Unchecking the
        // box reselects every waiting duplicate and replaces any manual choice.
        var duplicates = _students.Where(s => s.IsDuplicate && s.IsWaiting);
        foreach (var duplicate in duplicates)
        {
            duplicate.IsSelected = !autoDeselect;
        }
    }
    
    private void UpdateImportSummary()
    {
        // The counts come from the raw import result, not from the current selection, so they
        // don't change when rows are deselected.
        int totalCount = _importResult.ImportedStudents.Count;
        int duplicateCount = _importResult.ImportedStudents.Count(s => s.IsDuplicate);
        
        string summary = $"Aus der Datei wurden {totalCount} Kinder ausgelesen.";
        if (totalCount == 1) 
        {
            summary = "Aus der Datei wurde 1 Kind ausgelesen.";
        }
        if (duplicateCount > 0)
        {
            summary += duplicateCount == 1 
                ? "\n1 Kind ist bereits vorhanden (Duplikat)."
                : $"\n{duplicateCount} Kinder sind bereits vorhanden (Duplikate).";
        }

        summary += "\n\n⚠ Hinweis zu Angebotszuweisungen:";
        summary += "\nFür den Import der Angebotszuweisungen müssen vorher die entsprechenden Lehrkräfte und Angebote importiert oder angelegt sein. ";
        summary += "Angebotszuweisungen werden nur für bereits vorhandene Angebote erstellt - ";
        summary += "Kinder ohne passende Angebote werden ohne Angebotszuweisung importiert.";
        
        ImportSummaryText.Text = summary;
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button and checkbox stops a second run and stops the selection from
        // changing mid-import.
        ImportButton.IsEnabled = false;
        AutoDeselectDuplicatesCheckBox.IsEnabled = false;
        CloseButton.Content = "Schließen";
        ImportProgressBar.Visibility = Visibility.Visible;
        
        await PerformImport();
        
        ShowSummary();
        ImportButton.IsDefault = false;
        CloseButton.IsDefault = true;
    }

    private async Task PerformImport()
{
    // Progress spans both phases. With 2 classes and 8 children, totalItems is 10 and each
    // finished item adds 10 percent.
    int totalItems = _students.Count + _importResult.ImportedSchoolClassNames.Count;
    int currentItem = 0;

    // Import classes first
    foreach (var schoolClass in _importResult.ImportedSchoolClassNames)
    {
        // The class list is fetched again on every pass, so a class added earlier in this loop
        // counts as existing. Names match case-insensitively. A failure is only logged, and the
        // loop moves on to the next class.
        try
        {
            // Check if class exists
            var existingClass = (await _dataServiceProxy.GetAllSchoolClassesAsync())
                .FirstOrDefault(sc => string.Equals(sc.Name, schoolClass.Name, StringComparison.OrdinalIgnoreCase));
            
            if (existingClass == null)
            {
                // Only create if doesn't exist
                var newSchoolClass = new SchoolClass
                {
                    Name = schoolClass.Name
                };
                await _dataServiceProxy.AddSchoolClassAsync(newSchoolClass);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error importing class {schoolClass.Name}");
        }

        currentItem++;
        UpdateProgress(currentItem, totalItems);
    }
    
    // Import students
    for (int i = 0; i < _students.Count; i++)
    {
        var studentVm = _students[i];

        // Skip deselected students
        if (!studentVm.IsSelected)
        {
            // IsWaiting is cleared first so later selection changes no longer rewrite this row's
            // status.
            studentVm.IsWaiting = false;
            studentVm.StatusText = studentVm.IsDuplicate ? "Übersprungen (Duplikat)" : "Übersprungen (abgewählt)";
            studentVm.StatusColor = "#9E9E9E";
            // _skippedCount counts every unselected row, whether it is a duplicate or not.
            _skippedCount++;
            currentItem++;
            UpdateProgress(currentItem, totalItems);
            continue;
        }

        studentVm.IsWaiting = false;
        studentVm.IsProcessing = true;
        studentVm.StatusText = "Wird importiert...";
        studentVm.StatusColor = "#1976D2";

        // Scroll to current item
        StudentsGrid.ScrollIntoView(studentVm);
        
        try
        {
            // The class is looked up by name again for each child, including the classes created
            // in the first phase. If no class matches, the exception below sends the row down the
            // same error path as a failed add.
            var schoolClass = (await _dataServiceProxy.GetAllSchoolClassesAsync())
                .FirstOrDefault(sc => string.Equals(sc.Name, studentVm.SchoolClassName, StringComparison.OrdinalIgnoreCase));
                
            if (schoolClass != null)
            {
                var student = new Student
                {
                    FirstName = studentVm.FirstName,
                    LastName = studentVm.LastName,
                    AddInfo = studentVm.AddInfo,
                    SchoolClassId = schoolClass.Id,
                    NeedsSpecialEducation = studentVm.NeedsSpecialEducation,
                    IsBusChild = studentVm.IsBusChild,
                    BusInfo = studentVm.BusInfo,
                    Email = studentVm.Email
                };
                
                await _dataServiceProxy.AddStudentAsync(student);
                studentVm.IsProcessing = false;
                studentVm.IsSuccess = true;
                studentVm.StatusText = "Erfolgreich importiert";
                studentVm.StatusColor = "#4CAF50";
                _successCount++;
            }
            else
            {
                throw new Exception($"Klasse '{studentVm.SchoolClassName}' nicht gefunden");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error importing student {studentVm.LastName}, {studentVm.FirstName}");
            studentVm.IsProcessing = false;
            studentVm.IsError = true;
            studentVm.StatusText = $"Fehler: {ex.Message}";
            studentVm.StatusColor = "#F44336";
            _errorCount++;
        }

        currentItem++;
        UpdateProgress(currentItem, totalItems);
        
        // The short delay gives the UI time to draw the row's new status before the next child
        // starts.
        await Task.Delay(50);
    }
}

    private void UpdateProgress(int current, int total)
    {
        // Division by zero can't happen here, because this runs only inside the loops, so total is
        // at least 1. BeginInvoke queues the value change on the dispatcher instead of setting it
        // immediately.
        double percentage = (double)current / total * 100;
        Dispatcher.BeginInvoke(() => ImportProgressBar.Value = percentage);
    }

    private void ShowSummary()
    {
        ImportProgressBar.Visibility = Visibility.Collapsed;
        SummaryPanel.Visibility = Visibility.Visible;
        
        // The denominator is all rows, including skipped ones. So 5 imported, 2 skipped and 1
        // failed gives "5 von 8".
        string summaryText = $"Es wurden {_successCount} von {_students.Count} Kinder erfolgreich importiert.";
        if (_skippedCount > 0)
        {
            summaryText += $"\nÜbersprungen (abgewählt): {_skippedCount}";
        }

        // Any failed row switches the panel to an orange background and border.
        if (_errorCount > 0)
        {
            summaryText += $"\nFehler: {_errorCount}";
            SummaryPanel.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF3E0"));
            SummaryPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF9800"));
        }

        SummaryText.Text = summaryText;
    }
    
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // The caller sees success only if at least one child was added. Closing before importing,
        // or after an import where every row failed or was skipped, reports false.
        DialogResult = _successCount > 0;
        Close();
    }
    
}

/// <summary>
/// Holds one preview row. The data properties are set once at creation and don't raise change
/// events. The status properties do raise events, so the grid shows progress live.
/// </summary>
public class ImportStudentViewModel : INotifyPropertyChanged
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string SchoolClassName { get; set; }
    public string AddInfo { get; set; }
    
    public bool IsBusChild { get; set; }
    
    public string BusInfo { get; set; }
    
    public bool NeedsSpecialEducation { get; set; }
    
    public string Email { get; set; }
    
    public bool IsDuplicate { get; set; }
    
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // Every selection change reruns UpdateWaitingStatus, so the status text follows the
        // checkbox while the row is still waiting.
        set
        {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
            UpdateWaitingStatus();
        }
    }
    
    private void UpdateWaitingStatus()
    {
        // Once the import has touched a row, PerformImport owns its status, and selection changes
        // no longer alter it.
        if (!IsWaiting) return;
        
        if (!IsSelected)
        {
            StatusText = IsDuplicate ? "Bereits vorhanden - wird nicht importiert" : "Abgewählt - wird nicht importiert";
            // Duplicates keep the same color whether they are selected or not; only the text tells
            // the two cases apart.
            StatusColor = IsDuplicate ? "#FF5722" : "#9E9E9E";
        }
        else
        {
            StatusText = IsDuplicate ? "Bereits vorhanden - wird trotzdem importiert" : "Bereit zum Import";
            StatusColor = IsDuplicate ? "#FF5722" : "#757575";
        }
    }
    
    private bool _isWaiting;
    public bool IsWaiting
    {
        get => _isWaiting;
        set
        {
            _isWaiting = value;
            OnPropertyChanged(nameof(IsWaiting));
        }
    }

    private bool _isProcessing;
    public bool IsProcessing
    {
        get => _isProcessing;
        set
        {
            _isProcessing = value;
            OnPropertyChanged(nameof(IsProcessing));
        }
    }

    private bool _isSuccess;
    public bool IsSuccess
    {
        get => _isSuccess;
        set
        {
            _isSuccess = value;
            OnPropertyChanged(nameof(IsSuccess));
        }
    }

    private bool _isError;
    public bool IsError
    {
        get => _isError;
        set
        {
            _isError = value;
            OnPropertyChanged(nameof(IsError));
        }
    }

    private string _statusText;
    public string StatusText
    {
        get => _statusText;
        set
        {
            _statusText = value;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    private string _statusColor;
    public string StatusColor
    {
        get => _statusColor;
        set
        {
            _statusColor = value;
            OnPropertyChanged(nameof(StatusColor));
        }
    }
    public event PropertyChangedEventHandler PropertyChanged;
    
    /// <summary>
    /// Every caller passes the name explicitly with nameof, so the CallerMemberName default isn't
    /// used.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
