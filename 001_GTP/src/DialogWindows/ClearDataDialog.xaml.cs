/*
 * Lets the user pick any of four data categories (children with their offering assignments,
 * offerings, teachers, school classes), confirms the choice, then has the data service delete each
 * picked category and reload its entity type. The Clear button handler drives the flow: it checks
 * the selection, builds a confirmation text, then calls PerformDataClear followed by
 * RefreshEntityTypesAfterClear. The four checkbox-backed properties are the shared state that
 * every step reads.
 */
using System;
using System.Windows;
using GTP.Entities;
using GTP.Extensions;
using GTP.UI.Services.Proxy;
using GTP.Services;
using Microsoft.Extensions.Logging;

namespace GTP.DialogWindows
{
    public partial class ClearDataDialog : Window
    {
        private readonly IDataServiceProxy _dataService;
        private readonly ILogger _logger;

        /// <summary>
        /// The checkbox is read on every access, and a null (indeterminate) state counts as not
        /// selected, the same as false.
        /// </summary>
        public bool ClearStudents => ClearStudentsCheckBox.IsChecked == true;
        public bool ClearOfferings => ClearOfferingsCheckBox.IsChecked == true;
        public bool ClearTeachers => ClearTeachersCheckBox.IsChecked == true;
        public bool ClearSchoolClasses => ClearSchoolClassesCheckBox.IsChecked == true;

        public ClearDataDialog(IDataServiceProxy dataService, ILogger logger)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            _dataService = dataService;
            _logger = logger;
        }

        private async void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Check if at least one category is selected
                if (!ClearStudents && !ClearOfferings && !ClearTeachers && !ClearSchoolClasses)
                {
                    DialogService.ShowInfo(
                        "Bitte wählen Sie mindestens eine Kategorie zum Löschen aus.",
                        "Keine Auswahl");
                    return;
                }

                // Build confirmation message
                var confirmMessage = "Sind Sie sicher, dass Sie die ausgewählten Daten löschen möchten?\n\n";
                // Example: with only students and teachers checked, the message gets two bullet
                // lines, children first and then teachers, in the order of the checks below.
                confirmMessage += "Folgende Daten werden gelöscht:\n";
                
                if (ClearStudents)
                    confirmMessage += "• Kinder und Angebotszuweisungen\n";
                if (ClearOfferings)
                    confirmMessage += "• Angebote\n";
                if (ClearTeachers)
                    confirmMessage += "• Lehrkräfte\n";
                if (ClearSchoolClasses)
                    confirmMessage += "• Schulklassen\n";
                    
                confirmMessage += "\nDieser Vorgang kann nicht rückgängig gemacht werden!";

                // A false answer returns with the button still enabled and the dialog open, so the
                // user can change the selection.
                if (!DialogService.Confirm(
                    confirmMessage,
                    "Daten löschen - Letzte Bestätigung",
                    "Ja, löschen",
                    "Abbrechen"))
                {
                    return;
                }

                // Disable button and show progress
                ClearButton.IsEnabled = false;
                // The button is disabled before the awaits so that a second click cannot start
                // another clear while the first is still running.
                ClearButton.Content = "Lösche Daten...";

                await PerformDataClear();

                // Refresh entity types to update the UI
                await RefreshEntityTypesAfterClear();

                _logger.LogInformation("Data clearing completed successfully");

                DialogService.ShowSuccess(
                    "Die ausgewählten Daten wurden erfolgreich gelöscht.",
                    "Daten gelöscht");

                // The caller of ShowDialog sees true here even if the refresh failed, because
                // refresh errors are swallowed.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during data clearing");
                DialogService.ShowError(
                    $"Fehler beim Löschen der Daten: {ex.Message}",
                    "Fehler beim Löschen");

                // Re-enable button
                ClearButton.IsEnabled = true;
                // Categories cleared before the failure stay cleared, and the dialog stays open so
                // the user can try again.
                ClearButton.Content = "Daten löschen";
            }
        }

        /// <summary>
        /// Clears one category at a time in a fixed order: students, offerings, school classes,
        /// then teachers. Each call is awaited before the next one starts. A failure skips the
        /// remaining categories, and the exception is logged and rethrown so the click handler can
        /// report it.
        /// </summary>
        private async System.Threading.Tasks.Task PerformDataClear()
        {
            try
            {
                if (ClearStudents)
                {
                    _logger.LogInformation("Clearing students and participations");
                    await _dataService.ClearAllStudentsAsync();
                }

                if (ClearOfferings)
                {
                    _logger.LogInformation("Clearing offerings");
                    await _dataService.ClearAllOfferingsAsync();
                }

                if (ClearSchoolClasses)
                {
                    _logger.LogInformation("Clearing school classes");
                    await _dataService.ClearAllSchoolClassesAsync();
                }

                if (ClearTeachers)
                {
                    _logger.LogInformation("Clearing teachers");
                    await _dataService.ClearAllTeachersAsync();
                }

                _logger.LogInformation("Data clearing operations completed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during data clearing operations");
                throw;
            }
        }

        /// <summary>
        /// Reloads only the entity types that were cleared. Errors are logged and not rethrown, so
        /// a failed reload still ends with the success message.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshEntityTypesAfterClear()
        {
            try
            {
                _logger.LogInformation("Refreshing entity types after data clearing");

                if (ClearStudents)
                {
                    await _dataService.LoadEntityTypeAsync<Student>();
                }
                if (ClearOfferings)
                {
                    await _dataService.LoadEntityTypeAsync<Offering>();
                }
                if (ClearSchoolClasses)
                {
                    await _dataService.LoadEntityTypeAsync<SchoolClass>();
                }
                if (ClearTeachers)
                {
                    await _dataService.LoadEntityTypeAsync<Teacher>();
                }

                _logger.LogInformation("Entity types refreshed successfully after data clearing");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error refreshing entity types after data clearing");
                // Don't rethrow - refresh failure shouldn't fail the entire operation
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller that nothing was deleted.
            DialogResult = false;
            Close();
        }
    }
}
