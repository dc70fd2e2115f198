/*
 * Sends e-mails to parents from the pupil view in three kinds: a parent letter, an online
 * registration code and the parent documents. Each kind can be reached by class or by name, and
 * the view also restores grid column visibility from saved configuration. Every click handler
 * closes its drop-down, raises the view model's loading overlay and opens a modal selection
 * dialog. It then narrows ViewModel.Students to the chosen pupils and passes that list to the send
 * method for its kind. The finally block of each handler clears IsLoading on every exit, including
 * the early returns for an empty selection or no matching pupils.
 * It also holds those three send methods, moved from StudentView.7.xaml.cs, whose older copy
 * stays out of the build.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GTP.Common;
using GTP.Dialogs;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Helpers;
using GTP.Models;
using GTP.Printer;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GTP.Views
{
    public partial class StudentView : UserControl
    {
        /// <summary>
        /// Applies saved per-column visibility to StudentGridView, looked up under this view's name
        /// in the configuration's GridColumnVisibility map.
        /// </summary>
        private void LoadColumnVisibilitySettings()
        {
            // Any exception is logged and swallowed, so a broken setting never stops the view from
            // loading.
            try
            {
                // Without a configuration service the grid keeps its default visibility; the
                // null-conditional also covers a missing view model.
                if (ViewModel?.ConfigurationService == null)
                {
                    _logger?.LogDebug("ConfigurationService ist null beim Laden der Spalten-Sichtbarkeit");
                    return;
                }

                // This key must match the one the settings are stored under; otherwise the lookup
                // fails and the default visibility applies.
                string viewName = "StudentView";
                if (ViewModel.ConfigurationService.Configuration.GridColumnVisibility.TryGetValue(viewName, out Dictionary<string, bool>? columnVisibility))
                {
                    _logger?.LogInformation("Spalten-Sichtbarkeit wird geladen: {Count} Spalten", columnVisibility.Count);
                    var appliedCount = 0;

                    // Only columns that have a UniqueName and a saved entry are changed. Other
                    // columns keep their current visibility, and saved entries for columns no
                    // longer in the grid are ignored.
                    foreach (var column in StudentGridView.Columns)
                    {
                        if (!string.IsNullOrEmpty(column.UniqueName) && columnVisibility.ContainsKey(column.UniqueName))
                        {
                            var isVisible = columnVisibility[column.UniqueName];
                            
                            column.IsVisible = isVisible;
                            appliedCount++;
                        }
                    }

                    // Example: with 5 saved entries, 8 grid columns and 4 matching UniqueNames,
                    // the log reads 4 of 8.
                    _logger?.LogInformation("Spalten-Sichtbarkeit angewendet: {Applied} von {Total} Spalten", 
                        appliedCount, StudentGridView.Columns.Count);
                }
                else
                {
                    _logger?.LogDebug("Keine gespeicherten Einstellungen für {ViewName} gefunden - verwende Standard-Sichtbarkeit", viewName);
                }
            }
            catch (Exception ex)
            {
                // If a column throws partway through, the columns already processed keep their new
                // visibility.
                _logger?.LogError(ex, "Fehler beim Laden der Spalten-Sichtbarkeit");
            }
        }

        // Klassenbasierter Versand (Elternbrief) nach Auswahl über Header-Menü
        private async void SendParentLetterEmailByClass_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown sofort im UI-Thread
            Application.Current.Dispatcher.Invoke(() => SendDropDownButton.IsOpen = false, DispatcherPriority.Send);
            
            // The overlay is raised before any dialog and cleared only in the finally block, so
            // every path out of the try, including the early returns, turns it off again.
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Klassenauswahl...";
            }

            try
            {
                // Yields once to the dispatcher so the closed drop-down and the loading overlay
                // can render before the modal dialog takes over.
                await Task.Delay(10); // Kurze Pause für UI-Update
                
                // ToList hands the dialog a separate list built from SchoolClasses rather than the
                // collection itself.
                var dlg = new GTP.DialogWindows.SelectClassesDialog(ViewModel.SchoolClasses.ToList()) { Owner = Window.GetWindow(this) };
                // ShowDialog blocks until the dialog closes; only a true result continues, while
                // cancelling or closing goes straight to the finally block.
                if (dlg.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Empfänger werden vorbereitet...";
                    var selectedClasses = dlg.GetSelectedClasses();
                    // Confirming with no class ticked shows a hint and ends without sending
                    // anything.
                    if (selectedClasses.Count == 0)
                    {
                        GTP.Services.DialogService.ShowInfo("Bitte wählen Sie mindestens eine Klasse aus.", Consts.APP_TITLE, "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                        return;
                    }

                    // Filter nach ausgewählten Klassen und Schülern mit gültiger E-Mail-Adresse
                    var students = ViewModel.Students
                        .Where(s => selectedClasses.Contains(s.SchoolClass) && ParentEmailHelper.HasAnyValid(s.Email))
                        .OrderBy(s => ExtractClassNumber(s.SchoolClass?.Name)) // Extrahiere Klassenzahl
                        .ThenBy(s => s.SchoolClass?.Name ?? "") // Dann gruppiere nach Klassenname
                        .ThenBy(s => s.LastName ?? "")
                        .ThenBy(s => s.FirstName ?? "")
                        .ToList();

                    // Recipients are pupils whose SchoolClass is in the selected list and whose
                    // Email holds at least one address ParentEmailHelper accepts. They are ordered
                    // by ExtractClassNumber of the class name, then by class name, last name and
                    // first name, with missing names sorted as empty strings. Zero recipients
                    // means the selected classes contain no pupil with a usable parent address.
                    if (students.Count == 0)
                    {
                        GTP.Services.DialogService.ShowInfo("In den ausgewählten Klassen sind keine Schüler mit hinterlegter E-Mail-Adresse vorhanden.\n\nBitte pflegen Sie zunächst E-Mail-Adressen in der Schülerverwaltung.",
                            "Keine E-Mail-Adressen",
                            "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                        return;
                    }

                    // Awaiting here keeps IsLoading on until sending finishes, because the finally
                    // block runs only once this call completes or throws.
                    await SendParentLetterEmails(students);
                }
            }
            finally
            {
                // Only IsLoading is reset; LoadingMessage keeps its last text until the next
                // handler sets it.
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = false;
                }
            }
        }

        // Schülerbasierter Versand (Elternbrief) über neuen Auswahl-Dialog
        private async void SendParentLetterEmailByName_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown sofort im UI-Thread
            Application.Current.Dispatcher.Invoke(() => PrintDropDownButton.IsOpen = false, DispatcherPriority.Send);
            
            if (ViewModel != null)
            {
                // Same overlay pattern as the class-based handlers: raised here and cleared in the
                // finally block on every exit.
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Schülerauswahl...";
            }

            try
            {
                // Yields so the overlay can render before the pupil list is built and the dialog
                // opens.
                await Task.Delay(10); // Kurze Pause für UI-Update
                
                // Alle Schüler mit gültiger E-Mail-Adresse holen
                var orderedStudents = ViewModel.Students
                    .Where(s => ParentEmailHelper.HasAnyValid(s.Email))
                    .OrderBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .ToList();
                var studentsWithEmail = orderedStudents
                    .Select(s => new StudentSelectionItem
                    {
                        FirstName = s.FirstName,
                        LastName = s.LastName,
                        ClassName = s.SchoolClass?.Name ?? "",
                        IsSelected = false
                    })
                    .ToList();

                // The address filter runs before the dialog, so only pupils with a usable parent
                // address are offered, ordered by last then first name. The items carry just names
                // and class name; orderedStudents holds the pupil at each item's position. If no
                // pupil qualifies, a hint is shown and the dialog never opens.
                if (studentsWithEmail.Count == 0)
                {
                    GTP.Services.DialogService.ShowInfo("Es sind keine Schüler mit hinterlegter E-Mail-Adresse vorhanden.\n\nBitte pflegen Sie zunächst E-Mail-Adressen in der Schülerverwaltung.",
                        "Keine E-Mail-Adressen",
                        "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                    return;
                }

                // Every item starts with IsSelected false, so nothing is preselected.
                var dlg = new GTP.DialogWindows.SelectStudentsDialog(studentsWithEmail, "Schülerauswahl für E-Mail-Versand", "Bitte wählen Sie die Schüler aus, deren Eltern einen Elternbrief per E-Mail erhalten sollen:") 
                { 
                    Owner = Window.GetWindow(this) 
                };
                
                if (dlg.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Empfänger werden vorbereitet...";
                    // The selection is copied into a list so it is counted against a fixed set.
                    var selectedStudents = dlg.SelectedStudents.ToList();
                    if (selectedStudents.Count == 0)
                    {
                        GTP.Services.DialogService.ShowInfo("Bitte wählen Sie mindestens einen Schüler aus.", Consts.APP_TITLE, "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                        return;
                    }

                    // Finde die vollständigen Schüler-Objekte über die Position der ausgewählten Einträge
                    var tickedStudents = orderedStudents.Where((s, i) => studentsWithEmail[i].IsSelected).ToList();
                    var students = ViewModel.Students
                        .Where(s => tickedStudents.Contains(s))
                        .OrderBy(s => s.LastName ?? "")
                        .ThenBy(s => s.FirstName ?? "")
                        .ToList();

                    // Pupils are found again by the position of their ticked item, so a pupil
                    // sharing name and class with a ticked one is not included. The list is then
                    // ordered by last then first name before sending.
                    await SendParentLetterEmails(students);
                }
            }
            finally
            {
                if (ViewModel != null)
                {
                    // Runs after sending completes, after an early return, or when an exception
                    // leaves the handler.
                    ViewModel.IsLoading = false;
                }
            }
        }

        // Klassenbasierter Versand (Online-Anmeldecode) nach Auswahl über Header-Menü
        private async void SendOnlineCodesEmailByClass_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown sofort im UI-Thread
            Application.Current.Dispatcher.Invoke(() => PrintDropDownButton.IsOpen = false, DispatcherPriority.Send);
            
            if (ViewModel != null)
            {
                // Same overlay pattern: raised before the class dialog and cleared in the finally
                // block.
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Klassenauswahl...";
            }

            try
            {
                await Task.Delay(10); // Kurze Pause für UI-Update
                
                // Same class dialog as the parent letter; only a confirmed result with at least
                // one class ticked leads to sending.
                var dlg = new GTP.DialogWindows.SelectClassesDialog(ViewModel.SchoolClasses.ToList()) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Empfänger werden vorbereitet...";
                    var selectedClasses = dlg.GetSelectedClasses();
                    if (selectedClasses.Count == 0)
                    {
                        GTP.Services.DialogService.ShowInfo("Bitte wählen Sie mindestens eine Klasse aus.", Consts.APP_TITLE, "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                        return;
                    }

                    // Filter nach ausgewählten Klassen und Schülern mit gültiger E-Mail-Adresse
                    var students = ViewModel.Students
                        .Where(s => selectedClasses.Contains(s.SchoolClass) && ParentEmailHelper.HasAnyValid(s.Email))
                        .ToList();

                    // Uses the same class and address filter as the parent letter but without
                    // sorting, so recipients keep the order of ViewModel.Students.
                    if (students.Count == 0)
                    {
                        GTP.Services.DialogService.ShowInfo("In den ausgewählten Klassen sind keine Schüler mit hinterlegter E-Mail-Adresse vorhanden.\n\nBitte pflegen Sie zunächst E-Mail-Adressen in der Schülerverwaltung.",
                            "Keine E-Mail-Adressen",
                            "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                        return;
                    }

                    // IsLoading stays on until SendOnlineRegistrationEmails finishes, because this
                    // call is awaited inside the try.
                    await SendOnlineRegistrationEmails(students);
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

        // Schülerbasierter Versand (Online-Anmeldecode) über neuen Auswahl-Dialog
        private async void SendOnlineCodesEmailByName_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown sofort im UI-Thread
            Application.Current.Dispatcher.Invoke(() => PrintDropDownButton.IsOpen = false, DispatcherPriority.Send);
            
            if (ViewModel != null)
            {
                // Same overlay pattern as the other name-based handlers.
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Schülerauswahl...";
            }

            try
            {
                await Task.Delay(10); // Kurze Pause für UI-Update
                
                // Alle Schüler mit gültiger E-Mail-Adresse holen
                var orderedStudents = ViewModel.Students
                    .Where(s => ParentEmailHelper.HasAnyValid(s.Email))
                    .OrderBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .ToList();
                var studentsWithEmail = orderedStudents
                    .Select(s => new StudentSelectionItem
                    {
                        FirstName = s.FirstName,
                        LastName = s.LastName,
                        ClassName = s.SchoolClass?.Name ?? "",
                        IsSelected = false
                    })
                    .ToList();

                // Only pupils with a usable parent address are offered; if there are none, the
                // handler stops before the dialog.
                if (studentsWithEmail.Count == 0)
                {
                    GTP.Services.DialogService.ShowInfo("Es sind keine Schüler mit hinterlegter E-Mail-Adresse vorhanden.\n\nBitte pflegen Sie zunächst E-Mail-Adressen in der Schülerverwaltung.",
                        "Keine E-Mail-Adressen",
                        "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                    return;
                }

                // Only the dialog's title and prompt differ from the parent-letter selection.
                var dlg = new GTP.DialogWindows.SelectStudentsDialog(studentsWithEmail, "Schülerauswahl für Online-Code-Versand", "Bitte wählen Sie die Schüler aus, deren Eltern einen Online-Anmeldecode per E-Mail erhalten sollen:") 
                { 
                    Owner = Window.GetWindow(this) 
                };
                
                if (dlg.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Empfänger werden vorbereitet...";
                    var selectedStudents = dlg.SelectedStudents.ToList();
                    if (selectedStudents.Count == 0)
                    {
                        GTP.Services.DialogService.ShowInfo("Bitte wählen Sie mindestens einen Schüler aus.", Consts.APP_TITLE, "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                        return;
                    }

                    // Finde die vollständigen Schüler-Objekte über die Position der ausgewählten Einträge
                    var tickedStudents = orderedStudents.Where((s, i) => studentsWithEmail[i].IsSelected).ToList();
                    var students = ViewModel.Students
                        .Where(s => tickedStudents.Contains(s))
                        .ToList();

                    // The selection is resolved by position as in the parent-letter
                    // path, but the result is left in the order of ViewModel.Students.
                    await SendOnlineRegistrationEmails(students);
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

        // Klassenbasierter Versand (Elterndokumente) nach Auswahl über Header-Menü
        private async void SendParentDocumentsEmailByClass_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown sofort im UI-Thread
            Application.Current.Dispatcher.Invoke(() => SendDropDownButton.IsOpen = false, DispatcherPriority.Send);

            if (ViewModel != null)
            {
                // Same overlay pattern: raised before the class dialog and cleared in the finally
                // block.
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Klassenauswahl...";
            }

            try
            {
                await Task.Delay(10); // Kurze Pause für UI-Update

                // Same class dialog as the other class-based handlers.
                var dlg = new GTP.DialogWindows.SelectClassesDialog(ViewModel.SchoolClasses.ToList()) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Empfänger werden vorbereitet...";
                    var selectedClasses = dlg.GetSelectedClasses();
                    if (selectedClasses.Count == 0)
                    {
                        GTP.Services.DialogService.ShowInfo("Bitte wählen Sie mindestens eine Klasse aus.", Consts.APP_TITLE, "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                        return;
                    }

                    // Filter nach ausgewählten Klassen
                    var students = ViewModel.Students
                        .Where(s => selectedClasses.Contains(s.SchoolClass))
                        .ToList();

                    // No address filter is applied here: every pupil of the selected classes is
                    // passed on, so this hint appears only when those classes have no pupils at
                    // all.
                    if (students.Count == 0)
                    {
                        GTP.Services.DialogService.ShowInfo("In den ausgewählten Klassen sind keine Schüler vorhanden.",
                            "Keine Schüler",
                            "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                        return;
                    }

                    // SendParentDocumentsEmails receives pupils with or without a stored address,
                    // in the order of ViewModel.Students.
                    await SendParentDocumentsEmails(students);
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

        // Schülerbasierter Versand (Elterndokumente) über neuen Auswahl-Dialog
        private async void SendParentDocumentsEmailByName_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown sofort im UI-Thread
            Application.Current.Dispatcher.Invoke(() => SendDropDownButton.IsOpen = false, DispatcherPriority.Send);

            if (ViewModel != null)
            {
                // Same overlay pattern as the other name-based handlers.
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Schülerauswahl...";
            }

            try
            {
                await Task.Delay(10); // Kurze Pause für UI-Update

                // Alle Schüler holen
                var orderedStudents = ViewModel.Students
                    .OrderBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .ToList();
                var allStudents = orderedStudents
                    .Select(s => new StudentSelectionItem
                    {
                        FirstName = s.FirstName,
                        LastName = s.LastName,
                        ClassName = s.SchoolClass?.Name ?? "",
                        IsSelected = false
                    })
                    .ToList();

                // All pupils are offered, not only those with a usable address; only an empty
                // pupil list stops the handler before the dialog.
                if (allStudents.Count == 0)
                {
                    GTP.Services.DialogService.ShowInfo("Es sind keine Schüler vorhanden.",
                        "Keine Schüler",
                        "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                    return;
                }

                // As in the other paths, the items hold only names and class name.
                var dlg = new GTP.DialogWindows.SelectStudentsDialog(allStudents, "Schülerauswahl für Elterndokumente-Versand", "Bitte wählen Sie die Schüler aus, deren Eltern die Elterndokumente per E-Mail erhalten sollen:")
                {
                    Owner = Window.GetWindow(this)
                };

                if (dlg.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Empfänger werden vorbereitet...";
                    var selectedStudents = dlg.SelectedStudents.ToList();
                    if (selectedStudents.Count == 0)
                    {
                        GTP.Services.DialogService.ShowInfo("Bitte wählen Sie mindestens einen Schüler aus.", Consts.APP_TITLE, "OK", FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle);
                        return;
                    }

                    // Finde die vollständigen Schüler-Objekte über die Position der ausgewählten Einträge
                    var tickedStudents = orderedStudents.Where((s, i) => allStudents[i].IsSelected).ToList();
                    var students = ViewModel.Students
                        .Where(s => tickedStudents.Contains(s))
                        .ToList();

                    // Pupils are resolved by position and passed on unsorted, with no
                    // address filter.
                    await SendParentDocumentsEmails(students);
                }
            }
            finally
            {
                if (ViewModel != null)
                {
                    // Clears the overlay whether sending finished, the dialog was cancelled or
                    // nothing was selected.
                    ViewModel.IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Turns the loading indicator off first, then checks SMTP before any code work or dialog.
        /// </summary>
        private async Task SendOnlineRegistrationEmails(List<Student> students)
        {
            if (ViewModel != null)
                ViewModel.IsLoading = false;
            try
            {
                App app = Application.Current as App;
                IEmailService emailService = app?.ServiceProvider?.GetService<IEmailService>();
                if (emailService == null || !emailService.IsConfigured())
                {
                    DialogService.ShowError("E-Mail-Versand ist nicht konfiguriert.\n\nBitte gehen Sie zu Administration > E-Mail-Konfiguration und richten Sie SMTP ein.", "SMTP nicht konfiguriert");
                    return;
                }
                // GetRequiredService throws when a service is not registered; that exception is
                // caught below and shown to the user. Codes are generated for all students before
                // the dialog opens, so every recipient has one to send.
                StudentCodeManagementService codeManagementService = app?.ServiceProvider?.GetRequiredService<StudentCodeManagementService>();
                IDataService dataService = app?.ServiceProvider?.GetRequiredService<IDataService>();
                if (codeManagementService != null && dataService != null)
                    await codeManagementService.EnsureAllStudentsHaveCodesAsync(dataService);
                // Every passed student becomes a recipient, with no e-mail filtering here; a null
                // BCC address is passed as an empty string.
                new SendOnlineCodesEmailDialog(
                    new ObservableCollection<EmailRecipient>(students.Select(s => new EmailRecipient() { Student = s })),
                    emailService,
                    _logger,
                    ViewModel.Configuration,
                    ViewModel.Configuration.SmtpTestMode,
                    ViewModel.Configuration.SmtpBccEmail ?? "")
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure, whether in code generation or in the dialog, is logged and shown
                // with its message.
                _logger?.LogError(ex, "Fehler beim Online-Code-Versand");
                DialogService.ShowError("Fehler beim Online-Code-Versand:\n" + ex.Message, "Fehler");
            }
        }

        /// <summary>
        /// Checks run in order: SMTP configured, required school data complete, and at least one
        /// selected student with a valid parent address. The PDF is built only after all three
        /// pass.
        /// </summary>
        private async Task SendParentDocumentsEmails(List<Student> students)
        {
            if (ViewModel != null)
                ViewModel.IsLoading = false;
            try
            {
                // E-mail sending must be configured first
                App app = Application.Current as App;
                IEmailService emailService = app?.ServiceProvider?.GetService<IEmailService>();
                if (emailService == null || !emailService.IsConfigured())
                {
                    DialogService.ShowError("E-Mail-Versand ist nicht konfiguriert.\n\nBitte gehen Sie zu Administration > E-Mail-Konfiguration und richten Sie SMTP ein.", "SMTP nicht konfiguriert");
                    return;
                }
                // Required fields of the parent PDF: checked locally
                List<string> missingFields = new SchoolInfoTemplateService(ViewModel.Configuration).GetMissingRequiredFields();
                if (missingFields.Count > 0)
                {
                    DialogService.ShowInfo("Vor dem Versand der Elterndokumente fehlen noch folgende Pflichtangaben (unter Administration → Schuldaten):\n\n• " + string.Join("\n• ", missingFields) + "\n\nBitte erfassen Sie die fehlenden Angaben zuerst.", "Pflichtangaben fehlen");
                    return;
                }
                // Only offer students with a valid e-mail address
                List<Student> emailStudents = students.Where(s => ParentEmailHelper.HasAnyValid(s.Email)).ToList();
                if (emailStudents.Count == 0)
                {
                    DialogService.ShowInfo("Unter den ausgewählten Kindern sind keine mit hinterlegter E-Mail-Adresse vorhanden.\n\nBitte pflegen Sie zunächst E-Mail-Adressen in der Schülerverwaltung.", "Keine E-Mail-Adressen");
                    return;
                }
                // The PDF is generated on a background thread with Task.Run while the loading
                // message is shown, so the UI thread stays free.
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Elterndokumente werden als PDF erstellt...";
                byte[] pdfBytes = null;
                await Task.Run(() => pdfBytes = ParentDocumentPdfBuilder.BuildCombinedPdf(ViewModel.Configuration, ViewModel.LicenceOwner));
                ViewModel.IsLoading = false;
                // A null or empty result is reported as an error, and no dialog opens.
                if (pdfBytes == null || pdfBytes.Length == 0)
                {
                    DialogService.ShowError("Das PDF konnte nicht erstellt werden. Bitte prüfen Sie die Schuldaten und versuchen Sie es erneut.", "PDF-Fehler");
                    return;
                }
                // The generated bytes are attached under the file name Elterndokumente.pdf.
                new SendParentDocumentsEmailDialog(
                    new ObservableCollection<EmailRecipient>(emailStudents.Select(s => new EmailRecipient() { Student = s })),
                    emailService,
                    _logger,
                    ViewModel.Configuration,
                    ViewModel.Configuration.SmtpTestMode,
                    ViewModel.Configuration.SmtpBccEmail ?? "",
                    pdfBytes,
                    "Elterndokumente.pdf")
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fehler beim Elterndokumente-Versand");
                DialogService.ShowError("Fehler beim Elterndokumente-Versand:\n" + ex.Message, "Fehler");
            }
            finally
            {
                // Also turns the indicator off when generation or the dialog throws, since the
                // reset after Task.Run is skipped in that case.
                if (ViewModel != null)
                    ViewModel.IsLoading = false;
            }
        }

        /// <summary>
        /// The plain e-mail action only needs SMTP to be configured; it runs no data checks and
        /// generates no attachment.
        /// </summary>
        private async Task SendParentLetterEmails(List<Student> students)
        {
            if (ViewModel != null)
                ViewModel.IsLoading = false;
            try
            {
                App app = Application.Current as App;
                IEmailService emailService = app?.ServiceProvider?.GetService<IEmailService>();
                if (emailService == null || !emailService.IsConfigured())
                {
                    DialogService.ShowError("E-Mail-Versand ist nicht konfiguriert.\n\nBitte gehen Sie zu Administration > E-Mail-Konfiguration und richten Sie SMTP ein.", "SMTP nicht konfiguriert");
                    return;
                }
                // All passed students are offered as recipients in the preview dialog, with test
                // mode and BCC taken from the configuration.
                new SendEmailPreviewDialog(
                    new ObservableCollection<EmailRecipient>(students.Select(s => new EmailRecipient() { Student = s })),
                    emailService,
                    _logger,
                    ViewModel.Configuration,
                    ViewModel.Configuration.SmtpTestMode,
                    ViewModel.Configuration.SmtpBccEmail ?? "")
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fehler beim E-Mail-Versand");
                DialogService.ShowError("Fehler beim E-Mail-Versand:\n" + ex.Message, "Fehler");
            }
        }
    }
}
