/*
 * Code-behind for the student grid view. It undoes single-day changes from per-cell buttons or
 * view-model requests, accepts or discards all pending changes when Escape is pressed, and reacts
 * to view-model events for printing, copy-paste, tab locking, view modes and filtering. It also
 * applies quick filters straight to StudentGridView's filter descriptors. Undo state lives in two
 * places: the view model's UndoManager stack, and each Student's per-day ShowUndoX flags and
 * OldParticipations lists. The _copyCell and _highlightedCell fields track the copy source and the
 * marked cell. An undo always runs in the view model first; the stack change, the grid refresh and
 * a short background flash of the affected cell come after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using System.Runtime.CompilerServices;
using Telerik.Windows.Data;

using ClosedXML.Excel;

using GTP.ViewModels;
using GTP.Services;
using GTP.Entities;
using GTP.Types;
using GTP.Printer;
using GTP.Models;
using GTP.Gui;
using GTP.DialogWindows;

namespace GTP.Views
{
    /// <summary>
    /// Interaction logic for StudentView.xaml
    /// </summary>
    public partial class StudentView : UserControl
    {
        /// <summary>
        /// Handles the per-cell undo button. The button's Tag carries the weekday column header and
        /// its DataContext the Student row, so a button on a non-weekday column or a non-Student
        /// row does nothing.
        /// </summary>
        private async void UndoX_Click(object sender, RoutedEventArgs e)
        {
            // Every exception is caught and shown here, so a failing step ends the handler
            // with a message and skips the steps after it.
            try
            {
                // Convert sender to Button and get the parent GridViewCell.
                var button = sender as Button;
                // The enclosing cell is looked up before any await, because it is compared with
                // the _copyCell and _highlightedCell fields after the undo has changed the row.
                var cell = FindParent<GridViewCell>(button);

                // Retrieve the student from the button's DataContext.
                var studentData = button?.DataContext;
                if (studentData is Student student)
                {
                    // Get the column header from the Tag (set in XAML).
                    var columnHeader = button.Tag as string;
                    // The header text decides the day. A Tag that is not one of the five German
                    // weekday names yields null, and the undo is skipped.
                    var selectedDay = HeaderToDay(columnHeader);
                    // Order matters here. The view model undoes the day first, then only the
                    // matching entry is taken off the undo stack. The 50 ms pause lets the updated
                    // row exist before HighlightUndoCell looks up its container. If the clicked
                    // cell is the copy source, its text is repainted white on the cell and on
                    // every TextBlock inside it.
                    if (selectedDay != null)
                    {
                        // Perform UNDO logic first
                        await ViewModel.HandleUndoAsync(student, selectedDay.Value);
                        
                        // Then remove only this specific undo action from the stack
                        RemoveUndoActionFromStack(student, selectedDay.Value);
                        
                        // Add a small delay to ensure binding updates have happened
                        await Task.Delay(50);

                        // Highlight the affected cell
                        HighlightUndoCell(student, selectedDay.Value);
                        
                        // Check if this is the copy cell - if so, make it white
                        if (cell != null &&
                            _copyCell != null &&
                            cell.DataContext == _copyCellData &&
                            cell.Column == _copyCell.Column)
                        {
                            // Make the cell content white
                            cell.Foreground = new SolidColorBrush(Colors.White);
                            
                            // Force TextBlock foreground update within the cell
                            SetTextBlockForeground(cell, new SolidColorBrush(Colors.White));
                        }

                        // Immer die rote Umrandung entfernen, unabhängig davon, ob es die Kopier-Zelle ist oder nicht
                        if (_highlightedCell == cell)
                        {
                            // The Tag of the tracked cell is cleared and the reference dropped
                            // only when that tracked cell is the one holding this button; a
                            // marking on any other cell stays.
                            _highlightedCell.Tag = null;
                            _highlightedCell = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DialogService.ShowError($"Fehler beim Rückgängigmachen: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes only the specific undo action for the given student and day from the UndoManager stack
        /// </summary>
        private void RemoveUndoActionFromStack(Student student, Day day)
        {
            try
            {
                var viewModel = ViewModel;
                // With no view model or no UndoManager there is nothing to edit, so the method
                // returns without touching the stack.
                if (viewModel?.UndoManager == null)
                {
                    return;
                }

                // Eine Kopie der Aktionen erstellen, um zu arbeiten
                var currentActions = viewModel.UndoManager.GetCurrentActions().ToList();

                // Aktion finden, die entfernt werden soll
                var actionToRemove = currentActions.FirstOrDefault(a => 
                    a.Student == student && 
                    a.Day == day);

                // Only the first action matching both student and day is dropped; a later
                // duplicate for the same student and day stays. The stack is rebuilt rather than
                // edited in place: it is cleared, then the copy is walked from last to first and
                // every other entry is pushed again, so the first listed entry is pushed last.
                // Example: from [A Anna/Mon, B Ben/Tue, C Anna/Mon], removing Anna/Mon drops A and
                // pushes C, then B.
                if (actionToRemove != null)
                {
                    // Undo-Manager löschen
                    viewModel.UndoManager.Clear();

                    // Stattdessen alle Aktionen außer der zu entfernenden wieder hinzufügen
                    foreach (var action in currentActions.Reverse<GTP.Models.UndoAction>()
                        .Where(a => a != actionToRemove))
                    {
                        // Each entry is pushed again from just its student, day and description.
                        viewModel.UndoManager.PushAction(
                            action.Student,
                            action.Day,
                            action.Description);
                    }

                    // Befehlsstatus aktualisieren
                    viewModel.UndoCommand.NotifyCanExecuteChanged();
                }
            }
            catch (Exception)
            {
                // Kein Anzeigen des Fehlers, da dies die Benutzererfahrung stören könnte
            }
        }

        // Helper method to find parent element
        private T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Walks up the visual tree starting at the child's parent, so the child itself is
            // never returned even when it is a T.
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            // Passing the root without a match ends the recursion with null.
            if (parentObject == null) return null;

            if (parentObject is T parent)
                return parent;

            return FindParent<T>(parentObject);
        }

        // Converts a header string to the corresponding Day enum.
        private Day? HeaderToDay(string column)
        {
            // Maps only the five German weekday headers used by the day columns. Anything else,
            // including null (a switch on a null string falls to default), gives null, which
            // callers use to skip non-day columns.
            switch (column)
            {
                case "Montag":
                    return GTP.Types.Day.MONDAY;
                case "Dienstag":
                    return GTP.Types.Day.TUESDAY;
                case "Mittwoch":
                    return GTP.Types.Day.WEDNESDAY;
                case "Donnerstag":
                    return GTP.Types.Day.THURSDAY;
                case "Freitag":
                    return GTP.Types.Day.FRIDAY;
                default:
                    return null;
            }
        }

        // Helper to check if a column header represents a weekday
        private bool IsWeekdayColumn(string columnHeader)
        {
            // Uses the same five header names as HeaderToDay; IsCellModified checks this one
            // before calling HeaderToDay, so the two lists must match.
            return columnHeader == "Montag" ||
                   columnHeader == "Dienstag" ||
                   columnHeader == "Mittwoch" ||
                   columnHeader == "Donnerstag" ||
                   columnHeader == "Freitag";
        }

        // Helper method to force TextBlock foreground updates
        private void SetTextBlockForeground(DependencyObject parent, Brush foreground)
        {
            // Depth-first walk over the visual children. A TextBlock is recolored and not
            // descended into, every other element is searched further, and null input returns at
            // once.
            if (parent == null) return;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBlock textBlock)
                {
                    textBlock.Foreground = foreground;
                }
                else
                {
                    SetTextBlockForeground(child, foreground);
                }
            }
        }

        // Prüft, ob eine Zelle Änderungen enthält (UNDO X sichtbar)
        private bool IsCellModified(GridViewCellBase cell)
        {
            // Reads the Student row's ShowUndoX flag for the cell's day. A null cell, a
            // non-Student row, a null header or a non-weekday column all give false.
            if (cell?.DataContext is Student student && IsWeekdayColumn(cell.Column?.Header?.ToString()))
            {
                var columnHeader = cell.Column.Header.ToString();
                var day = HeaderToDay(columnHeader);

                if (day != null)
                {
                    switch (day.Value)
                    {
                        case Day.MONDAY:
                            return student.ShowUndoXMonday;
                        case Day.TUESDAY:
                            return student.ShowUndoXTuesday;
                        case Day.WEDNESDAY:
                            return student.ShowUndoXWednesday;
                        case Day.THURSDAY:
                            return student.ShowUndoXThursday;
                        case Day.FRIDAY:
                            return student.ShowUndoXFriday;
                        default:
                            break;
                    }
                }
            }
            return false;
        }

        private void HandleEscapeKey(bool acceptChanges = false)
        {
            // Popup abfragen, in Expert Mode autmatisch keine Abfrage
            bool expertMode = ViewModel?.Configuration?.ExpertMode ?? false;
            // In expert mode the caller's acceptChanges value is used directly. Otherwise the
            // dialog's yes/no answer replaces it, so the argument has no effect there. A missing
            // view model or configuration counts as not expert and shows the dialog.
            if (expertMode)
            {
                HandleEscapeKeyInternal(acceptChanges);
            }
            else
            {
                // Popup abfragen, da Unsicher welche Aktion der Nutzer möchte
                DialogService.ShowConfirm("Möchten Sie alle durchgeführten Änderungen übernehmen?", (checkUserAcceptChanges) => { HandleEscapeKeyInternal(checkUserAcceptChanges); }, null, "Ja", "Nein");
            }
        }

        private async void HandleEscapeKeyInternal(bool acceptChanges)
        {
            // Copy mode is ended before anything else, even when there is no view model to work
            // on.
            ExitCopyMode();

            var viewModel = ViewModel;
            if (viewModel == null) return;

            // Find all students with modifications
            var modifiedStudents = viewModel.Students
                .Where(st => st.OldParticipationsFriday != null ||
                             st.OldParticipationsThursday != null ||
                             st.OldParticipationsWednesday != null ||
                             st.OldParticipationsTuesday != null ||
                             st.OldParticipationsMonday != null)
                .ToList();

            try
            {
                // Accepting keeps the current participations and only drops the undo bookkeeping.
                // Declining puts each saved day back and saves each student in turn.
                if (acceptChanges)
                {
                    // If accepting changes, just reset all undo states
                    viewModel.ResetAllUndoStates();
                }
                else
                {
                    // Each restored day swaps all of that day's participations for the saved list
                    // and leaves other days alone. Example: Participations [Y Monday, Z Tuesday]
                    // with OldParticipationsMonday [X] becomes [Z, X].
                    foreach (var student in modifiedStudents)
                    {
                        // Restore original participations for each day
                        if (student.OldParticipationsMonday != null)
                        {
                            student.Participations.RemoveAll(p => p.Offering.Day == Day.MONDAY);
                            student.Participations.AddRange(student.OldParticipationsMonday);
                        }
                        if (student.OldParticipationsTuesday != null)
                        {
                            student.Participations.RemoveAll(p => p.Offering.Day == Day.TUESDAY);
                            student.Participations.AddRange(student.OldParticipationsTuesday);
                        }
                        if (student.OldParticipationsWednesday != null)
                        {
                            student.Participations.RemoveAll(p => p.Offering.Day == Day.WEDNESDAY);
                            student.Participations.AddRange(student.OldParticipationsWednesday);
                        }
                        if (student.OldParticipationsThursday != null)
                        {
                            student.Participations.RemoveAll(p => p.Offering.Day == Day.THURSDAY);
                            student.Participations.AddRange(student.OldParticipationsThursday);
                        }
                        if (student.OldParticipationsFriday != null)
                        {
                            student.Participations.RemoveAll(p => p.Offering.Day == Day.FRIDAY);
                            student.Participations.AddRange(student.OldParticipationsFriday);
                        }


                        // Persist changes
                        if (!await viewModel.SafeSaveStudentAsync(student))
                        {
                            // The first failed save ends the whole method. Students already
                            // handled keep their restored lists, later ones are not restored, and
                            // the flag, grid, notification and UndoManager steps below are all
                            // skipped.
                            return;
                        }
                    }

                    // Reset UNDO state
                    viewModel.ResetAllUndoStates();
                }

                // Every student's five undo buttons are hidden, not only the modified ones. The
                // grid is rebound afterwards so the rows redraw without them.
                foreach(Student student in viewModel.Students)
                {
                    student.ShowUndoXMonday = false;
                    student.ShowUndoXTuesday = false;
                    student.ShowUndoXWednesday = false;
                    student.ShowUndoXThursday = false;
                    student.ShowUndoXFriday = false;
                }

                StudentGridView.Rebind();

                // The notification receives the same accept/decline choice that drove the branch
                // above.
                viewModel.ShowExpertModeNotification(acceptChanges);

                // Undo-Liste leeren
                viewModel.UndoManager?.Clear();

                // The command re-queries its enabled state after the stack has been emptied.
                viewModel.UndoCommand?.NotifyCanExecuteChanged();
            }
            catch (Exception ex)
            {
                // Any exception from restoring, saving or resetting is shown with its message,
                // like the handlers used for single-cell undo.
                DialogService.ShowError($"Fehler beim Verarbeiten der Änderungen: {ex.Message}");
            }
        }

        private void OnPrintRequested(object sender, EventArgs e)
        {

            try
            {
                GTPOrientation pdfOrientation = GTPOrientation.LANDSCAPE;

                string currentOwnerLicence = ViewModel.LicenceOwner ?? "Nicht lizenziert";
                string copyrightLicence = $"Kinder - {currentOwnerLicence}";

                // The printer receives the live StudentGridView instance rather than a list of
                // students.
                var gp =
                    new GridViewPrinter(ViewModel.Configuration, StudentGridView, currentOwnerLicence, copyrightLicence, null, true);


                // ServiceProvider is null when the running application object is not App, and the
                // preview window receives it as is.
                var serviceProvider = (Application.Current as App)?.ServiceProvider;

                var printPreviewWindow = new PrintPreviewWindow(gp, pdfOrientation,  serviceProvider);
                // Setting Owner ties the non-modal preview to this control's window; Show returns
                // at once.
                printPreviewWindow.Owner = Window.GetWindow(this);
                printPreviewWindow.Show();
                
            }
            catch (NullReferenceException ex)
            {
                // A null view model or grid surfaces here with its own dialog title. Every other
                // failure reaches the general handler below, and both dialogs include the stack
                // trace.
                DialogService.ShowError(
                    $"NullReferenceException beim Öffnen der Druckvorschau:\n{ex.Message}\n\nStackTrace:\n{ex.StackTrace}",
                    "Druckfehler - Null Reference");
            }
            catch (Exception ex)
            {
                // Zusätzliche Fehlerbehandlung mit detaillierterer Information
                DialogService.ShowError(
                    $"Fehler beim Öffnen der Druckvorschau:\n{ex.Message}\n\nStackTrace:\n{ex.StackTrace}",
                    "Druckfehler");
            }
        }

        private void OnCopyPasteRequested(object sender, CopyPasteEventArgs e)
        {
            // Only Toggle and Cancel are handled, and other actions are ignored. Cancel acts only
            // while a copy source cell is set: it ends copy mode, then resets undo states.
            switch (e.Action)
            {
                case CopyPasteAction.Toggle:
                    HandleCopyPasteOperation();
                    break;
                case CopyPasteAction.Cancel:
                    if (_copyCell != null)
                    {
                        ExitCopyMode();
                        ResetAllUndoStates();
                    }
                    break;
            }

        }

        private void OnTabsEnabledChanged(object sender, bool disabled)
        {
            // The flag means disabled, so each listed tab is set to its inverse. Nothing happens
            // when this view is not hosted in MainWindow.
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.TeachersTab.IsEnabled = !disabled;
                mainWindow.ClassesTabs.IsEnabled = !disabled;
                mainWindow.OfferingsTab.IsEnabled = !disabled;
                mainWindow.Reports.IsEnabled = !disabled;
                mainWindow.AdministrationTab.IsEnabled = !disabled;
                mainWindow.AboutTab.IsEnabled = !disabled;
                mainWindow.VorlagenTab.IsEnabled = !disabled;
                mainWindow.BackupTab.IsEnabled = !disabled;
            }
        }

        private void OnRefreshGridRequested(object sender, EventArgs e)
        {
            // Rebinding makes the grid read its items again.
            StudentGridView.Rebind();
        }

        private void OnViewModeChangeRequested(object sender, ViewModeEventArgs e)
        {
            switch (e.ViewMode)
            {
                case StudentViewMode.Week:
                    // Week mode shows every column whose header has non-whitespace text, plus the
                    // 50-wide columns, and hides the rest. The header is cast to string, so this
                    // expects string headers.
                    foreach (var column in StudentGridView.Columns)
                    {
                        // Check if header is empty (column with width 50) or a weekday
                        column.IsVisible = !string.IsNullOrWhiteSpace((string)column.Header)
                                         || column.Width == (GridViewLength)50;
                    }
                    break;

                case StudentViewMode.Presence:
                    // Presence mode hides the day columns. A header counts as one if it occurs
                    // anywhere in this joined text, a substring test rather than a list lookup, so
                    // "Mittwoch" and "GT*" both match.
                    string weekdayColumns = "MontagDienstagMittwochDonnerstagFreitagGT*";
                    foreach (var column in StudentGridView.Columns)
                    {
                        bool isWeekdayColumn = column.Header != null &&
                                               weekdayColumns.Contains(column.Header.ToString());
                        bool isEmptyHeaderColumn = column.Width == (GridViewLength)50;
                        // An empty header is contained in any string and so also counts as a day
                        // column. This test, together with the 50-width test, keeps such columns
                        // visible. Example: "Freitag" at width 100 is hidden, and "Name" is shown.
                        bool isRowNumberColumn = column.Header != null && column.Header.ToString().Trim() == "";
                        // Show only if it's NOT a weekday column OR it's an empty-header column (50 width) OR it's a row number column
                        column.IsVisible = !isWeekdayColumn || isEmptyHeaderColumn || isRowNumberColumn;
                    }
                    break;
            }
        }

        private void OnFilterRequested(object sender, GTP.ViewModels.FilterEventArgs e)
        {
            // Only a clear request is handled; the description then becomes empty and no count is
            // passed.
            if (e.ClearFilters)
            {
                StudentGridView.FilterDescriptors.Clear();
                UpdateFilterDescription(); // kein count für die filter hier nötig
            }
        }

        private void OnUndoRequested(object sender, UndoActionEventArgs e)
        {
            // Requests without an action are ignored.
            if (e.Action != null)
            {
                var student = e.Action.Student;
                var day = e.Action.Day;

                TriggerUndoForStudentAndDay(student, day);
            }
        }

        /// <summary>
        /// Unlike UndoX_Click, this path does not take the entry off the stack itself, and it
        /// rebinds the whole grid before highlighting. With no view model it skips the undo but
        /// still rebinds and highlights.
        /// </summary>
        private async void TriggerUndoForStudentAndDay(Student student, Day day)
        {
            try
            {
                // Handle the actual UNDO logic first
                if (ViewModel != null)
                {
                    await ViewModel.HandleUndoAsync(student, day);
                }

                // Force a rebind/refresh to ensure everything is properly updated
                StudentGridView.Rebind();

                // The pause gives the rebound rows time to be generated, so HighlightUndoCell can
                // find the row container.
                await Task.Delay(50);

                // Highlight the affected UI cell
                HighlightUndoCell(student, day);
            }
            catch (Exception ex)
            {
                // The user is told that the undo did not complete
                DialogService.ShowError($"Fehler beim Rückgängigmachen: {ex.Message}");
            }
        }

        /// <summary>
        /// Highlights the cell that was affected by an undo operation with a short flash
        /// </summary>
        private async void HighlightUndoCell(Student student, Day day)
        {
            try
            {
                // ContainerFromItem returns null for a row with no generated container, for
                // example one scrolled out of view under virtualization, and then nothing is
                // highlighted.
                var row = StudentGridView.ItemContainerGenerator.ContainerFromItem(student) as GridViewRow;
                if (row == null) return;

                string columnHeader = null;

                // Turns the day back into header text, the inverse of HeaderToDay; any other day
                // ends the method.
                switch (day)
                {
                    case Day.MONDAY: columnHeader = "Montag"; break;
                    case Day.TUESDAY: columnHeader = "Dienstag"; break;
                    case Day.WEDNESDAY: columnHeader = "Mittwoch"; break;
                    case Day.THURSDAY: columnHeader = "Donnerstag"; break;
                    case Day.FRIDAY: columnHeader = "Freitag"; break;
                    default: return; // Not a weekday
                }

                // Columns are matched by header text, so a column whose header is not the German
                // weekday name is never found.
                var column = StudentGridView.Columns.OfType<Telerik.Windows.Controls.GridViewColumn>()
                    .FirstOrDefault(c => c.Header?.ToString() == columnHeader);

                if (column == null) return;

                // The background is saved before the flash and restored after 500 ms. The
                // PrimaryLightBackgroundBrush application resource is used when present, light
                // blue otherwise.
                var cell = row.Cells.FirstOrDefault(c => c.Column == column) as GridViewCell;
                if (cell != null)
                {
                    // Store current background
                    var originalBackground = cell.Background;

                    // Flash with the theme highlight brush
                    cell.Background = Application.Current.Resources["PrimaryLightBackgroundBrush"] as Brush ?? 
                                     new SolidColorBrush(Colors.LightBlue);

                    // Wait a moment before restoring
                    await Task.Delay(500);

                    // Restore original background
                    cell.Background = originalBackground;
                }
            }
            catch (Exception)
            {
                // Silently catch errors, visual highlighting is not critical
            }
        }

        private void StudentGridView_Filtered(object sender, GridViewFilteredEventArgs e)
        {
            // Keeps the summary text in step with every filtering the grid reports.
            UpdateFilterDescription();
        }

        /// <summary>
        /// Only committed edits on Student rows in a weekday column trigger the capacity check, and
        /// only for that one day.
        /// </summary>
        private void StudentGridView_CellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
        {
            // Only react if the edit was a commit (not a cancellation)
            if (e.EditAction != GridViewEditAction.Commit) return;

            if (e.Cell?.DataContext is not Student student) return;

            // Get the edited column's header (should be "Montag", "Dienstag", etc)
            string editedHeader = e.Cell.Column?.Header?.ToString();
            var day = HeaderToDay(editedHeader);
            if (day != null)
            {
                EnforceCapacityForDay(student, day.Value);
            }
        }

        private async void StudentGridView_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
            // Enforce capacity for each of the five days after the row edit ends,
            // because additions or removals may have occurred.
            if (e.EditAction == GridViewEditAction.Commit)
            {
                // A committed row edit rechecks all five days, since which cells changed inside
                // the row is not tracked here.
                if (e.Row.DataContext is Student student)
                {
                    foreach (var day in new[] { Day.MONDAY, Day.TUESDAY, Day.WEDNESDAY, Day.THURSDAY, Day.FRIDAY })
                    {
                        EnforceCapacityForDay(student, day);
                    }

                    // The committed row is saved; the edited column's undo X and snapshot are
                    // dropped only when the save succeeds.
                    var columnHeader = StudentGridView.CurrentCell?.Column?.Header?.ToString();
                    if (await ViewModel.SafeSaveStudentAsync(student))
                    {
                        ResetShowUndoXForColumn(student, columnHeader);
                    }
                }
            }
        }

        private void ResetShowUndoXForColumn(Student student, string columnHeader)
        {
            // A null student or empty header does nothing. Otherwise the named day's undo button
            // is hidden and its saved list dropped, which also removes that day from the restore
            // done by HandleEscapeKeyInternal. An unknown header changes nothing.
            if (student == null || string.IsNullOrEmpty(columnHeader))
                return;

            // Hide the corresponding ×X by position, leave all others unaffected
            switch (columnHeader)
            {
                case "Montag":
                    student.ShowUndoXMonday = false;
                    student.OldParticipationsMonday = null; // Als ungültig markieren
                    break;
                case "Dienstag":
                    student.ShowUndoXTuesday = false;
                    student.OldParticipationsTuesday = null; // Als ungültig markieren
                    break;
                case "Mittwoch":
                    student.ShowUndoXWednesday = false;
                    student.OldParticipationsWednesday = null; // Als ungültig markieren
                    break;
                case "Donnerstag":
                    student.ShowUndoXThursday = false;
                    student.OldParticipationsThursday = null; // Als ungültig markieren
                    break;
                case "Freitag":
                    student.ShowUndoXFriday = false;
                    student.OldParticipationsFriday = null; // Als ungültig markieren
                    break;
            }
        }

        /// <summary>
        /// Resets the UNDO markers for a specific day without affecting other days' markers
        /// </summary>
        private void ResetShowUndoXForDay(Student student, Day day)
        {
            // Has the same effect as ResetShowUndoXForColumn but is keyed by the Day value; any
            // other day falls through unchanged.
            if (student == null)
                return;

            // Nur für den angegebenen Tag zurücksetzen, andere Tage nicht berühren
            switch (day)
            {
                case Day.MONDAY:
                    student.ShowUndoXMonday = false;
                    student.OldParticipationsMonday = null;
                    break;
                case Day.TUESDAY:
                    student.ShowUndoXTuesday = false;
                    student.OldParticipationsTuesday = null;
                    break;
                case Day.WEDNESDAY:
                    student.ShowUndoXWednesday = false;
                    student.OldParticipationsWednesday = null;
                    break;
                case Day.THURSDAY:
                    student.ShowUndoXThursday = false;
                    student.OldParticipationsThursday = null;
                    break;
                case Day.FRIDAY:
                    student.ShowUndoXFriday = false;
                    student.OldParticipationsFriday = null;
                    break;
            }
        }

        private void UpdateFilterDescription()
        {
            // Builds one "Aktive Filter" entry per filter descriptor, joined by commas: two
            // descriptors give "Aktive Filter, Aktive Filter", and none gives an empty string.
            string description = "";
            if (StudentGridView.FilterDescriptors.Count > 0)
            {
                var parts = new List<string>();
                foreach (var fd in StudentGridView.FilterDescriptors)
                {
                    parts.Add($"Aktive Filter");
                }
                description = string.Join(", ", parts);
            }

            // The count argument is always null on this path.
            ViewModel?.UpdateFilterDescription(description, null);
        }

        private void UpdateFilteredCount(string description)
        {
            // The count is queued on the dispatcher at DataBind priority instead of read at once,
            // so it is taken after the handler that added the filter has returned.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // günstig weil direkt bei der UI ohne interne views
                int actualCount = StudentGridView.Items.Count;

                ViewModel.UpdateFilterDescription(description, actualCount);
            }), System.Windows.Threading.DispatcherPriority.DataBind);
        }

        #region Quick Filter Handling
        private void ApplyFulltimeDayFilter(int minDays, string description)
        {
            // Closing the dropdown and clearing all descriptors first makes quick filters replace
            // each other instead of stacking.
            QuickFilterDropDownButton.IsOpen = false;
            StudentGridView.FilterDescriptors.Clear();

            // Five days means exactly five, and smaller values mean at least that many. Example:
            // minDays 3 keeps a child whose SumFullTimeWeek is 4, while minDays 5 keeps only
            // children with 5. The property is named by string, so it must match the Student
            // property name.
            var filterDescriptor = new Telerik.Windows.Data.FilterDescriptor(
                          "SumFullTimeWeek",
                          minDays == 5 ? FilterOperator.IsEqualTo : FilterOperator.IsGreaterThanOrEqualTo,
                          minDays);

            StudentGridView.FilterDescriptors.Add(filterDescriptor);
            UpdateFilteredCount(description);  // Überprüfen Zusammenfassungsanzeige Filter * Anzahl
        }

        /// <summary>
        /// Each quick-filter button passes its minimum day count and its own summary label.
        /// </summary>
        private void QuickFilterAllDaysWithFullday_Click(object sender, RoutedEventArgs e) =>
            ApplyFulltimeDayFilter(5, "Kinder an allen Tagen im GT");

        private void QuickFilterOneDayWithFullday_Click(object sender, RoutedEventArgs e) =>
            ApplyFulltimeDayFilter(1, "Kinder an mindestens einem Tag im GT");

        private void QuickFilterTwoDaysWithFullday_Click(object sender, RoutedEventArgs e) =>
            ApplyFulltimeDayFilter(2, "Kinder an mindestens 2 Tagen im GT");

        private void QuickFilterThreeDaysWithFullday_Click(object sender, RoutedEventArgs e) =>
            ApplyFulltimeDayFilter(3, "Kinder an mindestens 3 Tagen im GT");

        private void QuickFilterFourDaysWithFullday_Click(object sender, RoutedEventArgs e) =>
            ApplyFulltimeDayFilter(4, "Kinder an mindestens 4 Tagen im GT");

        // Bus filter handler
        private void QuickFilterBusChildren_Click(object sender, RoutedEventArgs e)
        {
            QuickFilterDropDownButton.IsOpen = false;
            StudentGridView.FilterDescriptors.Clear();

            // Replaces any filter with a single test that IsBusChild equals true.
            var filterDescriptor = new Telerik.Windows.Data.FilterDescriptor(
                "IsBusChild",
                FilterOperator.IsEqualTo,
                true);

            StudentGridView.FilterDescriptors.Add(filterDescriptor);
            UpdateFilteredCount("Buskinder");  // Überprüfen Zusammenfassungsanzeige Filter * Anzahl
        }
        
        private void QuickFilterNoOfferings_Click(object sender, RoutedEventArgs e)
        {
            QuickFilterDropDownButton.IsOpen = false;
            StudentGridView.FilterDescriptors.Clear();

            // All five per-day offering strings must equal the empty string at once (And), so a
            // child with an offering on any one day is left out.
            var compositeFilter = new CompositeFilterDescriptor { LogicalOperator = FilterCompositionLogicalOperator.And };

            compositeFilter.FilterDescriptors.Add(new Telerik.Windows.Data.FilterDescriptor(
                "OfferingsMondayString",
                FilterOperator.IsEqualTo,
                ""));
            compositeFilter.FilterDescriptors.Add(new Telerik.Windows.Data.FilterDescriptor(
                "OfferingsTuesdayString",
                FilterOperator.IsEqualTo,
                ""));
            compositeFilter.FilterDescriptors.Add(new Telerik.Windows.Data.FilterDescriptor(
                "OfferingsWednesdayString",
                FilterOperator.IsEqualTo,
                ""));
            compositeFilter.FilterDescriptors.Add(new Telerik.Windows.Data.FilterDescriptor(
                "OfferingsThursdayString",
                FilterOperator.IsEqualTo,
                ""));
            compositeFilter.FilterDescriptors.Add(new Telerik.Windows.Data.FilterDescriptor(
                "OfferingsFridayString",
                FilterOperator.IsEqualTo,
                ""));

            // The composite is added as one descriptor, so the summary counts it as a single
            // active filter.
            StudentGridView.FilterDescriptors.Add(compositeFilter);
            UpdateFilteredCount("Kinder ohne Angebote");  // Überprüfen Zusammenfassungsanzeige Filter * Anzahl
        }
        #endregion
    }
}
