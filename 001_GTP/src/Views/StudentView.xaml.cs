/*
 * Code-behind for a Telerik student grid whose weekday columns hold activity assignments. It
 * attaches to the view model's events whenever the DataContext changes. It listens for keys on the
 * whole window while loaded and saves or loads column visibility around that lifetime. Mouse,
 * selection and key handlers report the active weekday cell to the view model through
 * SetCurrentCell and drive a copy mode whose state lives in _copyCell, _copyCellData and
 * _isCopyModeActive. Helpers snapshot a day's participations for undo, check capacity through
 * OfferingCapacityService and remove rejected assignments, and switch ribbon controls off while
 * copy mode runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using GTP.ViewModels;
using GTP.Types;
using GTP.Entities;
using GTP.Models;
using System.Windows.Documents;
using GTP.Services;
using System.Windows.Media.TextFormatting;
using Microsoft.Extensions.DependencyInjection;
using FontAwesome6;
using FontAwesome6.Fonts;

namespace GTP.Views
{
    public partial class StudentView : UserControl
    {
        /// <summary>
        /// Stays null when the current application is not App or when no provider or logger service
        /// is available.
        /// </summary>
        private ILogger<StudentView>? _logger;
        /// <summary>
        /// Source cell of the running copy mode. Other cells are matched against it by data item
        /// and column, not by reference, because the grid can recycle cell containers.
        /// </summary>
        private GridViewCell? _copyCell;
        private object? _copyCellData;
        /// <summary>
        /// Set back to false only at the end of ExitCopyMode. The key and double-click handlers
        /// need it together with a non-null _copyCell before they end copy mode.
        /// </summary>
        private bool _isCopyModeActive = false;
        /// <summary>
        /// Background and foreground that ExitCopyMode writes back onto the copy cell to remove its
        /// highlight.
        /// </summary>
        private Brush? _defaultBrush;
        private Brush? _defaultFontBrush;
        /// <summary>
        /// Last weekday cell marked as selected. UpdateCurrentCellForReplaceOfferings falls back to
        /// it, and CellLoaded points it at the current container again.
        /// </summary>
        private GridViewCell? _highlightedCell;
        private Window? _keyWindow;

        public StudentView()
        {
            InitializeComponent();
            _logger = (Application.Current as App)?.ServiceProvider?.GetService<ILogger<StudentView>>();

            DataContextChanged += OnDataContextChanged;
            // The key handler goes on the hosting window, so F4 and Escape reach this view
            // whichever element inside the window has focus.
            Loaded += (s, e) =>
            {
                Window? window = System.Windows.Window.GetWindow(this);
                if (window != null)
                {
                    window.PreviewKeyDown += Window_PreviewKeyDown;
                    _keyWindow = window;
                }

                // Runs on every load, and again when a new view model arrives, so the stored
                // visibility is applied in both orders of Loaded and DataContext assignment.
                LoadColumnVisibilitySettings();
            };

            // Removing the window handler here stops the window from holding on to an unloaded
            // view and sending keys to it. Column visibility is saved at the same moment.
            Unloaded += (s, e) =>
            {
                Window? window = _keyWindow ?? System.Windows.Window.GetWindow(this);
                _keyWindow = null;
                if (window != null)
                {
                    window.PreviewKeyDown -= Window_PreviewKeyDown;
                }

                SaveColumnVisibilitySettings();
            };

            // Wired in code, next to the RadContextMenu Opening handler, so both context menu
            // paths check for weekday cells.
            StudentGridView.ContextMenuOpening += StudentGridView_ContextMenuOpening;
        }

        /// <summary>
        /// Null whenever the DataContext is not a StudentViewModel, which is why every caller uses
        /// the null-conditional operator.
        /// </summary>
        private StudentViewModel? ViewModel => DataContext as StudentViewModel;
        /// <summary>
        /// The old view model is detached before the new one is attached. Without that, a replaced
        /// view model would keep calling into this view and the handlers would fire twice.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Alte Events abmelden
            if (e.OldValue is StudentViewModel oldVm)
            {
                oldVm.PrintRequested -= OnPrintRequested;
                oldVm.TabsEnabledChanged -= OnTabsEnabledChanged;
                oldVm.RefreshGridRequested -= OnRefreshGridRequested;
                oldVm.ViewModeChangeRequested -= OnViewModeChangeRequested;
                oldVm.FilterRequested -= OnFilterRequested;
                oldVm.UndoRequested -= OnUndoRequested;
                oldVm.ExitCopyModeRequested -= OnExitCopyModeRequested;
            }

            if (e.NewValue is StudentViewModel newVm)
            {
                // Events anmelden
                newVm.PrintRequested += OnPrintRequested;
                newVm.TabsEnabledChanged += OnTabsEnabledChanged;
                newVm.RefreshGridRequested += OnRefreshGridRequested;
                newVm.ViewModeChangeRequested += OnViewModeChangeRequested;
                newVm.FilterRequested += OnFilterRequested;
                newVm.UndoRequested += OnUndoRequested;
                newVm.ExitCopyModeRequested += OnExitCopyModeRequested;

                // Tab-Wechsel erlauben — erst jetzt, wenn die View wirklich verbunden ist
                newVm.SetTabSwitchingAllowed(true, "");

                // Column visibility is applied again for the new view model, as in the Loaded
                // handler.
                LoadColumnVisibilitySettings();
            }
        }

        /// <summary>
        /// Cancels the standard WPF context menu for weekday cells only, because right-clicking
        /// those cells triggers copy or paste in PreviewMouseRightButtonDown.
        /// </summary>
        private void StudentGridView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var originalSource = e.OriginalSource as FrameworkElement;
            if (originalSource != null)
            {
                var clickedCell = originalSource.ParentOfType<GridViewCell>();
                if (clickedCell != null)
                {
                    string? headerText = clickedCell.Column?.Header?.ToString();

                    if (IsWeekdayColumn(headerText))
                    {
                        // Marking the event as handled prevents the menu from opening. Cells of
                        // other columns still get it.
                        e.Handled = true;
                    }
                }
            }
        }
        /// <summary>
        /// Same weekday filter for the Telerik RadContextMenu. The cell comes from
        /// GetClickedElement rather than from the event source.
        /// </summary>
        private void StudentContextMenu_Opening(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            var contextMenu = sender as Telerik.Windows.Controls.RadContextMenu;
            if (contextMenu != null)
            {
                var clickedCell = contextMenu.GetClickedElement<Telerik.Windows.Controls.GridView.GridViewCell>();
                if (clickedCell != null)
                {
                    string? headerText = clickedCell.Column?.Header?.ToString();

                    if (IsWeekdayColumn(headerText))
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// F4 is always consumed, whether or not copy mode runs. Escape and Ctrl+Enter are consumed
        /// only while copy mode has a source cell, so otherwise they still reach the grid and other
        /// controls.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F4)
            {
                HandleCopyPasteOperation();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _isCopyModeActive && _copyCell != null)
            {
                HandleEscapeKey(acceptChanges: true); // Kopiermodus beenden, Änderungen übernehmen
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && _isCopyModeActive && _copyCell != null)
            {
                HandleEscapeKey(acceptChanges: false); // Kopiermodus beenden, Änderungen rückgängig
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs each time a cell container is realised. It reapplies the copy highlight and the
        /// Selected tag when the container now shows the data item and column of a remembered cell,
        /// and takes the copy highlight off the source container once it shows another row.
        /// </summary>
        private void StudentGridView_CellLoaded(object sender, CellEventArgs args)
        {
            if (args.Cell != null)
            {
                if (_copyCell != null &&
                    args.Cell.DataContext == _copyCellData &&
                    args.Cell.Column == _copyCell.Column)
                {
                    // Falls back to DodgerBlue when the PrimaryBrush resource is missing or is not
                    // a SolidColorBrush.
                    args.Cell.Background = Application.Current.Resources["PrimaryBrush"] as SolidColorBrush ?? new SolidColorBrush(Colors.DodgerBlue);
                    args.Cell.Foreground = new SolidColorBrush(Colors.White);
                    // The white is also passed to SetTextBlockForeground together with the cell's
                    // own Foreground, so the cell text matches the highlight.
                    SetTextBlockForeground(args.Cell, new SolidColorBrush(Colors.White));
                    _copyCell = args.Cell as GridViewCell; // Referenz aktualisieren
                }
                else if (args.Cell == _copyCell)
                {
                    // The source container was recycled for another row, so its highlight goes.
                    args.Cell.Background = _defaultBrush;
                    args.Cell.Foreground = _defaultFontBrush;
                    SetTextBlockForeground(args.Cell, _defaultFontBrush);
                }

                if (_highlightedCell != null &&
                    args.Cell.DataContext == _highlightedCell.DataContext &&
                    args.Cell.Column == _highlightedCell.Column)
                {
                    // The Selected tag only applies to weekday columns. The field is repointed to
                    // this container so later fallbacks read a live cell.
                    if (IsWeekdayColumn(args.Cell.Column?.Header?.ToString()))
                    {
                        args.Cell.Tag = "Selected"; // Tag reapplizieren für Style-Zuweisung
                        _highlightedCell = args.Cell as GridViewCell; // Referenz aktualisieren
                    }
                }
            }
        }
        /// <summary>
        /// Covers keyboard navigation and any other selection change. PreviewMouseLeftButtonDown
        /// covers mouse clicks before the selection changes.
        /// </summary>
        private void StudentGridView_SelectedCellsChanged(object sender, GridViewSelectedCellsChangedEventArgs e)
        {
            RadGridView? grid = sender as RadGridView;
            UpdateCurrentCellForReplaceOfferings(grid);
        }

        /// <summary>
        /// Reports the clicked weekday cell at once. Clicking a name or any other non-weekday cell
        /// clears the current cell in the view model.
        /// </summary>
        private void StudentGridView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as FrameworkElement;
            var clickedCell = originalSource?.ParentOfType<GridViewCell>();
            if (clickedCell == null)
            {
                return;
            }

            Telerik.Windows.Controls.GridViewColumn? column = clickedCell.Column;
            string? headerText = column?.Header?.ToString();
            if (IsWeekdayColumn(headerText))
            {
                if (clickedCell.DataContext is Student student)
                {
                    // HeaderToDay may return null. That value is passed on unchanged to
                    // SetCurrentCell.
                    Day? day = HeaderToDay(headerText);
                    ViewModel?.SetCurrentCell(student, day);
                    return;
                }
            }

            ViewModel?.SetCurrentCell(null, null);
        }

        /// <summary>
        /// Resolves the cell in three steps: the grid's CurrentCellInfo if it is a weekday cell
        /// with a Student, then _highlightedCell, then null. For example, if CurrentCellInfo points
        /// at a name column while _highlightedCell is a Tuesday cell, the Tuesday cell is reported.
        /// </summary>
        private void UpdateCurrentCellForReplaceOfferings(RadGridView? grid)
        {
            if (grid == null)
            {
                ViewModel?.SetCurrentCell(null, null);
                return;
            }

            GridViewCellInfo? cellInfo = grid.CurrentCellInfo;
            if (cellInfo != null)
            {
                Student? student = cellInfo.Item as Student;
                string? headerText = cellInfo.Column?.Header?.ToString();
                if (IsWeekdayColumn(headerText) && student != null)
                {
                    Day? day = HeaderToDay(headerText);
                    ViewModel?.SetCurrentCell(student, day);
                    return;
                }
            }

            // Covers the case where focus has left the grid and CurrentCellInfo no longer points
            // at a weekday cell.
            if (_highlightedCell != null) // Fallback auf letzte Zelle vor Fokuswechsel
            {
                string? headerText = _highlightedCell.Column?.Header?.ToString();
                if (IsWeekdayColumn(headerText))
                {
                    Student? student = _highlightedCell.DataContext as Student;
                    if (student != null)
                    {
                        Day? day = HeaderToDay(headerText);
                        ViewModel?.SetCurrentCell(student, day);
                        return;
                    }
                }
            }

            ViewModel?.SetCurrentCell(null, null);
        }


        /// <summary>
        /// On weekday cells, a double-click on the copy source cell during copy mode ends it with
        /// rollback, as Ctrl+Enter does. A double-click on any other weekday cell opens the editor.
        /// On other columns, a double-click with any button but the right one runs
        /// GridDoubleClickCommand.
        /// </summary>
        private void StudentGridView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as FrameworkElement;
            if (originalSource != null)
            {
                var clickedCell = originalSource.ParentOfType<GridViewCell>();
                if (clickedCell != null)
                {
                    string? headerText = clickedCell.Column?.Header?.ToString();

                    if (IsWeekdayColumn(headerText))
                    {
                        if (_isCopyModeActive && _copyCell != null && clickedCell.DataContext == _copyCellData && clickedCell.Column == _copyCell.Column)
                        {
                            HandleEscapeKey(acceptChanges: false); // Kopiermodus beenden, Änderungen rückgängig
                        }
                        else
                        {
                            if (sender is RadGridView grid)
                            {
                                // The clicked cell must become current before BeginEdit, otherwise
                                // the editor would open on whichever cell was current before.
                                grid.CurrentCellInfo = new GridViewCellInfo(clickedCell);
                                grid.BeginEdit();
                            }
                        }
                        e.Handled = true;
                    }
                    else
                    {
                        switch(e.ChangedButton){
                            // A right-button double-click on a non-weekday column is neither
                            // handled nor passed to the command.
                            case MouseButton.Right:
                                break;
                            default:
                                if (ViewModel?.GridDoubleClickCommand?.CanExecute(null) == true)
                                {
                                    ViewModel.GridDoubleClickCommand.Execute(null);
                                }
                                e.Handled = true;
                                break;
                            }
                    }
                }
            }
        }
        /// <summary>
        /// A right-click on a weekday cell makes it current and then calls
        /// HandleCopyPasteOperation, as F4 does. Because this is the preview phase, it runs before
        /// the grid handles the click itself.
        /// </summary>
        private void StudentGridView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as FrameworkElement;
            if (originalSource != null)
            {
                var clickedCell = originalSource.ParentOfType<GridViewCell>();

                if (clickedCell != null)
                {
                    string? headerText = clickedCell.Column?.Header?.ToString();

                    if (IsWeekdayColumn(headerText))
                    {
                        var grid = sender as RadGridView;
                        if (grid != null)
                        {
                            grid.CurrentCellInfo = new GridViewCellInfo(clickedCell);
                        }

                        HandleCopyPasteOperation();
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Decides between copy and paste for one weekday cell. Copy happens when the cell's day
        /// has offerings and nothing is being copied yet: the day's acronyms go onto the clipboard
        /// and copy mode starts. Anything else is a paste: the target day's offerings are replaced
        /// by clipboard acronyms that exist on that day, the student is saved, and an undo step is
        /// recorded. As an async void method, an exception thrown by the save is raised on the
        /// dispatcher, not to any caller.
        /// </summary>
        private async void HandleCopyPasteOperation()
        {
            GridViewCell? cell = null;
            Student? student = null;
            Day? selectedDay = null;

            // The target cell is chosen in this order: the current cell if it is a weekday cell,
            // then the last highlighted cell, then the first weekday cell of the selected row.
            // That last choice works only if the row is currently realized.
            if (this.StudentGridView.CurrentCell != null &&
                IsWeekdayColumn(this.StudentGridView.CurrentCell.Column?.Header?.ToString()))
            {
                cell = this.StudentGridView.CurrentCell;
            }
            else if (_highlightedCell != null)
            {
                cell = _highlightedCell;
            }
            else if (this.StudentGridView.SelectedItem != null)
            {
                var selectedRow = this.StudentGridView.ItemContainerGenerator.ContainerFromItem(this.StudentGridView.SelectedItem) as GridViewRow;
                if (selectedRow != null)
                {
                    foreach (var gridColumn in this.StudentGridView.Columns)
                    {
                        if (IsWeekdayColumn(gridColumn.Header?.ToString()))
                        {
                            var weekdayCell = selectedRow.Cells.FirstOrDefault(c => c.Column == gridColumn) as GridViewCell;
                            if (weekdayCell != null)
                            {
                                cell = weekdayCell;
                                _highlightedCell = weekdayCell;
                                break;
                            }
                        }
                    }
                }
            }

            // A cell in edit mode is left alone, so a paste never overwrites an edit that is still
            // in progress.
            if (cell != null && !cell.IsInEditMode)
            {
                // Cache default brushes (only once)
                if (_defaultBrush == null) _defaultBrush = cell.Background;
                // Cached before this cell is painted for copy mode. A cell that is already painted
                // therefore never becomes the "default".
                if (_defaultFontBrush == null) _defaultFontBrush = cell.Foreground;

                // Hole Student und Wochentag
                student = cell.DataContext as Student;
                // A row that is not a Student, or a header that maps to no weekday, ends the
                // operation without any change.
                if (student == null) return;

                var headerToDay = cell.Column.Header.ToString();
                selectedDay = HeaderToDay(headerToDay);

                // The copy branch below is chosen only when the day has at least one offering and
                // no copy is active. While copying, every other weekday cell becomes a paste
                // target. Outside copy mode, an empty cell pastes whatever CopyItem data is still
                // on the clipboard.
                if (selectedDay == null) return;

                // Prüfen, ob die Zelle Kopierdaten hat
                bool hasCopyData = student.Participations
                    .Any(p => p.Offering.Day == selectedDay) && _copyCell == null;

                // Kopiermodus deaktivieren, wenn eine Kopierzelle erneut kopiert wird
                if (_copyCell != null && cell.DataContext == _copyCellData && cell.Column == _copyCell.Column)
                {
                    // Triggering the copied cell again, by F4 or a right click, ends copy mode and
                    // keeps the pasted changes, subject to the confirmation in HandleEscapeKey.
                    HandleEscapeKey(true);
                    return;
                }

                if (hasCopyData)
                {
                    // Zelle kopieren
                    cell.Background = Application.Current.Resources["PrimaryBrush"] as Brush ?? new SolidColorBrush(Colors.DodgerBlue);
                    cell.Foreground = new SolidColorBrush(Colors.White);
                    SetTextBlockForeground(cell, new SolidColorBrush(Colors.White));

                    // A second trigger, CellLoaded and the double-click compare DataContext and
                    // column, not _copyCell by reference, because the container may have been
                    // replaced in the meantime.
                    _copyCell = cell;
                    _copyCellData = _copyCell.DataContext;

                    var oldParticipations = student.Participations.Select(p => p.Offering).ToArray(); // Nutze ToArray, da ObservableCollection
                    var participationsSelectedDay = oldParticipations.Where(o => o.Day == selectedDay).ToArray();
                    List<CopyItem> result = new();

                    foreach (var item in participationsSelectedDay)
                    {
                        // Only the acronym travels. The paste looks up an offering with the same
                        // acronym on the target day. Example: copying Monday's "AG1/LZ" onto
                        // Wednesday assigns Wednesday's AG1 and LZ offerings, and an acronym with
                        // no Wednesday offering is dropped.
                        result.Add(new()
                        {
                            Acronym = item.Acronym
                        });
                    }

                    // Ribbon preview text: acronyms AG1 and LZ give "AG1/LZ". An empty day never
                    // reaches this point because the copy branch requires at least one offering.
                    string copyContent = CreatePreviewCopy(result.ToArray());
                    // The format name is the full name of the CopyItem type. The paste branch
                    // checks for exactly this name, so both sides must keep using the same type.
                    DataFormat dataFormat = new DataFormat(typeof(Models.CopyItem).FullName, 1);

                    DataObject dataObject = new DataObject();
                    dataObject.SetData(dataFormat.Name, result.ToArray());

                    // Replaces whatever the system clipboard held, including content from other
                    // applications.
                    Clipboard.SetDataObject(dataObject);

                    // Ribbon-Anzeige für den Kopiermodus aktualisieren
                    if (MainRibbon != null)
                    {
                        RadRibbonButton copyButton = MainRibbon.FindName("CopyButton") as RadRibbonButton;
                        if (copyButton != null)
                        {
                            // "\r\n" splits the preview and the key hint onto two lines of the
                            // large ribbon button. Assigning Text directly replaces its {Binding
                            // CopyButtonText}, so later changes to that view model property no
                            // longer show up here.
                            copyButton.Text = copyContent + "\r\nwird kopiert (F4/ESC)"; // Setze den kompletten Text

                            // Icon setzen
                            ImageAwesome icon = copyButton.Content as ImageAwesome;
                            if (icon != null)
                            {
                                icon.Foreground = Application.Current.Resources["PrimaryBrush"] as Brush ?? new SolidColorBrush(Colors.DodgerBlue);
                                icon.Icon = EFontAwesomeIcon.Solid_Copy;
                            }
                        }

                        RadRibbonGroup copyGroup = MainRibbon.FindName("CopyGroup") as RadRibbonGroup;
                        if (copyGroup != null)
                        {
                            copyGroup.Header = "Kopiermodus (aktiv)";
                        }
                    }

                    // Disables the ribbon actions that reload, filter, print or edit data while
                    // copy mode is active. The copy and undo buttons stay usable.
                    EnableTabs(false);

                    // Set after the UI changes. Esc and Ctrl+Enter react only once both this flag
                    // and _copyCell are set.
                    _isCopyModeActive = true;

                    // Cursor ändern um Kopiermodus zu verdeutlichen
                    if (ViewModel != null)
                    {
                        ViewModel.CurrentCursor = Cursors.Cross;
                        // Tab switching stays blocked until ExitCopyMode allows it again.
                        ViewModel.SetTabSwitchingAllowed(false, "Tab-Wechsel ist im Kopiermodus nicht möglich. Drücken Sie ESC zum Beenden.");
                    }
                }
                else
                {
                    // Einfügen
                    IDataObject dataObject = Clipboard.GetDataObject();

                    // The clipboard may hold content from other applications. Only data stored
                    // under the CopyItem format name is pasted, and anything else leaves the cell
                    // unchanged.
                    if (dataObject != null)
                    {
                        string dataFormatName = typeof(Models.CopyItem).FullName;

                        if (dataObject.GetDataPresent(dataFormatName))
                        {
                            // Einfügen-Operation
                            if (dataObject.GetData(dataFormatName) is CopyItem[] cellOfferings && cellOfferings.Length > 0)
                            {
                                // Speichere alte Angebote für diesen Wochentag
                                var currentStudent = student;
                                // The snapshot must be taken before the RemoveAll below; otherwise it
                                // would capture a day that is already emptied.
                                StoreOldParticipations(currentStudent, selectedDay.Value);

                                // Entferne die bisherigen Angebote des Tages
                                student.Participations.RemoveAll(p => p.Offering.Day == selectedDay);

                                var pastedOfferings = cellOfferings;

                                // Einfügen ohne Konflikte
                                foreach (var o in pastedOfferings)
                                {
                                    // Passendes Angebot am gleichen Tag suchen
                                    var matchingOffering = ViewModel.Offerings.FirstOrDefault(no => no.Acronym == o.Acronym && no.Day == selectedDay);

                                    // An acronym with no offering on the target day is skipped
                                    // without notice, so the day ends up holding only the matched
                                    // offerings.
                                    if (matchingOffering != null)
                                    {
                                        // Wichtig: Neues Participation-Objekt erstellen statt Offering direkt zu teilen
                                        var participation = new Participation
                                        {
                                            Offering = matchingOffering,
                                            OfferingId = matchingOffering.Id
                                        };
                                        currentStudent.AddParticipation(participation);
                                    }
                                }

                                // Student speichern - WICHTIG: ViewModel übernimmt UI-Thread-Handling
                                bool saved;
                                // Id 0 marks a student that has not been stored yet. Such a
                                // student joins the Students collection only after its first save
                                // succeeds, so a failed save never lists it.
                                if (student.Id == 0)
                                {
                                    saved = await ViewModel.SafeSaveStudentAsync(student);
                                    if (saved)
                                    {
                                        ViewModel.Students.Add(student);
                                    }
                                }
                                else
                                {
                                    saved = await ViewModel.SafeSaveStudentAsync(student);
                                }

                                // The day's snapshot and undo X stay as StoreOldParticipations
                                // set them: the cell's X, the Undo button (through the
                                // UndoManager step pushed after a successful save) and declining
                                // on Esc all restore the day from that snapshot.
                                if (saved)
                                {
                                    // Event für Teilnehmeranzahl-Update feuern
                                    RaiseParticipationPropertyChanges(student, selectedDay.Value);

                                    // Undo-Aktion zu ViewModel.UndoManager hinzufügen
                                    ViewModel.UndoManager.PushAction(student, selectedDay.Value, "Paste operation (View)");
                                    // The undo step is keyed by student and weekday.
                                    // NotifyCanExecuteChanged lets the Undo button enable right
                                    // away.
                                    ViewModel.UndoCommand.NotifyCanExecuteChanged();
                                }
                            }
                        }
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Saves the student's participations for one weekday as new Participation objects with
        /// only OfferingId and Offering copied. Later changes to the student's Participations list
        /// therefore do not alter the saved list, although the Offering objects are shared. For
        /// example, Monday assignments A and B produce two new entries in OldParticipationsMonday,
        /// and the Monday undo mark is shown. A snapshot already taken for the day is kept, so a
        /// second paste does not overwrite it. Values other than Monday to Friday save nothing.
        /// </summary>
        private void StoreOldParticipations(Student student, Day day)
        {
            var oldList = student.Participations.Where(p => p.Offering.Day == day).Select(p => new Participation { OfferingId = p.OfferingId, Offering = p.Offering }).ToList();
            switch (day)
            {
                case Day.MONDAY:
                    student.OldParticipationsMonday ??= oldList;
                    student.ShowUndoXMonday = true;
                    break;
                case Day.TUESDAY:
                    student.OldParticipationsTuesday ??= oldList;
                    student.ShowUndoXTuesday = true;
                    break;
                case Day.WEDNESDAY:
                    student.OldParticipationsWednesday ??= oldList;
                    student.ShowUndoXWednesday = true;
                    break;
                case Day.THURSDAY:
                    student.OldParticipationsThursday ??= oldList;
                    student.ShowUndoXThursday = true;
                    break;
                case Day.FRIDAY:
                    student.OldParticipationsFriday ??= oldList;
                    student.ShowUndoXFriday = true;
                    break;
            }
        }

        /// <summary>
        /// Gibt alle Offering-Angebote eines Students für einen bestimmten Wochentag zurück.
        /// </summary>
        private static IEnumerable<Offering> GetDayOfferings(Student student, Day day)
        {
            // Participations without an Offering are skipped. The result is lazy and reads the
            // list only when enumerated.
            return student.Participations
                .Where(p => p.Offering != null && p.Offering.Day == day)
                .Select(p => p.Offering!);
        }

        /// <summary>
        /// Prüft ob neu zugewiesene Angebote am gegebenen Wochentag die Kapazität überschreiten.
        /// Verwendet den OfferingCapacityService.
        /// </summary>
        private void EnforceCapacityForDay(Student student, Day day)
        {
            // Without a view model and its student list there is nothing to count against, so the
            // check is skipped.
            var allStudents = ViewModel?.Students;
            if (allStudents == null) return;

            // Copied into a list so the Count test and the capacity service work on a fixed set.
            // The later RemoveAll on Participations then does not change it.
            var dayOfferings = new System.Collections.Generic.List<Offering>(GetDayOfferings(student, day));
            if (dayOfferings.Count == 0) return;

            // Counts every student's assignments against the capacities of this student's
            // offerings for the day.
            var violations = OfferingCapacityService.FindViolations(allStudents, dayOfferings);
            if (violations.Count == 0) return;

            // When ConfirmViolations returns true, the overbooked assignments stay. Otherwise they
            // are removed from this student only.
            if (OfferingCapacityService.ConfirmViolations(violations, System.Windows.Window.GetWindow(this))) return;

            // Example: the student has Tuesday offerings with Id 7 and 9, and only 7 is over
            // capacity. The set is {7}, so only the participation with OfferingId 7 is removed and
            // 9 stays. Other students are never changed here.
            var violatingIds = new System.Collections.Generic.HashSet<int>(violations.Select(v => v.Offering.Id));
            student.Participations.RemoveAll(p => p.Offering != null && p.Offering.Day == day && violatingIds.Contains(p.OfferingId));

            // Without these notifications, the grid cell would keep showing the removed
            // assignments.
            RaiseParticipationPropertyChanges(student, day);
        }

        /// <summary>
        /// Löst PropertyChanged-Events für alle betroffenen Tages-Properties aus.
        /// </summary>
        private void RaiseParticipationPropertyChanges(Student student, Day day)
        {
            // Both the collection property and its string form are raised so every binding on that
            // day's column updates. Days outside Monday to Friday raise nothing.
            switch (day)
            {
                case Day.MONDAY:
                    student.RaisePropertyChanged(nameof(student.OfferingsMonday));
                    student.RaisePropertyChanged(nameof(student.OfferingsMondayString));
                    break;
                case Day.TUESDAY:
                    student.RaisePropertyChanged(nameof(student.OfferingsTuesday));
                    student.RaisePropertyChanged(nameof(student.OfferingsTuesdayString));
                    break;
                case Day.WEDNESDAY:
                    student.RaisePropertyChanged(nameof(student.OfferingsWednesday));
                    student.RaisePropertyChanged(nameof(student.OfferingsWednesdayString));
                    break;
                case Day.THURSDAY:
                    student.RaisePropertyChanged(nameof(student.OfferingsThursday));
                    student.RaisePropertyChanged(nameof(student.OfferingsThursdayString));
                    break;
                case Day.FRIDAY:
                    student.RaisePropertyChanged(nameof(student.OfferingsFriday));
                    student.RaisePropertyChanged(nameof(student.OfferingsFridayString));
                    break;
            }
        }

        /// <summary>
        /// Removes the source highlight and clears the copy state, then clears the whole system
        /// clipboard. After that it restores the ribbon copy controls, cursor, tab switching and
        /// ribbon buttons, and clears the mode flag last.
        /// </summary>
        private void ExitCopyMode()
        {
            if (_copyCell != null)
            {
                _copyCell.Background = _defaultBrush;
                _copyCell.Foreground = _defaultFontBrush;
                SetTextBlockForeground(_copyCell, _defaultFontBrush);
                _copyCell = null;
                _copyCellData = null;
            }
            Clipboard.Clear();

            // Reset der Controls außerhalb unseres UCs
            if (MainRibbon != null)
            {
                // FindName searches the ribbon's name scope. A missing button or group is simply
                // skipped.
                RadRibbonButton copyButton = this.MainRibbon.FindName("CopyButton") as RadRibbonButton;
                if (copyButton != null)
                {
                    // The fallback text applies when there is no view model or it has no
                    // CopyButtonText.
                    copyButton.Text = ViewModel?.CopyButtonText ?? "-- (F4/ESC)";
                    // Icon des CopyButton zurücksetzen
                    if (copyButton.Content is ImageAwesome copyButtonImage)
                    {
                        // The icon colour falls back to DodgerBlue, like the cell highlight, when
                        // the PrimaryBrush resource is missing.
                        copyButtonImage.Foreground = Application.Current.Resources["PrimaryBrush"] as Brush ?? new SolidColorBrush(Colors.DodgerBlue);
                        copyButtonImage.Icon = EFontAwesomeIcon.Solid_Paste;
                    }
                }
                RadRibbonGroup? copyGroup = this.MainRibbon.FindName("CopyGroup") as RadRibbonGroup;
                if (copyGroup != null)
                {
                    // The fallback header applies when there is no view model or it has no
                    // CopyGroupHeader.
                    copyGroup.Header = ViewModel?.CopyGroupHeader ?? "Kopiermodus (inaktiv)";
                }
            }
            // Cursor zurücksetzen
            if (ViewModel != null)
            {
                // Resets the cursor through the view model property, together with tab switching.
                ViewModel.CurrentCursor = System.Windows.Input.Cursors.Arrow;
                ViewModel.SetTabSwitchingAllowed(true, "");
            }
            // Switches the ribbon commands back on.
            EnableTabs(true);

            _isCopyModeActive = false;
        }

        /// <summary>
        /// The view model clears the undo data, and Rebind makes the grid re-read every row so the
        /// undo marks disappear.
        /// </summary>
        private void ResetAllUndoStates()
        {
            ViewModel?.ResetAllUndoStates();
            StudentGridView.Rebind();
        }

        /// <summary>
        /// Joins the acronyms with slashes. For example, items with acronyms SP and KU give
        /// "SP/KU", and an empty array gives an empty string.
        /// </summary>
        private string CreatePreviewCopy(CopyItem[] cellOfferings) => string.Join("/", cellOfferings.Select(p => p.Acronym));
        /// <summary>
        /// Switches a fixed list of named buttons, then controls in the groups of the first ribbon
        /// tab only. Drop-down buttons are matched by their visible text, and buttons count only if
        /// they have no Name. Named buttons in those groups change only if they appear in the
        /// explicit list.
        /// </summary>
        private void EnableTabs(bool enabled)
        {
            RefreshStudentButton.IsEnabled = enabled;
            NewStudentButton.IsEnabled = enabled;
            EditStudentButton.IsEnabled = enabled;
            PrintDropDownButton.IsEnabled = enabled;
            QuickFilterDropDownButton.IsEnabled = enabled;
            RemoveFilterButton.IsEnabled = enabled;
            CopyToClassButton.IsEnabled = enabled;
            ClearButton.IsEnabled = enabled;
            CreateBackupButton.IsEnabled = enabled;

            if (MainRibbon != null)
            {
                var firstTab = MainRibbon.Items.OfType<RadRibbonTab>().FirstOrDefault();
                var groups = firstTab?.Items.OfType<RadRibbonGroup>() ?? Enumerable.Empty<RadRibbonGroup>();

                foreach (var group in groups)
                {
                    foreach (var control in group.Items)
                    {
                        if (control is RadRibbonDropDownButton ddb)
                        {
                            var text = ddb.Text?.ToString();
                            // The match uses the German label text, so renaming these labels
                            // removes the drop-downs from this switch.
                            if (text != null && (text.Contains("Angebote ersetzen") || text.Contains("Importieren")))
                            {
                                ddb.IsEnabled = enabled;
                            }
                        }
                        else if (control is RadRibbonButton rb && string.IsNullOrEmpty(rb.Name))
                        {
                            // Buttons without a Name are switched here. Named buttons in the
                            // groups keep their state unless they are set above.
                            rb.IsEnabled = enabled;
                        }
                    }
                }
            }
        }
    }
}
