/*
 * Shows the students read from an import file in a grid and, on request, writes them to the data
 * service and reports the outcome. The constructor copies the parsed rows into view models bound
 * to the grid and fills in an explanatory summary. Clicking import first creates any missing
 * school classes, then adds each non-duplicate student to its class by name. While it runs, each
 * row's status and a progress bar are updated. Counts kept during that run decide the final
 * summary and the dialog result on close.
 */
using GTP.Entities;
using GTP.Extensions;
using GTP.UI.Services.Proxy;
using GTP.Import;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace GTP.Dialogs
{
    public partial class ImportPreviewDialog : Window
    {
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger _logger;
        private readonly ImportResult _importResult;
        /// <summary>
        /// Row view models bound to StudentsGrid; built once from the import result, then changed
        /// in place so the grid shows each row's status during the import.
        /// </summary>
        private ObservableCollection<ImportStudentViewModel> _students;
        /// <summary>
        /// Incremented only in the student loop of PerformImport; class import failures are logged
        /// but not counted here.
        /// </summary>
        private int _successCount;
        private int _errorCount;

        public ImportPreviewDialog(ImportResult importResult, IDataServiceProxy unitOfWork, ILogger logger)
        {
            // Must run before InitializeData, which uses StudentsGrid and ImportSummaryText
            // created here.
            InitializeComponent();
            this.ApplyThemeTitleBar();

            _importResult = importResult;
            _dataServiceProxy = unitOfWork;
            _logger = logger;

            InitializeData();
        }
        private void InitializeData()
        {
            // Duplicates are already marked in the preview with their own status text and color,
            // and every row starts as waiting until the import loop reaches it.
            _students = new ObservableCollection<ImportStudentViewModel>(
                _importResult.ImportedStudents.Select(s => new ImportStudentViewModel
                {
                    FirstName = s.FirstName,
                    LastName = s.LastName,
                    SchoolClassName = s.SchoolClassName,
                    AddInfo = s.AddInfo,
                    IsBusChild = s.IsBusChild,
                    BusInfo = s.BusInfo,
                    NeedsSpecialEducation = s.NeedsSpecialEducation,
                    Email = s.Email,
                    IsDuplicate = s.IsDuplicate,
                    StatusText = s.IsDuplicate ? "Bereits vorhanden" : "Bereit zum Import",
                    StatusColor = s.IsDuplicate ? "#FF5722" : "#757575",
                    IsWaiting = true
                }));

            StudentsGrid.ItemsSource = _students;
            UpdateImportSummary();
        }


        private void UpdateImportSummary()
        {
            var studentCount = _importResult.ImportedStudents.Count;
            var message = $"Aus der Datei wurden {studentCount} Kinder ausgelesen.";
            // The singular case replaces the whole sentence, since the plural wording fits every
            // other count, including zero.
            if (studentCount == 1)
            {
                message = "Aus der Datei wurde 1 Kind ausgelesen.";
            }

            // Hinweis zu Angebotszuweisungen
            message += "\n\n⚠ Hinweis zu Angebotszuweisungen:\n";
            message += "Für den Import der Angebotszuweisungen müssen vorher die entsprechenden Lehrkräfte und Angebote importiert oder angelegt sein. ";
            message += "Angebotszuweisungen werden nur für bereits vorhandene Angebote erstellt - ";
            message += "Kinder ohne passende Angebote werden ohne Angebotszuweisung importiert.";

            ImportSummaryText.Text = message;
        }

        private async void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops a second run from being started while the awaited import
            // is still in progress.
            ImportButton.IsEnabled = false;
            CloseButton.Content = "Schließen";
            ImportProgressBar.Visibility = Visibility.Visible;
            await PerformImport();
            ShowSummary();
            // After the run, the default button moves so that Enter closes the dialog instead of
            // targeting the disabled import button.
            ImportButton.IsDefault = false;
            CloseButton.IsDefault = true;
        }


        private async Task PerformImport()
        {
            // Progress counts classes and students together: 3 classes and 7 students give 10
            // items, so after the fourth item the bar reads 40 percent.
            int totalItems = _students.Count + _importResult.ImportedSchoolClassNames.Count;
            int currentItem = 0;

            // Import Classes
            foreach (var schoolClass in _importResult.ImportedSchoolClassNames)
            {
                try
                {
                    // The class list is fetched anew for each name, so a class added earlier in
                    // this loop is found again, and a name repeated with different case is created
                    // only once.
                    var existingClass = (await _dataServiceProxy.GetAllSchoolClassesAsync())
                        .FirstOrDefault(sc => string.Equals(sc.Name, schoolClass.Name, StringComparison.OrdinalIgnoreCase));

                    if (existingClass == null)
                    {
                        var newClass = new SchoolClass
                        {
                            Name = schoolClass.Name
                        };
                        await _dataServiceProxy.AddSchoolClassAsync(newClass);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error importing class {schoolClass.Name}");
                }

                currentItem++;
                UpdateProgress(currentItem, totalItems);
            }

            // Import Students
            for (int i = 0; i < _students.Count; i++)
            {
                var studentVm = _students[i];
                // Duplicate rows are skipped without calling the data service but still advance
                // the progress, so the bar ends at 100 percent.
                if (studentVm.IsDuplicate)
                {
                    studentVm.IsWaiting = false;
                    currentItem++;
                    UpdateProgress(currentItem, totalItems);
                    continue;
                }
                studentVm.IsWaiting = false;
                studentVm.IsProcessing = true;
                studentVm.StatusText = "Wird importiert...";
                studentVm.StatusColor = "#1976D2";

                // Scroll to current row
                StudentsGrid.ScrollIntoView(studentVm);

                try
                {
                    // Classes were created in the first loop, so this case-insensitive lookup by
                    // name normally finds the student's class; the list is again fetched for each
                    // row.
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
                        // Thrown so that a missing class takes the same path as a failed add: it
                        // is logged, the row is marked as an error with this message, and it is
                        // counted.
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
                // Yields briefly after each row so the grid and progress bar can repaint between
                // rows.
                await Task.Delay(50); // Small delay for visual feedback
            }
        }

        private void UpdateProgress(int current, int total)
        {
            // total is never zero here, because UpdateProgress is only called from inside a loop
            // over at least one item.
            var percentage = (double)current / total * 100;
            // Queued on the dispatcher rather than set directly; each call captures its own
            // percentage, so every queued update shows the value for that step.
            Dispatcher.BeginInvoke(() => ImportProgressBar.Value = percentage);
        }

        private void ShowSummary()
        {
            ImportProgressBar.Visibility = Visibility.Collapsed;
            SummaryPanel.Visibility = Visibility.Visible;

            // Rows marked as duplicates still count toward the total but are skipped, not
            // imported.
            var message = $"Es wurden {_successCount} von {_students.Count} Kinder erfolgreich importiert.";

            // Any failed student switches the summary panel to a warning background and border.
            if (_errorCount > 0)
            {
                message += $"\nFehler: {_errorCount}";
                SummaryPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF3E0"));
                SummaryPanel.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800"));
            }

            SummaryText.Text = message;
        }


        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The caller sees true only if at least one student was added; a run with only
            // failures or duplicates, or closing without a run, yields false.
            DialogResult = _successCount > 0;
            Close();
        }
    }
}
