/*
 * Handles two jobs for the student grid: a two-step copy and paste of one weekday's course
 * choices, triggered by double-clicks, and three e-mail actions for the selected students. The
 * first double-click on a weekday cell that has courses marks that cell and puts the day's
 * offering acronyms on the clipboard. It also switches the ribbon, tabs and cursor into copy mode.
 * A later double-click on another cell replaces that student's courses for the day with the
 * clipboard items, saves them and pushes an undo entry. The fields _copyCell, _copyCellData,
 * _highlightedCell, _isCopyModeActive and the saved default brushes carry state between clicks.
 * Each e-mail handler gets IEmailService from the app's service provider, stops with a message
 * when it is missing or not configured, and otherwise opens a modal dialog owned by this view's
 * window.
 */
using FontAwesome6;
using FontAwesome6.Fonts;
using GTP.Dialogs;
using GTP.Entities;
using GTP.Helpers;
using GTP.Models;
using GTP.Printer;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GTP.Views
{
    public partial class StudentView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Finds the target cell in this order: the grid's current cell if it is in a weekday
        /// column, then the remembered _highlightedCell, then the first weekday-column cell of the
        /// selected row. A cell found the last way is remembered in _highlightedCell for later
        /// clicks.
        /// </summary>
        private async void StudentGridView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            GridViewCell cell = null;
            if (StudentGridView.CurrentCell != null)
            {
                string header = StudentGridView.CurrentCell.Column?.Header?.ToString();
                cell = IsWeekdayColumn(header) ? StudentGridView.CurrentCell : null;
            }
            if (cell == null)
            {
                if (_highlightedCell != null)
                {
                    cell = _highlightedCell;
                }
                else if (StudentGridView.SelectedItem != null)
                {
                    // ContainerFromItem returns null when the selected item has no generated row
                    // container, so no cell is found and the click is ignored.
                    GridViewRow row = StudentGridView.ItemContainerGenerator.ContainerFromItem(StudentGridView.SelectedItem) as GridViewRow;
                    if (row != null)
                    {
                        foreach (Telerik.Windows.Controls.GridViewColumn column in StudentGridView.Columns)
                        {
                            Telerik.Windows.Controls.GridViewColumn gridColumn = column;
                            if (IsWeekdayColumn(gridColumn.Header?.ToString()) && row.Cells.FirstOrDefault(c => c.Column == gridColumn) is GridViewCell cellFound)
                            {
                                cell = cellFound;
                                _highlightedCell = cellFound;
                                break;
                            }
                        }
                    }
                }
            }
            // A cell in edit mode is skipped, so a double-click while editing neither copies nor
            // pastes.
            if (cell == null || cell.IsInEditMode)
            {
                return;
            }
            // The colors are taken only from the first cell handled, before this method recolors a
            // copy source, so they keep the unhighlighted look.
            if (_defaultBrush == null)
            {
                _defaultBrush = cell.Background;
            }
            if (_defaultFontBrush == null)
            {
                _defaultFontBrush = cell.Foreground;
            }
            Student student = cell.DataContext as Student;
            if (student == null)
            {
                return;
            }
            string header1 = cell.Column.Header.ToString();
            // A header that HeaderToDay does not map to a Day ends the click without any change.
            Day? selectedDay = HeaderToDay(header1);
            if (!selectedDay.HasValue)
            {
                return;
            }
            // flag chooses copy over paste: copy only when the student has a course on that day
            // and no copy source is active. Example: with no _copyCell, clicking Monday for a
            // student with two Monday courses copies them. Clicking an empty Tuesday cell goes on
            // to paste, which then needs copied items on the clipboard.
            bool flag = student.Participations.Any(p => p.Offering.Day == selectedDay.Value) && _copyCell == null;
            // Double-clicking the active copy source again leaves copy mode through
            // HandleEscapeKey instead of pasting the cell onto itself.
            if (_copyCell != null && cell.DataContext == _copyCellData && cell.Column == _copyCell.Column)
            {
                HandleEscapeKey(true);
                return;
            }
            if (flag)
            {
                // Uses the PrimaryBrush resource, or DodgerBlue when that resource is missing or
                // is not a Brush.
                cell.Background = Application.Current.Resources["PrimaryBrush"] as Brush ?? new SolidColorBrush(Colors.DodgerBlue);
                cell.Foreground = new SolidColorBrush(Colors.White);
                SetTextBlockForeground(cell, new SolidColorBrush(Colors.White));
                _copyCell = cell;
                _copyCellData = _copyCell.DataContext;
                Offering[] offerings = student.Participations
                    .Where(p => p.Offering != null)
                    .Select(p => p.Offering)
                    .ToArray()
                    .Where(o => o.Day == selectedDay.Value)
                    .ToArray();
                // Only acronyms are copied, and pasting looks each one up again in
                // ViewModel.Offerings, so offerings are matched by acronym, not by Id.
                List<CopyItem> copyItemList = new List<CopyItem>();
                foreach (Offering offering in offerings)
                {
                    copyItemList.Add(new CopyItem() { Acronym = offering.Acronym });
                }
                string previewText = CreatePreviewCopy(copyItemList.ToArray());
                // The format name is CopyItem's full type name, and the paste branch checks for
                // that same name with GetDataPresent.
                DataFormat dataFormat = new DataFormat(typeof(CopyItem).FullName, 1);
                System.Windows.DataObject dataObject = new System.Windows.DataObject();
                dataObject.SetData(dataFormat.Name, copyItemList.ToArray());
                // Passing false means the data is not kept on the clipboard after the application
                // exits.
                Clipboard.SetDataObject(dataObject, false);
                if (MainRibbon != null)
                {
                    if (MainRibbon.FindName("CopyButton") is RadRibbonButton copyButton)
                    {
                        // The ribbon button shows which courses are being copied and the keys that
                        // end copy mode.
                        copyButton.Text = previewText + "\r\nwird kopiert (F4/ESC)";
                        if (copyButton.Content is ImageAwesome content)
                        {
                            content.Foreground = Application.Current.Resources["PrimaryBrush"] as Brush ?? new SolidColorBrush(Colors.DodgerBlue);
                            content.Icon = EFontAwesomeIcon.Solid_Copy;
                        }
                    }
                    if (MainRibbon.FindName("CopyGroup") is RadRibbonGroup copyGroup)
                    {
                        copyGroup.Header = "Kopiermodus (aktiv)";
                    }
                }
                // Pasting never clears _copyCell, so copy mode and the blocked tabs stay active
                // across later double-clicks, and one copy can be pasted onto several students.
                EnableTabs(false);
                _isCopyModeActive = true;
                if (ViewModel != null)
                {
                    ViewModel.CurrentCursor = System.Windows.Input.Cursors.Cross;
                    ViewModel.SetTabSwitchingAllowed(false, "Tab-Wechsel ist im Kopiermodus nicht möglich. Drücken Sie ESC zum Beenden.");
                }
                return;
            }

            // Paste branch: reached when flag is false and the cell is not the copy source;
            // nothing changes unless the clipboard holds the CopyItem format.
            IDataObject dataObject1 = Clipboard.GetDataObject();
            if (dataObject1 == null)
            {
                return;
            }
            string fullName = typeof(CopyItem).FullName;
            if (!dataObject1.GetDataPresent(fullName))
            {
                return;
            }
            CopyItem[] data = dataObject1.GetData(fullName) as CopyItem[];
            if (data == null || data.Length == 0)
            {
                return;
            }
            // The previous courses for the day are stored before they are removed, so the earlier
            // state is still captured.
            StoreOldParticipations(student, selectedDay.Value);
            student.Participations.RemoveAll(p => p.Offering.Day == selectedDay.Value);
            foreach (CopyItem copyItem in data)
            {
                // Acronyms are compared without regard to case, so a copied "MAT" matches an
                // offering "mat". Acronyms with no matching offering are skipped silently.
                Offering offering1 = ViewModel.Offerings.FirstOrDefault(o => string.Equals(o.Acronym, copyItem.Acronym, StringComparison.OrdinalIgnoreCase));
                if (offering1 != null)
                {
                    student.AddParticipation(new Participation() { Offering = offering1, OfferingId = offering1.Id });
                }
            }
            // Capacity for the day is enforced only after all copied courses have been added and
            // before the save.
            EnforceCapacityForDay(student, selectedDay.Value);
            bool success;
            // Id 0 marks an unsaved student, who is added to ViewModel.Students only after the
            // save succeeds; existing students are saved the same way but not added again.
            if (student.Id == 0)
            {
                success = await ViewModel.SafeSaveStudentAsync(student);
                if (success)
                {
                    ViewModel.Students.Add(student);
                }
            }
            else
            {
                success = await ViewModel.SafeSaveStudentAsync(student);
            }
            if (success)
            {
                // Property notifications, the undo-marker reset, the undo entry and the undo
                // command's enabled-state refresh all run only after a successful save.
                RaiseParticipationPropertyChanges(student, selectedDay.Value);
                ResetShowUndoXForDay(student, selectedDay.Value);
                ViewModel.UndoManager.PushAction(student, selectedDay.Value, "Paste operation (View)");
                ViewModel.UndoCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Turns the loading indicator off first, then checks SMTP before any code work or dialog.
        /// </summary>
        private async Task OnOnlineCodesEmailRequested(List<Student> students)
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
        private async Task OnParentDocumentsEmailRequested(List<Student> students)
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
                await Task.Run(() => pdfBytes = new PdfReportGenerator(_logger).GenerateOfflineStudentReportsPdf(emailStudents.ToList<ReportData>(), null, ViewModel.Configuration._loadedSchuleProperties, ViewModel.Configuration._loadedBildungsgangProperties, null, null, default, null, true));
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
        private async Task OnEmailRequested(List<Student> students)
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
