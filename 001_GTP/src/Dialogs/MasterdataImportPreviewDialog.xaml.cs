/*
 * Shows the teachers, classes or offerings read from an import (Excel or another GTP database) with
 * their status, and stores the importable rows when the user confirms: duplicates and rows with an
 * error are skipped, a teacher that was not found leaves the class or offering without teacher.
 * The dialog closes with DialogResult true when at least one row was stored.
 */
using System.Windows;
using System.Windows.Data;
using GTP.Entities;
using GTP.Extensions;
using GTP.Services;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Telerik.Windows.Controls;

namespace GTP.Dialogs;

public partial class MasterdataImportPreviewDialog : Window
{
    private readonly MasterdataImportResult _importResult;
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger _logger;
    /// <summary>
    /// Counts the rows stored by this dialog across teachers, classes and offerings; it decides the
    /// result text and the DialogResult.
    /// </summary>
    private int _importedCount;

    /// <summary>
    /// Asks for the Excel file of a master-data tab; whose is "Lehrkräften", "Klassen" or "Angeboten".
    /// </summary>
    public static string? AskForExcelFile(string whose)
    {
        var openDialog = new OpenFileDialog
        {
            Filter = "Excel Dateien (*.xlsx)|*.xlsx",
            Title = $"Excel-Datei mit {whose} auswählen"
        };
        // Null when the user cancels the file choice.
        return openDialog.ShowDialog() == true ? openDialog.FileName : null;
    }

    /// <summary>
    /// Reads the file and shows what it holds; true when rows were stored. A read error is logged
    /// and shown.
    /// </summary>
    public static async Task<bool> ReadAndShowAsync(Func<Task<MasterdataImportResult>> read, string what, IDataServiceProxy data, ILogger logger)
    {
        try
        {
            // Reading runs inside the try, so a read error is logged and shown in the same way as
            // a dialog error, and the method returns false.
            var dialog = new MasterdataImportPreviewDialog(await read(), data, logger)
            {
                Owner = WindowHelper.GetSafeOwner(),
                Title = $"Excel-Import - {what}"
            };
            // True only when the close handler found stored rows, which tells the caller to
            // reload.
            return dialog.ShowDialog() == true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error importing {What} from Excel", what);
            DialogService.ShowError($"Fehler beim Import: {ex.Message}", "Import-Fehler");
            return false;
        }
    }

    /// <summary>
    /// Saves the Excel template of a master-data tab ("Lehrkräfte", "Klassen", "Angebote") where
    /// the user chooses.
    /// </summary>
    public static void SaveTemplate(string what, Action<string> create, ILogger logger)
    {
        var saveDialog = new SaveFileDialog
        {
            Filter = "Excel Dateien (*.xlsx)|*.xlsx",
            FileName = $"{what}_Vorlage.xlsx",
            Title = $"Vorlage für {what} speichern"
        };
        // A cancelled save dialog ends without a message.
        if (saveDialog.ShowDialog() != true) return;

        try
        {
            // The success message appears only when create returns without throwing.
            create(saveDialog.FileName);
            DialogService.ShowSuccess($"Die Vorlage wurde erfolgreich nach\n{saveDialog.FileName}\ngespeichert.", "Vorlage erstellt");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error creating the {What} template", what);
            DialogService.ShowError($"Fehler beim Erstellen der Vorlage: {ex.Message}", "Fehler");
        }
    }

    public MasterdataImportPreviewDialog(MasterdataImportResult importResult, IDataServiceProxy unitOfWork, ILogger logger)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        _importResult = importResult;
        _dataServiceProxy = unitOfWork;
        _logger = logger;

        // Only one kind is shown: teachers first, then classes, otherwise offerings, even when the
        // offering list is empty.
        if (importResult.ImportedTeachers.Count > 0)
        {
            AddColumns(("Name", "Name"), ("Zusatzinformationen", "AdditionalInformation"), ("Status", "StatusMessage"));
            PreviewGrid.ItemsSource = importResult.ImportedTeachers;
        }
        else if (importResult.ImportedSchoolClasses.Count > 0)
        {
            AddColumns(("Klasse", "Name"), ("Lehrkraft", "TeacherName"), ("Abwesend", "Absent"), ("Zusatzinformationen", "AdditionalInformation"),
                ("Status", "StatusMessage"), ("Hinweis", "WarningMessage"));
            PreviewGrid.ItemsSource = importResult.ImportedSchoolClasses;
        }
        else
        {
            AddColumns(("Kürzel", "Acronym"), ("Name", "Name"), ("Tag", "Day"), ("Art", "OfferingType"), ("Lehrkraft", "TeacherName"),
                ("Ganztags", "FullDay"), ("Raum", "Room"), ("Status", "StatusMessage"), ("Fehler", "ErrorMessage"), ("Hinweis", "WarningMessage"));
            PreviewGrid.ItemsSource = importResult.ImportedOfferings;
        }

        ImportSummaryText.Text = $"{importResult.EntityType}: {importResult.TotalCount} Einträge gelesen, " +
                                 $"{importResult.ValidCount} bereit zum Import, {importResult.DuplicateCount} bereits vorhanden, " +
                                 $"{importResult.ErrorCount} fehlerhaft.";
        // Teachers and classes count as importable when they are not duplicates; offerings must
        // also be free of errors. This matches the filters used by ImportButton_Click.
        ImportButton.IsEnabled = importResult.ImportedTeachers.Any(t => !t.IsDuplicate)
                                 || importResult.ImportedSchoolClasses.Any(c => !c.IsDuplicate)
                                 || importResult.ImportedOfferings.Any(o => !o.IsDuplicate && !o.HasError);
    }

    /// <summary>
    /// Each pair becomes a grid column bound to the named property of the row.
    /// </summary>
    private void AddColumns(params (string Header, string Path)[] columns)
    {
        foreach (var (header, path) in columns)
        {
            PreviewGrid.Columns.Add(new GridViewDataColumn { Header = header, DataMemberBinding = new Binding(path) });
        }
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays off after the run, so the same rows cannot be stored twice; the cancel
        // button becomes a plain close.
        ImportButton.IsEnabled = false;
        CloseButton.Content = "Schließen";
        int failedCount = 0;

        // Rows are stored one at a time; a failed row is counted and the remaining rows are still
        // tried.
        foreach (var teacher in _importResult.ImportedTeachers.Where(t => !t.IsDuplicate))
        {
            if (!await TryAddAsync(teacher.Name, () => _dataServiceProxy.AddTeacherAsync(new Teacher
            {
                Name = teacher.Name,
                AdditionalInformation = teacher.AdditionalInformation
            })))
            {
                failedCount++;
            }
        }

        foreach (var schoolClass in _importResult.ImportedSchoolClasses.Where(c => !c.IsDuplicate))
        {
            // A teacher id of 0 or less means the teacher was not found, so it is stored as null
            // and the class has no teacher.
            if (!await TryAddAsync(schoolClass.Name, () => _dataServiceProxy.AddSchoolClassAsync(new SchoolClass
            {
                Name = schoolClass.Name,
                AdditionalInformation = schoolClass.AdditionalInformation,
                Absent = schoolClass.Absent,
                TeacherId = schoolClass.TeacherId > 0 ? schoolClass.TeacherId : null
            })))
            {
                failedCount++;
            }
        }

        // Offerings are stored under the same rule that enabled the button: not a duplicate and
        // without an error.
        foreach (var offering in _importResult.ImportedOfferings.Where(o => !o.IsDuplicate && !o.HasError))
        {
            if (!await TryAddAsync(offering.Acronym, () => _dataServiceProxy.AddOfferingAsync(new Offering
            {
                Acronym = offering.Acronym,
                Name = offering.Name,
                Day = offering.Day,
                OfferingType = offering.OfferingType,
                TeacherId = offering.TeacherId > 0 ? offering.TeacherId : null,
                FullDay = offering.FullDay,
                Room = offering.Room,
                AdditionalInformation = offering.AdditionalInformation
            })))
            {
                failedCount++;
            }
        }

        // For example, 5 stored and 1 failed gives "5 Einträge wurden importiert, 1 konnten nicht
        // gespeichert werden".
        ResultText.Text = failedCount == 0
            ? $"{_importedCount} Einträge wurden importiert."
            : $"{_importedCount} Einträge wurden importiert, {failedCount} konnten nicht gespeichert werden (siehe Protokoll).";
        ResultText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Swallows and logs any failure under the row's name and returns false, so one bad row cannot
    /// stop the import loop; _importedCount grows only after a successful add.
    /// </summary>
    private async Task<bool> TryAddAsync(string name, Func<Task> add)
    {
        try
        {
            await add();
            _importedCount++;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Import of {Name} failed", name);
            return false;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a run that stored something reports success, so the caller reloads its data.
        DialogResult = _importedCount > 0;
        Close();
    }
}
