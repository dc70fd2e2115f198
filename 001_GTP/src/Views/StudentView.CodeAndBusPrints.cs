/*
 * Prints parent registration letters, daily-choice QR cards, bus children lists and the all-day
 * timetable, and saves which grid columns are visible. Each drop-down print handler follows one
 * path: it closes the drop-down at once, turns on the ViewModel's loading overlay with a message,
 * pauses briefly so the overlay can draw, builds a printer from the ViewModel's Configuration,
 * students and LicenceOwner, and opens it in a PrintPreviewWindow. A finally block then clears
 * IsLoading on every exit. Letters and QR cards first ask StudentCodeManagementService to generate
 * any missing codes and pass a QRCodeService to the printer. The column chooser writes one
 * visibility entry per named grid column under the "StudentView" key and persists the
 * configuration.
 */
using GTP.Common;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Services;
using GTP.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Chart;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using System.Text.RegularExpressions;

namespace GTP.Views
{
    /**************************************/
    public partial class StudentView : System.Windows.Controls.UserControl
    {
    /**************************************/

        #region EventHandler
        /**************************************/
        private async void OnlineRegistrationLetterClassPrintButton_Click(object sender, RoutedEventArgs e)
        {
            // ✅ DropDown erst schließen
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke at Send priority runs on the UI thread and waits until the
                // drop-down has closed, so the popup is gone before the modal class dialog opens
                // over it.
                SendDropDownButton.IsOpen = false;
            }, System.Windows.Threading.DispatcherPriority.Send);

            // The loading overlay and its message are set only when a ViewModel is attached; the
            // finally block checks for it in the same way.
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Klassenauswahl...";
            }

            // The try/finally covers every exit: the early return on an empty selection, a
            // cancelled dialog, and exceptions from the services or printer. In each case
            // IsLoading is reset.
            try
            {
                // Awaiting a short delay returns control to the dispatcher for a moment, so the
                // overlay and "Klassenauswahl..." can render before ShowDialog starts its modal
                // loop.
                await Task.Delay(10);

                // Classes are ordered by the first number in their name, then by full name. This
                // gives "5a", "5b", "10a" rather than the plain string order "10a", "5a", "5b".
                // Names with no digits get int.MaxValue and sort last.
                SelectClassesDialog selectClassesDialog = new SelectClassesDialog([.. ViewModel.SchoolClasses
                                                                                         .OrderBy(sc => ExtractClassNumber(sc.Name))
                                                                                         .ThenBy(sc => sc.Name)])
                {
                    Owner = Window.GetWindow(this)
                };

                // ShowDialog returns bool?, so only an explicit true continues. Cancel or closing
                // the window skips printing, and the finally block still clears the overlay.
                if (selectClassesDialog.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Online-Anmeldung wird vorbereitet...";

                    // The dialog can be confirmed with nothing ticked, so the count is checked
                    // here before any codes are generated.
                    List<SchoolClass> selectedClasses = selectClassesDialog.GetSelectedClasses();

                    // With no classes chosen the user gets a hint and the handler returns; the
                    // finally block still turns the overlay off.
                    if (selectedClasses.Count == 0)
                    {
                        DialogService.ShowInfo("Bitte wählen Sie mindestens eine Klasse aus.", Consts.APP_TITLE, "OK", FontAwesome6.EFontAwesomeIcon.Brands_Font_Awesome);
                        return;
                    }

                    // A student is included when their SchoolClass is in the chosen list, using
                    // Contains with SchoolClass equality. The output is sorted by class name, then
                    // last name, then first name. A null value becomes "", so missing names sort
                    // first.
                    List<Student> studentsToPrint = [.. ViewModel.Students
                                                                  .Where(s => selectedClasses.Contains(s.SchoolClass))
                                                                  .OrderBy(s => s.SchoolClass?.Name ?? "")
                                                                  .ThenBy(s => s.LastName ?? "")
                                                                  .ThenBy(s => s.FirstName ?? "")];

                    // The services are resolved from the App's ServiceProvider on each click. The
                    // direct cast assumes Application.Current is the App type.
                    Services.OnlineParentApp.StudentCodeManagementService onlineService = ((App)Application.Current).ServiceProvider.GetRequiredService<Services.OnlineParentApp.StudentCodeManagementService>();
                    IDataService dataService = ((App)Application.Current).ServiceProvider.GetRequiredService<IDataService>();

                    // The call gets only the data service, not studentsToPrint, so its scope is
                    // not limited to the chosen classes. Item1 of the returned tuple is the number
                    // of newly generated codes.
                    var result = await onlineService.EnsureAllStudentsHaveCodesAsync(dataService);
                    int generatedCount = result.Item1;

                    // The count of new codes is shown for half a second only when at least one was
                    // created; otherwise the message is left unchanged.
                    if (generatedCount > 0)
                    {
                        ViewModel.LoadingMessage = $"{generatedCount} Codes wurden generiert...";
                        await Task.Delay(500);
                    }

                    Services.OnlineParentApp.QRCodeService qrService = ((App)Application.Current).ServiceProvider.GetRequiredService<Services.OnlineParentApp.QRCodeService>();
                    ILogger<Printer.OnlineRegistrationLetterPrinter> printerLogger = ((App)Application.Current).ServiceProvider.GetRequiredService<ILogger<Printer.OnlineRegistrationLetterPrinter>>();

                    // The letter printer gets the selected students in their sorted order and the
                    // QR service. The codes ensured just above must exist before this point.
                    Printer.OnlineRegistrationLetterPrinter onlineRegistrationPrinter = new(ViewModel.Configuration,
                                                                                            studentsToPrint,
                                                                                            ViewModel.LicenceOwner,
                                                                                            qrService,
                                                                                            printerLogger);
                    // This pause lets the overlay repaint before the preview window is built.
                    await Task.Delay(200);

                    IServiceProvider serviceProvider = (Application.Current as App)?.ServiceProvider;
                    // Show is non-modal, so the handler continues into finally and clears
                    // IsLoading while the portrait preview stays open, owned by this view's
                    // window.
                    PrintPreviewWindow previewWindow = new PrintPreviewWindow(onlineRegistrationPrinter, Printer.GTPOrientation.PORTRAIT, serviceProvider)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    previewWindow.Show();
                }
            }
            finally
            {
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = false;
                }
            }
        }

        /**************************************/
        private async void OnlineRegistrationLetterNamePrintButton_Click(object sender, RoutedEventArgs e)
        {
            // ✅ DropDown erst schließen
            Application.Current.Dispatcher.Invoke(() =>
            {
                // This closes the drop-down synchronously before the student list is built, as in
                // the class-based letter handler.
                SendDropDownButton.IsOpen = false;
            }, System.Windows.Threading.DispatcherPriority.Send);

            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Schülerauswahl...";
            }

            try
            {
                // Yields once so the loading message appears before the selection dialog blocks.
                await Task.Delay(10);

                // The dialog gets plain selection items sorted by last name, then first name. Each
                // item carries the first name, last name and class name text, starts unticked, and
                // stands at the same position as its Student in orderedStudents.
                var orderedStudents = ViewModel.Students.OrderBy(s => s.LastName).ThenBy(s => s.FirstName).ToList();
                var students = orderedStudents.Select(s => new DialogWindows.StudentSelectionItem
                {
                    FirstName = s.FirstName,
                    LastName = s.LastName,
                    ClassName = s.SchoolClass?.Name ?? "",
                    IsSelected = false
                }).ToList();

                SelectStudentsDialog selectStudentsDialog = new SelectStudentsDialog(students,
                                                         "Schülerauswahl für Online-Anmeldung",
                                                         "Bitte wählen Sie die Schüler aus, für die Online-Anmeldung-Briefe gedruckt werden sollen:")
                { Owner = Window.GetWindow(this) };

                // Only a confirmed dialog continues; any other result falls through to the finally
                // block.
                if (selectStudentsDialog.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Online-Anmeldung wird vorbereitet...";

                    // The selected items are copied into a list so they can be counted below.
                    List<DialogWindows.StudentSelectionItem> selectedStudents = [.. selectStudentsDialog.SelectedStudents];

                    // Confirming with nobody ticked shows a hint and stops before any codes are
                    // generated.
                    if (selectedStudents.Count == 0)
                    {
                        DialogService.ShowInfo("Bitte wählen Sie mindestens einen Schüler aus.", Consts.APP_TITLE, "OK", FontAwesome6.EFontAwesomeIcon.Brands_Font_Awesome);
                        return;
                    }

                    // Students are matched back by position, not by name. The result is then
                    // sorted by class, last name and first name.
                    var tickedStudents = orderedStudents.Where((s, i) => students[i].IsSelected).ToList();
                    List<Student> studentsToPrint = [.. ViewModel.Students
                                                                  .Where(s => tickedStudents.Contains(s))
                                                                  .OrderBy(s => s.SchoolClass?.Name ?? "")
                                                                  .ThenBy(s => s.LastName ?? "")
                                                                  .ThenBy(s => s.FirstName ?? "")];

                    Services.OnlineParentApp.StudentCodeManagementService onlineService = ((App)Application.Current).ServiceProvider.GetRequiredService<Services.OnlineParentApp.StudentCodeManagementService>();
                    IDataService dataService = ((App)Application.Current).ServiceProvider.GetRequiredService<IDataService>();

                    // As in the class path, code generation gets only the data service, not the
                    // selected students.
                    var result = await onlineService.EnsureAllStudentsHaveCodesAsync(dataService);
                    int generatedCount = result.Item1;

                    if (generatedCount > 0)
                    {
                        ViewModel.LoadingMessage = $"{generatedCount} Codes wurden generiert...";
                        await Task.Delay(500);
                    }

                    Services.OnlineParentApp.QRCodeService qrService = ((App)Application.Current).ServiceProvider.GetRequiredService<Services.OnlineParentApp.QRCodeService>();
                    ILogger<Printer.OnlineRegistrationLetterPrinter> printerLogger = ((App)Application.Current).ServiceProvider.GetRequiredService<ILogger<Printer.OnlineRegistrationLetterPrinter>>();

                    Printer.OnlineRegistrationLetterPrinter onlineRegistrationPrinter = new(ViewModel.Configuration,
                                                                                            studentsToPrint,
                                                                                            ViewModel.LicenceOwner,
                                                                                            qrService,
                                                                                            printerLogger);
                    await Task.Delay(200);

                    IServiceProvider serviceProvider = (Application.Current as App)?.ServiceProvider;
                    // The portrait preview opens non-modally, so the overlay is cleared as soon as
                    // it is shown.
                    PrintPreviewWindow previewWindow = new PrintPreviewWindow(onlineRegistrationPrinter, Printer.GTPOrientation.PORTRAIT, serviceProvider)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    previewWindow.Show();
                }
            }
            finally
            {
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = false;
                }
            }
        }

        /**************************************/
        private async void DailySelectionQrClassPrintButton_Click(object sender, RoutedEventArgs e)
        {
            // ✅ DropDown erst schließen
            Application.Current.Dispatcher.Invoke(() =>
            {
                // This closes the drop-down before the class dialog opens.
                SendDropDownButton.IsOpen = false;
            }, System.Windows.Threading.DispatcherPriority.Send);

            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Klassenauswahl...";
            }

            try
            {
                // The brief yield lets the overlay render before the modal dialog starts.
                await Task.Delay(10);

                // This uses the same class order as the letter handler: numeric part first, then
                // name, with digitless names last.
                SelectClassesDialog selectClassesDialog = new SelectClassesDialog([.. ViewModel.SchoolClasses
                                                                                         .OrderBy(sc => ExtractClassNumber(sc.Name))
                                                                                         .ThenBy(sc => sc.Name)])
                {
                    Owner = Window.GetWindow(this)
                };

                if (selectClassesDialog.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Tageswahl-QR-Codes werden vorbereitet...";

                    List<SchoolClass> selectedClasses = selectClassesDialog.GetSelectedClasses();

                    // An empty confirmed selection shows a hint and returns, so the shared QR
                    // routine never receives an empty list from this path.
                    if (selectedClasses.Count == 0)
                    {
                        DialogService.ShowInfo("Bitte wählen Sie mindestens eine Klasse aus.", Consts.APP_TITLE, "OK", FontAwesome6.EFontAwesomeIcon.Brands_Font_Awesome);
                        return;
                    }

                    // Class filtering and sorting match the registration-letter path, so QR cards
                    // and letters come out in the same order.
                    List<Student> studentsToPrint = [.. ViewModel.Students
                                                                  .Where(s => selectedClasses.Contains(s.SchoolClass))
                                                                  .OrderBy(s => s.SchoolClass?.Name ?? "")
                                                                  .ThenBy(s => s.LastName ?? "")
                                                                  .ThenBy(s => s.FirstName ?? "")];

                    // Generating the codes and opening the preview are shared with the name-based
                    // handler. This handler's finally block clears the overlay once the preview
                    // window is shown.
                    await PrintDailySelectionQrCardsAsync(studentsToPrint);
                }
            }
            finally
            {
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = false;
                }
            }
        }

        /**************************************/
        private async void DailySelectionQrNamePrintButton_Click(object sender, RoutedEventArgs e)
        {
            // ✅ DropDown erst schließen
            Application.Current.Dispatcher.Invoke(() =>
            {
                // This closes the drop-down before the student list dialog opens.
                SendDropDownButton.IsOpen = false;
            }, System.Windows.Threading.DispatcherPriority.Send);

            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Schülerauswahl...";
            }

            try
            {
                await Task.Delay(10);

                // The items are built the same way as for the name-based letters: sorted by last
                // and first name, all unticked.
                var orderedStudents = ViewModel.Students.OrderBy(s => s.LastName).ThenBy(s => s.FirstName).ToList();
                var students = orderedStudents.Select(s => new DialogWindows.StudentSelectionItem
                {
                    FirstName = s.FirstName,
                    LastName = s.LastName,
                    ClassName = s.SchoolClass?.Name ?? "",
                    IsSelected = false
                }).ToList();

                SelectStudentsDialog selectStudentsDialog = new SelectStudentsDialog(students,
                                                         "Schülerauswahl für Tageswahl-QR-Codes",
                                                         "Bitte wählen Sie die Schüler aus, für die Tageswahl-QR-Karten gedruckt werden sollen:")
                { Owner = Window.GetWindow(this) };

                if (selectStudentsDialog.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Tageswahl-QR-Codes werden vorbereitet...";

                    List<DialogWindows.StudentSelectionItem> selectedStudents = [.. selectStudentsDialog.SelectedStudents];

                    if (selectedStudents.Count == 0)
                    {
                        DialogService.ShowInfo("Bitte wählen Sie mindestens einen Schüler aus.", Consts.APP_TITLE, "OK", FontAwesome6.EFontAwesomeIcon.Brands_Font_Awesome);
                        return;
                    }

                    // Matching is again by position.
                    var tickedStudents = orderedStudents.Where((s, i) => students[i].IsSelected).ToList();
                    List<Student> studentsToPrint = [.. ViewModel.Students
                                                                  .Where(s => tickedStudents.Contains(s))
                                                                  .OrderBy(s => s.SchoolClass?.Name ?? "")
                                                                  .ThenBy(s => s.LastName ?? "")
                                                                  .ThenBy(s => s.FirstName ?? "")];

                    // The await keeps IsLoading on until the QR preview has been opened.
                    await PrintDailySelectionQrCardsAsync(studentsToPrint);
                }
            }
            finally
            {
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = false;
                }
            }
        }

        /**************************************/
        private async Task PrintDailySelectionQrCardsAsync(List<Student> studentsToPrint)
        {
            // Both daily-selection handlers call this after their own selection and empty check.
            // It relies on ViewModel being set and on the caller to reset IsLoading.
            Services.OnlineParentApp.StudentCodeManagementService onlineService = ((App)Application.Current).ServiceProvider.GetRequiredService<Services.OnlineParentApp.StudentCodeManagementService>();
            IDataService dataService = ((App)Application.Current).ServiceProvider.GetRequiredService<IDataService>();

            // Missing codes are generated before the card printer is built, so the cards can be
            // rendered with a code for each student.
            var result = await onlineService.EnsureAllStudentsHaveCodesAsync(dataService);
            int generatedCount = result.Item1;

            if (generatedCount > 0)
            {
                // The loading message is updated only when new codes were created, then held for
                // 500 ms so it can be read.
                ViewModel.LoadingMessage = $"{generatedCount} Codes wurden generiert...";
                await Task.Delay(500);
            }

            Services.OnlineParentApp.QRCodeService qrService = ((App)Application.Current).ServiceProvider.GetRequiredService<Services.OnlineParentApp.QRCodeService>();
            ILogger<Printer.DailySelectionQrCardPrinter> printerLogger = ((App)Application.Current).ServiceProvider.GetRequiredService<ILogger<Printer.DailySelectionQrCardPrinter>>();

            Printer.DailySelectionQrCardPrinter qrCardPrinter = new(ViewModel.Configuration,
                                                                    studentsToPrint,
                                                                    ViewModel.LicenceOwner,
                                                                    qrService,
                                                                    printerLogger);
            await Task.Delay(200);

            IServiceProvider serviceProvider = (Application.Current as App)?.ServiceProvider;
            // The card preview is portrait and non-modal. Once Show returns, control goes back to
            // the caller's finally block.
            PrintPreviewWindow previewWindow = new PrintPreviewWindow(qrCardPrinter, Printer.GTPOrientation.PORTRAIT, serviceProvider)
            {
                Owner = Window.GetWindow(this)
            };
            previewWindow.Show();
        }

        /**************************************/
        private async void BusChildrenPrintButton_Click(object sender, RoutedEventArgs e)
        {
            // ✅ DropDown erst schließen
            Application.Current.Dispatcher.Invoke(() =>
            {
                // This closes the drop-down first so the overlay is not hidden behind the open
                // popup.
                SendDropDownButton.IsOpen = false;
            }, System.Windows.Threading.DispatcherPriority.Send);

            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Buskinder-Liste wird vorbereitet...";
            }

            try
            {
                // There is no selection dialog here, so this longer pause is the only chance for
                // the overlay to render before the printer is built.
                await Task.Delay(300);

                // Every student is passed with no filter. The spread creates a new list, so the
                // printer does not hold the ViewModel's own collection.
                Printer.BusChildrenPrinter busChildrenPrinter = new Printer.BusChildrenPrinter(ViewModel.Configuration, [.. ViewModel.Students], ViewModel.LicenceOwner);
                await Task.Delay(200);

                IServiceProvider serviceProvider = (Application.Current as App)?.ServiceProvider;
                PrintPreviewWindow previewWindow = new PrintPreviewWindow(busChildrenPrinter, Printer.GTPOrientation.PORTRAIT, serviceProvider)
                { Owner = Window.GetWindow(this) };
                // The portrait preview opens non-modally, and the finally block then turns the
                // overlay off.
                previewWindow.Show();
            }
            finally
            {
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = false;
                }
            }
        }

        /**************************************/
        private async void BusChildrenListPrintButton_Click(object sender, RoutedEventArgs e)
        {
            // ✅ DropDown erst schließen
            Application.Current.Dispatcher.Invoke(() =>
            {
                // This closes the drop-down before the complete list is prepared.
                SendDropDownButton.IsOpen = false;
            }, System.Windows.Threading.DispatcherPriority.Send);

            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Buskinder-Komplettliste wird vorbereitet...";
            }

            try
            {
                await Task.Delay(300);

                // The complete list also gets a new list holding all students, with no filtering
                // or sorting done here.
                Printer.BusChildrenListPrinter busChildrenListPrinter = new Printer.BusChildrenListPrinter(ViewModel.Configuration, [.. ViewModel.Students], ViewModel.LicenceOwner);
                await Task.Delay(200);

                IServiceProvider serviceProvider = (Application.Current as App)?.ServiceProvider;
                // This list uses landscape orientation, unlike the single bus-children list.
                PrintPreviewWindow previewWindow = new PrintPreviewWindow(busChildrenListPrinter, Printer.GTPOrientation.LANDSCAPE, serviceProvider)
                { Owner = Window.GetWindow(this) };
                previewWindow.Show();
            }
            finally
            {
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = false;
                }
            }
        }

        /**************************************/
        private async void BusChildrenByStopPrintButton_Click(object sender, RoutedEventArgs e)
        {
            // ✅ DropDown erst schließen
            Application.Current.Dispatcher.Invoke(() =>
            {
                // This closes the drop-down before preparing the by-stop list.
                SendDropDownButton.IsOpen = false;
            }, System.Windows.Threading.DispatcherPriority.Send);

            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Buskinder nach Haltestelle wird vorbereitet...";
            }

            try
            {
                await Task.Delay(300);

                // All students go in unfiltered, in the ViewModel's order.
                Printer.BusChildrenByStopPrinter busChildrenByStopPrinter = new Printer.BusChildrenByStopPrinter(ViewModel.Configuration, [.. ViewModel.Students], ViewModel.LicenceOwner);
                await Task.Delay(200);

                IServiceProvider serviceProvider = (Application.Current as App)?.ServiceProvider;
                // The by-stop list previews in landscape, like the complete list.
                PrintPreviewWindow previewWindow = new PrintPreviewWindow(busChildrenByStopPrinter, Printer.GTPOrientation.LANDSCAPE, serviceProvider)
                { Owner = Window.GetWindow(this) };
                previewWindow.Show();
            }
            finally
            {
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = false;
                }
            }
        }

        // ========== HELPER METHODS ==========

        /**************************************/
        /// <summary>
        /// Druckt den Ganztags-Stundenplan (Kurse mit Tag und Zeit).
        /// </summary>
        private void GanztagsStundenplanPrintButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // ✅ DropDown erst schließen
            Application.Current.Dispatcher.Invoke(() =>
            {
                // This handler closes PrintDropDownButton rather than SendDropDownButton and uses
                // Render priority. It sets no loading overlay.
                PrintDropDownButton.IsOpen = false;
            }, System.Windows.Threading.DispatcherPriority.Render);

            try
            {
                // Both the offerings and the teachers collection are required. If either is
                // missing, an error dialog is shown and nothing is printed.
                if (ViewModel?._dataServiceProxy?.OfferingsCollection == null ||
                    ViewModel?._dataServiceProxy?.TeachersCollection == null)
                {
                    DialogService.ShowError(
                        "Keine Angebote oder Lehrkräfte verfügbar.",
                        "Druckfehler");
                    return;
                }

                // ToList hands the printer new lists of the current offerings and teachers.
                var printer = new GTP.Printer.FulldaySchedulePrinter(
                    ViewModel.Configuration,
                    ViewModel._dataServiceProxy.OfferingsCollection.ToList(),
                    ViewModel._dataServiceProxy.TeachersCollection.ToList(),
                    ViewModel.LicenceOwner);

                // Unlike the other previews, this one gets a null service provider and no Owner
                // window.
                var previewWindow = new GTP.DialogWindows.PrintPreviewWindow(
                    printer,
                    GTP.Printer.GTPOrientation.LANDSCAPE,
                    null);

                // ShowDialog is modal, so this handler does not return until the timetable preview
                // is closed.
                previewWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any exception while building or showing the preview is caught here and shown to
                // the user with its message.
                DialogService.ShowError(
                    $"Fehler beim Drucken des Ganztags-Stundenplans:\n{ex.Message}",
                    "Druckfehler");
            }
        }

        /**************************************/
        /// <summary>
        /// Event-Handler für ExitCopyModeRequested vom ViewModel.
        /// Wird aufgerufen wenn der Benutzer versucht, eine Operation auszuführen während der Copy-Modus aktiv ist.
        /// </summary>
        private void OnExitCopyModeRequested(object sender, EventArgs e)
        {
            // Copy-Modus beenden
            if (_isCopyModeActive && _copyCell != null)
            {
                // This runs only when the copy flag is set and a copy cell exists. Copy mode is
                // exited first, then the undo history is cleared so the recorded copy steps cannot
                // be undone afterwards.
                ExitCopyMode();

                // UndoManager leeren (Copy-Vorgang wird verworfen)
                ViewModel.UndoManager.Clear();
            }
        }

        /**************************************/
        /// <summary>
        /// Öffnet den ColumnChooser-Dialog und speichert die Änderungen.
        /// </summary>
        private void ColumnChooserButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The dialog receives the grid itself, so it works directly on StudentGridView's
            // columns.
            var dialog = new GTP.DialogWindows.ColumnChooserDialog(StudentGridView)
            {
                Owner = Window.GetWindow(this)
            };

            // Settings are written only when the dialog returns true. Any other result saves
            // nothing.
            if (dialog.ShowDialog() == true)
            {
                // Änderungen wurden mit OK bestätigt
                SaveColumnVisibilitySettings();
            }
        }

        /**************************************/
        /// <summary>
        /// Speichert die aktuelle Spalten-Sichtbarkeit in der Konfiguration.
        /// </summary>
        private void SaveColumnVisibilitySettings()
        {
            try
            {
                // Without a ConfigurationService a warning is logged and nothing is saved. The
                // current column state then stays only in memory.
                if (ViewModel?.ConfigurationService == null)
                {
                    _logger?.LogWarning("ConfigurationService ist null - kann Spalten-Sichtbarkeit nicht speichern");
                    return;
                }

                // Gridname als Key verwenden (für wiederverwendbare Komponente)
                const string gridName = "StudentView";

                // Aktuelle Sichtbarkeit sammeln
                var visibilityDict = new Dictionary<string, bool>();

                // Every column of the grid is read, including hidden ones, so the stored
                // dictionary records both visible and hidden states.
                foreach (var column in StudentGridView.Columns)
                {
                    // Columns without a UniqueName cannot be keyed and are left out. With a
                    // duplicate UniqueName the column read last wins, because the indexer
                    // overwrites.
                    if (!string.IsNullOrEmpty(column.UniqueName))
                    {
                        // The saved dictionary replaces the whole previous entry for this grid, so
                        // names of columns that no longer exist are dropped.
                        visibilityDict[column.UniqueName] = column.IsVisible;
                    }
                }

                // In Konfiguration speichern
                ViewModel.ConfigurationService.Configuration.GridColumnVisibility[gridName] = visibilityDict;

                // Konfiguration persistieren
                ViewModel.ConfigurationService.SaveConfiguration();

                // The configuration path is fetched only to include it in the log message.
                var configPath = ViewModel.ConfigurationService.GetConfigurationPath();
                _logger?.LogInformation("Spalten-Sichtbarkeit gespeichert: {Count} Spalten in {Path}",
                    visibilityDict.Count,
                    configPath);
            }
            catch (Exception ex)
            {
                // Any failure while collecting or saving is only logged; the user sees no message
                // and the dialog's column changes stay on screen.
                _logger?.LogError(ex, "Fehler beim Speichern der Spalten-Sichtbarkeit");
            }
        }

        #endregion
    }
}
