/*
 * Shows the child-offering assignments read from an Excel sheet (one row per child, one column per
 * weekday) and stores them when the user confirms. Rows with an error are skipped. For every
 * weekday on which a row names at least one known offering, the child's participations of that day
 * are replaced by the named offerings; days left empty in the sheet stay as they are. The dialog
 * closes with DialogResult true when at least one child was updated.
 */
using System.Windows;
using System.Windows.Data;
using GTP.Entities;
using GTP.Extensions;
using GTP.Services;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;
using Telerik.Windows.Controls;

namespace GTP.Dialogs;

public partial class StudentParticipationImportDialog : Window
{
    private readonly StudentParticipationImportResult _importResult;
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger _logger;
    /// <summary>
    /// Number of children whose assignments were saved; it decides the DialogResult.
    /// </summary>
    private int _updatedCount;

    public StudentParticipationImportDialog(StudentParticipationImportResult importResult, IDataServiceProxy unitOfWork, ILogger logger)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        _importResult = importResult;
        _dataServiceProxy = unitOfWork;
        _logger = logger;

        foreach (var (header, path) in new[]
                 {
                     ("Zeile", "RowNumber"), ("Kind", "StudentDisplayName"), ("Montag", "MondayOfferingsText"),
                     ("Dienstag", "TuesdayOfferingsText"), ("Mittwoch", "WednesdayOfferingsText"),
                     ("Donnerstag", "ThursdayOfferingsText"), ("Freitag", "FridayOfferingsText"),
                     ("Status", "StatusMessage"), ("Fehler", "ErrorMessage"), ("Hinweis", "WarningMessage")
                 })
        {
            PreviewGrid.Columns.Add(new GridViewDataColumn { Header = header, DataMemberBinding = new Binding(path) });
        }
        PreviewGrid.ItemsSource = importResult.ImportedParticipations;

        ImportSummaryText.Text = $"{importResult.TotalCount} Zeilen gelesen, {importResult.ValidCount} bereit zum Import, " +
                                 $"{importResult.ErrorCount} fehlerhaft, {importResult.WarningCount} mit Hinweis.";
        // Importing is only offered when at least one row is valid.
        ImportButton.IsEnabled = importResult.ValidCount > 0;
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays off after the run, so the assignments are not applied twice.
        ImportButton.IsEnabled = false;
        CloseButton.Content = "Schließen";
        int failedCount = 0;

        // Rows with an error, or with no matching child, are skipped.
        foreach (var row in _importResult.ImportedParticipations.Where(p => !p.HasError && p.Student != null))
        {
            try
            {
                var student = row.Student;
                foreach (var dayOfferings in new[] { row.MondayOfferings, row.TuesdayOfferings, row.WednesdayOfferings, row.ThursdayOfferings, row.FridayOfferings })
                {
                    // Only entries that are valid and resolved to an offering count; a day with
                    // none of them keeps the child's existing participations.
                    var offerings = dayOfferings.Where(a => a.IsValid && a.Offering != null).Select(a => a.Offering).ToList();
                    if (offerings.Count == 0)
                        continue;

                    // The day comes from the first offering of the column. For example, a Monday
                    // cell naming two offerings removes all Monday participations and adds those
                    // two.
                    var day = offerings[0].Day;
                    student.Participations.RemoveAll(p => p.Offering != null && p.Offering.Day == day);
                    foreach (var offering in offerings)
                    {
                        student.AddParticipation(new Participation
                        {
                            Offering = offering,
                            OfferingId = offering.Id,
                            StudentId = student.Id
                        });
                    }
                }

                // Each child is saved separately; a failure is logged with its row number and
                // counted, and the later rows are still processed.
                await _dataServiceProxy.UpdateStudentAsync(student);
                _updatedCount++;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Import of the assignments in row {Row} failed", row.RowNumber);
                failedCount++;
            }
        }

        ResultText.Text = failedCount == 0
            ? $"Die Angebote von {_updatedCount} Kindern wurden übernommen."
            : $"Die Angebote von {_updatedCount} Kindern wurden übernommen, {failedCount} konnten nicht gespeichert werden (siehe Protokoll).";
        ResultText.Visibility = Visibility.Visible;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // True when at least one child was updated, so the caller reloads.
        DialogResult = _updatedCount > 0;
        Close();
    }
}
