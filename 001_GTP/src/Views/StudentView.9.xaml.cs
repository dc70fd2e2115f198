/*
 * Code-behind for the student grid screen. It connects the student view model's events to a
 * Telerik RadGridView and runs a copy mode on weekday cells: F4 or a right-click toggles it, and
 * Escape, Ctrl+Enter or a double-click on the source cell ends it by accepting or discarding the
 * changes. Per-day undo data on each Student (ShowUndoX flags and OldParticipations snapshots) is
 * shared with the view model's UndoManager. Quick filters build Telerik filter descriptors, and
 * column visibility is loaded from the configuration on Loaded and on DataContextChanged and saved
 * on Unloaded. Print and e-mail menu items each collect a selection, build a printer or dialog and
 * open a preview.
 */
using CommunityToolkit.Mvvm.Input;
using FontAwesome6;
using FontAwesome6.Fonts;
using GTP.Common;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Gui;
using GTP.Models;
using GTP.Printer;
using GTP.Services;
using GTP.Types;
using GTP.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using static GTP.Utils.EnumHelper;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Constants = GTP.Common.Consts;
using Cursors = System.Windows.Input.Cursors;
using DataFormat = System.Windows.DataFormat;
using DataObject = System.Windows.DataObject;
using GridViewCell = Telerik.Windows.Controls.GridView.GridViewCell;
using GridViewColumn = Telerik.Windows.Controls.GridViewColumn;
using IDataObject = System.Windows.IDataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace GTP.Views
{
    /// <summary>
    /// Interaction logic for StudentView.xaml
    /// </summary>
    public partial class StudentView : UserControl
    {
        /// <summary>
        /// Returns null whenever the DataContext is not a StudentViewModel, including while it is
        /// still unset. That is why many handlers test it or use null-conditional access before
        /// touching it.
        /// </summary>
        private StudentViewModel ViewModel => this.DataContext as StudentViewModel;
        /// <summary>
        /// Resolved once in the constructor from the application's service provider. It stays null
        /// if the current application is not App or has no provider, so every log call goes through
        /// the null-conditional operator.
        /// </summary>
        private ILogger<StudentView>? _logger;

        // Kopiermodus-Variablen
        private GridViewCell? _copyCell;
        /// <summary>
        /// Data item (the Student row) of the copy source cell. It is compared together with the
        /// column against loading containers, so the source can be found again after the grid has
        /// recycled its cell containers.
        /// </summary>
        private object? _copyCellData;
        /// <summary>
        /// True while copy mode runs. Escape and Ctrl+Enter are only consumed when this is set and
        /// a copy source cell exists. ExitCopyMode resets it to false.
        /// </summary>
        private bool _isCopyModeActive;
        /// <summary>
        /// Background put back onto the copy source container when it loses its copy-mode
        /// colouring, both in ExitCopyMode and when CellLoaded sees the source container reused for
        /// another row.
        /// </summary>
        private Brush? _defaultBrush;
        /// <summary>
        /// Foreground counterpart of _defaultBrush. It is applied both to the cell and, through
        /// SetTextBlockForeground, to each TextBlock inside it.
        /// </summary>
        private Brush? _defaultFontBrush;
        /// <summary>
        /// Weekday cell whose Tag carries "Selected". CellLoaded re-points it to whichever
        /// container currently shows the same student and column, and UndoX_Click clears it when
        /// its undo button sits in that cell.
        /// </summary>
        private GridViewCell? _highlightedCell = null;
        /// <summary>
        /// Window that received the PreviewKeyDown handler on Loaded. It is kept so Unloaded
        /// detaches from that same window even if Window.GetWindow no longer finds one at that
        /// point.
        /// </summary>
        private Window? _keyWindow;

        /// <summary>
        /// Wires lifetime events only. Grid event handlers not subscribed here are expected to be
        /// attached in the XAML.
        /// </summary>
        public StudentView()
        {
            // Must run first, because StudentGridView and the ribbon controls only exist after the
            // XAML has been loaded, and the last constructor statement subscribes to a
            // StudentGridView event.
            this.InitializeComponent();

            // Optional lookup: a missing App or service provider leaves _logger null instead of
            // throwing.
            _logger = (System.Windows.Application.Current as App)?.ServiceProvider?.GetService<ILogger<StudentView>>();

            // Event-Handling für DataContext-Änderungen
            this.DataContextChanged += OnDataContextChanged;

            // Event-Handling für KeyDown
            this.Loaded += (s, e) =>
            {
                // The window only exists once the control is loaded. Hooking PreviewKeyDown on the
                // window makes F4, Escape and Ctrl+Enter work wherever focus is inside that
                // window. Because the event tunnels, this view sees the keys before any child
                // control.
                var window = Window.GetWindow(this);
                // When the view is not hosted in a Window, no key handler is attached and keyboard
                // copy mode stays unavailable.
                if (window != null)
                {
                    window.PreviewKeyDown += Window_PreviewKeyDown;
                    // Remembered for Unloaded. Loaded and Unloaded can fire more than once, for
                    // example when a tab is hidden and shown again, and pairing them keeps exactly
                    // one subscription.
                    _keyWindow = window;
                }

                // Lade gespeicherte Spalten-Sichtbarkeit
                LoadColumnVisibilitySettings();
            };
            
            // Mirror of the Loaded handler. It detaches the key handler and persists the current
            // column visibility each time the view leaves the tree.
            this.Unloaded += (s, e) =>
            {
                // Prefers the stored window, because after unloading Window.GetWindow may return
                // null and the handler would otherwise stay attached to the old window.
                var window = _keyWindow ?? Window.GetWindow(this);
                // Cleared before detaching, so a later Unloaded without a new Loaded falls back to
                // Window.GetWindow and does not detach twice from the same stored window.
                _keyWindow = null;
                if (window != null)
                {
                    // Removing a handler that is not attached does nothing, so this line is
                    // harmless if Loaded never found a window.
                    window.PreviewKeyDown -= Window_PreviewKeyDown;
                }

                // WICHTIG: Speichere Spalten-Sichtbarkeit beim Verlassen der View
                // Erfasst alle Änderungen durch IsVisibleOrderable-Aktivierung
                SaveColumnVisibilitySettings();
            };

            // Context Menu Öffnen überschreiben
            StudentGridView.ContextMenuOpening += StudentGridView_ContextMenuOpening;
        }

        /// <summary>
        /// Moves seven event subscriptions from the previous view model to the new one. A replaced
        /// view model then no longer drives this view, and a view model set twice does not end up
        /// with duplicate handlers.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Entferne alte Event-Handler, falls vorhanden
            if (e.OldValue is StudentViewModel oldViewModel)
            {
                // Unsubscribing the old instance first prevents it from raising print, undo or
                // refresh requests into a view that now shows another view model.
                oldViewModel.PrintRequested -= OnPrintRequested;
                oldViewModel.TabsEnabledChanged -= OnTabsEnabledChanged;
                oldViewModel.RefreshGridRequested -= OnRefreshGridRequested;
                oldViewModel.ViewModeChangeRequested -= OnViewModeChangeRequested;
                oldViewModel.FilterRequested -= OnFilterRequested;
                oldViewModel.UndoRequested -= OnUndoRequested;
                oldViewModel.ExitCopyModeRequested -= OnExitCopyModeRequested;
            }

            // Füge neue Event-Handler hinzu, falls vorhanden
            if (e.NewValue is StudentViewModel newViewModel)
            {
                // Each subscription here is matched by an unsubscription in the block above.
                // Adding a new view-model event means adding it in both places.
                newViewModel.PrintRequested += OnPrintRequested;
                newViewModel.TabsEnabledChanged += OnTabsEnabledChanged;
                newViewModel.RefreshGridRequested += OnRefreshGridRequested;
                newViewModel.ViewModeChangeRequested += OnViewModeChangeRequested;
                newViewModel.FilterRequested += OnFilterRequested;
                newViewModel.UndoRequested += OnUndoRequested;
                newViewModel.ExitCopyModeRequested += OnExitCopyModeRequested;
                // A new view model starts with tab switching allowed. Copy mode, which disables
                // switching, is not carried over to it.
                newViewModel.SetTabSwitchingAllowed(true); // Standardmäßig erlauben

                // WICHTIG: Spalten-Sichtbarkeit nach ViewModel-Set laden
                LoadColumnVisibilitySettings();
            }
        }
        
        /// <summary>
        /// Suppresses the standard WPF context menu over weekday cells, because a right-click there
        /// is already used by PreviewMouseRightButtonDown for copy and paste. Non-weekday cells,
        /// headers and empty grid space keep their menu.
        /// </summary>
        private void StudentGridView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // OriginalSource is the innermost element hit, for example a TextBlock inside the cell
            // template. The cast yields null for non-framework elements, such as text runs, and
            // the menu then opens normally.
            var clickedElement = e.OriginalSource as FrameworkElement;
            if (clickedElement != null)
            {
                // Telerik's ParentOfType walks up the visual tree to the cell containing the
                // click. Clicks outside any cell give null.
                var cell = clickedElement.ParentOfType<GridViewCell>();
                if (cell != null)
                {
                    GridViewColumn gridColumn = cell.Column;
                    // Header text decides the column kind. A column without a header gives null,
                    // which IsWeekdayColumn rejects.
                    string columnHeader = gridColumn?.Header?.ToString();

                    // Example: a right-click in the "Dienstag" column marks the event handled and
                    // no menu appears; a click in a "Name" column does not.
                    if (IsWeekdayColumn(columnHeader))
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Same weekday rule for the Telerik RadContextMenu attached to the grid. GetClickedElement
        /// returns the cell under the click that opened the menu.
        /// </summary>
        private void StudentContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            RadContextMenu? ctx = sender as RadContextMenu;

            // A null sender cast or a click outside any cell gives null here, and the menu opens
            // unchanged.
            var cell = ctx?.GetClickedElement<GridViewCell>();
            if (cell != null)
            {
                GridViewColumn gridColumn = cell.Column;
                string columnHeader = gridColumn?.Header?.ToString();

                if (IsWeekdayColumn(columnHeader))
                {
                    // Handling the Opening event keeps the RadContextMenu closed for weekday
                    // columns.
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Behandelt Tastatureingaben auf Fensterebene
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F4 toggles copy or paste in any state and is always consumed, so no control inside
            // the window also reacts to it.
            if (e.Key == Key.F4)
            {
                HandleCopyPasteOperation();
                e.Handled = true;

                return;
            }

            // Escape is consumed only in copy mode with a source cell present. Otherwise it passes
            // through, so the grid can still cancel an edit with it.
            if (e.Key == Key.Escape && _isCopyModeActive && _copyCell != null) 
            {
                HandleEscapeKey();
                e.Handled = true;

                return;
            }
            else if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control && _isCopyModeActive && _copyCell != null)
            {
                HandleEscapeKey(acceptChanges: true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Grid cells are containers that can be recreated or recycled while scrolling. The
        /// copy-mode colours are therefore re-applied whenever a container loads for the copied
        /// student and column, and taken off the source container once it shows another row.
        /// Matching is by data item and column, never by cell instance.
        /// </summary>
        private void StudentGridView_CellLoaded(object sender, CellEventArgs args)
        {
            // Each container that loads is checked twice: once against the copy source (student
            // and column) and once against the highlighted weekday cell.
            if (args.Cell != null)
            {
                // Behandle Kopiermodus-Zelle, falls im Kopiermodus
                if (_copyCell != null &&
                    args.Cell.DataContext == _copyCellData &&
                    args.Cell.Column == _copyCell.Column)
                {
                    // Looks up the "PrimaryBrush" application resource and falls back to
                    // DodgerBlue if it is missing or not a Brush. White text gives contrast on it.
                    args.Cell.Background = Application.Current.Resources["PrimaryBrush"] as Brush ?? new SolidColorBrush(Colors.DodgerBlue);
                    args.Cell.Foreground = new SolidColorBrush(Colors.White);
                    // TextBlocks in the cell template are set directly too, so text that does not
                    // take the cell's Foreground still turns white.
                    SetTextBlockForeground(args.Cell, new SolidColorBrush(Colors.White));
                    // From now on the newest container that shows the source is the one
                    // ExitCopyMode resets and double-click compares with.
                    _copyCell = args.Cell as GridViewCell; // Referenz aktualisieren
                }
                else if (args.Cell == _copyCell)
                {
                    // The source container was recycled for another row, so its highlight goes.
                    args.Cell.Background = _defaultBrush;
                    // Reached only when the source container now shows a different row: the match
                    // above failed, but it is still the same instance held in _copyCell.
                    args.Cell.Foreground = _defaultFontBrush;
                    SetTextBlockForeground(args.Cell, _defaultFontBrush);
                }

                // Überprüfe, ob die Zelle "_highlightedCell" entspricht
                if (_highlightedCell != null &&
                    args.Cell.DataContext == _highlightedCell.DataContext &&
                    args.Cell.Column == _highlightedCell.Column)
                {
                    GridViewColumn gridColumn = args.Cell.Column;
                    string columnHeader = gridColumn?.Header?.ToString();

                    // Only weekday columns carry the "Selected" mark. A match in any other column
                    // leaves the tag and the stored reference unchanged.
                    if (IsWeekdayColumn(columnHeader))
                    {
                        args.Cell.Tag = "Selected";
                        // The mark moves to the freshly loaded container, and later clearing in
                        // UndoX_Click compares against this instance.
                        _highlightedCell = args.Cell as GridViewCell;
                    }
                }
            }
        }

        private void StudentGridView_SelectedCellsChanged(object sender, GridViewSelectedCellsChangedEventArgs e)
        {
            // Reads the grid's current cell rather than the changed-cells collection, so the view
            // model always follows the focused cell even when several cells are selected.
            var cellInfo = (sender as RadGridView).CurrentCellInfo;
            if (cellInfo != null)
            {
                // The row item is a Student for normal rows. Anything else gives null and falls
                // into the clearing branch.
                Student student = cellInfo.Item as Student;
                GridViewColumn gridColumn = cellInfo.Column;
                string columnHeader = gridColumn?.Header?.ToString();

                if (IsWeekdayColumn(columnHeader) && student != null)
                {
                    // Example: a current cell in "Mittwoch" on student S gives Day.Wednesday, and
                    // the view model receives (S, Wednesday).
                    Day? selectedDay = HeaderToDay(columnHeader);
                    ViewModel?.SetCurrentCell(student, selectedDay);
                }
                else
                {
                    // Non-weekday columns and non-student rows reset the view model's current cell
                    // to (null, null).
                    ViewModel?.SetCurrentCell(null, null);
                }
            }
            else
            {
                // With no current cell at all, for example after the items are cleared, the view
                // model is reset the same way.
                ViewModel?.SetCurrentCell(null, null);
            }
        }

        /// <summary>
        /// Double-click has two meanings: on a weekday cell it edits the cell or finishes copy
        /// mode; elsewhere in a cell it runs the view model's GridDoubleClickCommand.
        /// </summary>
        private void StudentGridView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as FrameworkElement;
            if (originalSource != null)
            {
                // Double-clicks outside any cell, such as on headers or empty space, do nothing
                // here and are not marked handled.
                var cell = originalSource.ParentOfType<GridViewCell>();
                if (cell != null)
                {
                    GridViewColumn gridColumn = cell.Column;
                    string columnHeader = gridColumn?.Header?.ToString();

                    // Example: a double-click on the "Freitag" cell of any row takes this branch
                    // and never reaches GridDoubleClickCommand.
                    if (IsWeekdayColumn(columnHeader))
                    {
                        // WICHTIG: Im Kopiermodus - Kopiermodus mit Übernahme beenden
                        if (_isCopyModeActive && _copyCell != null && cell.DataContext == _copyCellData && cell.Column == _copyCell.Column)
                        {
                            // Passes acceptChanges true. In normal mode the confirmation dialog
                            // still asks the user, and only in expert mode is the changes kept
                            // without asking.
                            HandleEscapeKey(true);
                        }
                        else
                        {
                            // Zelle in den Edit-Modus versetzen
                            RadGridView? grid = sender as RadGridView;
                            if (grid != null)
                            {
                                // The cell must become the current cell first, because BeginEdit
                                // starts editing the current cell and not the cell that was
                                // clicked.
                                grid.CurrentCellInfo = new Telerik.Windows.Controls.GridViewCellInfo(cell);
                                grid.BeginEdit();
                            }
                        }

                        // Marked handled so the double-click is not processed any further, for
                        // example by the grid's own row handling.
                        e.Handled = true;

                        return;
                    }

                    // NUR auf nicht-Wochentags-Spalten reagieren
                    if (e.ChangedButton != MouseButton.Right)
                    {
                        // Checking CanExecute first means a disabled command is skipped silently
                        // instead of executing against an invalid state.
                        if (ViewModel?.GridDoubleClickCommand?.CanExecute(null) == true)
                        {
                            ViewModel.GridDoubleClickCommand.Execute(null);
                        }

                        e.Handled = true;

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Right mouse button down on a weekday cell acts like F4 with that cell current. The
        /// tunnelling Preview event runs before the grid's own right-button handling.
        /// </summary>
        private void StudentGridView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as FrameworkElement;
            if (originalSource != null)
            {
                var cell = originalSource.ParentOfType<GridViewCell>();
                if (cell != null)
                {
                    GridViewColumn gridColumn = cell.Column;
                    string columnHeader = gridColumn?.Header?.ToString();

                    // Right-clicks on other columns are left alone, so their context menu and
                    // selection behaviour stay unchanged.
                    if (IsWeekdayColumn(columnHeader))
                    {
                        // Setze die CurrentCell auf die Cell unter der Maus
                        RadGridView? grid = sender as RadGridView;
                        if (grid != null)
                        {
                            // The clicked cell becomes the grid's current cell before the
                            // copy/paste step runs, so a right-click works like pressing F4 with
                            // that cell current.
                            grid.CurrentCellInfo = new Telerik.Windows.Controls.GridViewCellInfo(cell);
                        }

                        // Kopier- oder Paste-Logik
                        HandleCopyPasteOperation();
                        // Handling the button-down stops the grid from processing the same click
                        // further; the context menu itself is suppressed by the ContextMenuOpening
                        // handlers.
                        e.Handled = true;
                    }
                }
            }
        }

    /// <summary>
    /// Records a student's participations for one day as undo data before that day is overwritten.
    /// </summary>
    private void StoreOldParticipations(Student student, Day day)
        {
            // Takes a snapshot of the day's participations as new Participation objects carrying
            // only OfferingId and Offering. Example: Monday participations for offerings A and B
            // give a two-element list with those two ids.
            var oldParticipations = student.Participations.Where(p => p.Offering.Day == day).Select(p => new Participation
                                                            {
                OfferingId = p.OfferingId,
                Offering = p.Offering
            }).ToList();

            // The ??= assignments keep the first snapshot. Repeated pastes into the same day
            // therefore leave the original state, and that original state is what a discard in
            // HandleEscapeKeyInternal restores. The undo marker is set on every call. A Day value
            // other than Monday through Friday leaves the student untouched.
            switch (day)
            {
                case Day.Monday:
                    student.OldParticipationsMonday ??= oldParticipations;
                    student.ShowUndoXMonday = true;
                    break;
                case Day.Tuesday:
                    student.OldParticipationsTuesday ??= oldParticipations;
                    student.ShowUndoXTuesday = true;
                    break;
                case Day.Wednesday:
                    student.OldParticipationsWednesday ??= oldParticipations;
                    student.ShowUndoXWednesday = true;
                    break;
                case Day.Thursday:
                    student.OldParticipationsThursday ??= oldParticipations;
                    student.ShowUndoXThursday = true;
                    break;
                case Day.Friday:
                    student.OldParticipationsFriday ??= oldParticipations;
                    student.ShowUndoXFriday = true;
                    break;
            }
        }

        /// <summary>
        /// Löst PropertyChanged für die Angebote des Tages aus
        /// </summary>
        /// <param name="student"></param>
        /// <param name="day"></param>
        private void RaiseParticipationPropertyChanges(Student student, Day day)
        {
            // Raises change notifications for both the day's offering collection and its display
            // string, so bindings to either refresh. Days outside Monday through Friday raise
            // nothing.
            switch (day)
            {
                case Day.Monday:
                    student.RaisePropertyChanged(nameof(student.OfferingsMonday));
                    student.RaisePropertyChanged(nameof(student.OfferingsMondayString));
                    break;
                case Day.Tuesday:
                    student.RaisePropertyChanged(nameof(student.OfferingsTuesday));
                    student.RaisePropertyChanged(nameof(student.OfferingsTuesdayString));
                    break;
                case Day.Wednesday:
                    student.RaisePropertyChanged(nameof(student.OfferingsWednesday));
                    student.RaisePropertyChanged(nameof(student.OfferingsWednesdayString));
                    break;
                case Day.Thursday:
                    student.RaisePropertyChanged(nameof(student.OfferingsThursday));
                    student.RaisePropertyChanged(nameof(student.OfferingsThursdayString));
                    break;
                case Day.Friday:
                    student.RaisePropertyChanged(nameof(student.OfferingsFriday));
                    student.RaisePropertyChanged(nameof(student.OfferingsFridayString));
                    break;
            }
        }

        /// <summary>
        /// Beendet den Kopiermodus und gibt UI-Elemente frei
        /// </summary>
        private void ExitCopyMode()
        {
            // Restores the current source container's colours and forgets the source. CellLoaded
            // then stops re-highlighting recycled containers for it.
            if (_copyCell != null)
            {
                _copyCell.Background = _defaultBrush;
                _copyCell.Foreground = _defaultFontBrush;

                SetTextBlockForeground(_copyCell, _defaultFontBrush);

                // Clearing both the cell and its data item is required: CellLoaded and the
                // double-click handler test _copyCell first, and the key handler needs it non-null
                // to treat Escape as ending copy mode.
                _copyCell = null;
                _copyCellData = null;
            }

            // Clipboard leeren
            Clipboard.Clear();

            // UI zurücksetzen
            if (MainRibbon != null)
            {
                // Looks the button up by name in the ribbon's name scope. If it cannot be found or
                // is not a RadRibbonButton, the button reset is skipped silently.
                RadRibbonButton copyButton = MainRibbon.FindName("CopyButton") as RadRibbonButton;
                if (copyButton != null)
                {
                    // The caption comes from the view model's CopyButtonText, with a fixed
                    // fallback when there is no view model or the text is null.
                    copyButton.Text = ViewModel?.CopyButtonText ?? "-- (F4/ESC)";

                    // The icon is only reset when the button content is an ImageAwesome. It
                    // returns to the copy symbol in the primary colour, falling back to
                    // DodgerBlue.
                    ImageAwesome icon = copyButton.Content as ImageAwesome;
                    if (icon != null)
                    {
                        icon.Foreground = Application.Current.Resources["PrimaryBrush"] as Brush ?? new SolidColorBrush(Colors.DodgerBlue);
                        icon.Icon = EFontAwesomeIcon.Solid_Copy;
                    }
                }

                // Same name lookup for the ribbon group whose header shows the copy-mode state.
                RadRibbonGroup copyGroup = MainRibbon.FindName("CopyGroup") as RadRibbonGroup;
                {
                    if (copyGroup != null)
                    {
                        // Header text comes from the view model when available, otherwise the
                        // inactive default.
                        copyGroup.Header = ViewModel?.CopyGroupHeader ?? "Kopiermodus (inaktiv)";
                    }
                }
            }

            // UI-Elemente aktivieren
            EnableTabs(true);

            // Zurücksetzen des Arbeitsmodus
            _isCopyModeActive = false;

            // Cursor zurücksetzen
            if (ViewModel != null)
            {
                // The cursor returns to the arrow and tab switching is allowed again.
                // Participations are not touched here: accepting or discarding is left to the
                // callers.
                ViewModel.CurrentCursor = Cursors.Arrow;
                ViewModel.SetTabSwitchingAllowed(true); // Tab-Wechsel wieder erlaubt
            }
        }

        /// <summary>
        /// Setzt alle Student.ShowUndoX* Properties auf false und Alte Participation-Liste auf `null`
        /// </summary>
        private void ResetAllUndoStates()
        {
            // Clearing the undo flags and snapshots is delegated to the view model, and the rebind
            // that follows redraws the cells without their undo markers.
            ViewModel?.ResetAllUndoStates();

            // GridView aktualisieren
            StudentGridView.Rebind();
        }

        /// <summary>
        /// Builds the short preview text of copied offerings. Example: acronyms "AG1" and "LZ" give
        /// "AG1/LZ", and an empty array gives an empty string.
        /// </summary>
        private string CreatePreviewCopy(CopyItem[] cellOfferings)
        {
            // Mit Trennzeichen '/' getrennt
            return string.Join("/", cellOfferings.Select(p => p.Acronym));
        }

        /// <summary>
        /// Enables or disables the actions that must not run during copy mode: a fixed set of named
        /// buttons, plus selected items in the first ribbon tab.
        /// </summary>
        private void EnableTabs(bool enabled)
        {
            // Aktiviere UI-Aktionen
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
                // Only the first RadRibbonTab is searched. With no ribbon tab the group list is
                // empty and the loop does nothing.
                RadRibbonTab? tab = MainRibbon.Items.OfType<RadRibbonTab>().FirstOrDefault();
                IEnumerable<RadRibbonGroup> ribbonGroups = tab?.Items.OfType<RadRibbonGroup>() ?? Enumerable.Empty<RadRibbonGroup>();

                foreach (RadRibbonGroup group in ribbonGroups)
                {
                    foreach (var item in group.Items)
                    {
                        if (item is RadRibbonDropDownButton dropDownButton)
                        {
                            // Drop-down buttons are matched by their visible text. Only those
                            // containing "Angebote ersetzen" or "Importieren" are toggled, so
                            // renaming their captions removes them from this logic.
                            string? text = dropDownButton.Text?.ToString();

                            if (text != null && (text.Contains("Angebote ersetzen") || text.Contains("Importieren")))
                            {
                                dropDownButton.IsEnabled = enabled;
                            }
                        }
                        else if (item is RadRibbonButton ribbonButton && string.IsNullOrEmpty(ribbonButton.Name))
                        {
                            ribbonButton.IsEnabled = enabled;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The X button's Tag holds the German day header, which HeaderToDay turns into the
        /// weekday. The undo runs in the view model, the matching UndoManager entry is dropped, and
        /// the cell is flashed. Any exception ends the handler with a message.
        /// </summary>
        private async void UndoX_Click(object sender, RoutedEventArgs e)
        {
            // The try covers the awaited undo too, because an exception escaping an async void
            // handler would not be caught by the caller.
            try
            {
                var button = sender as Button;
                
                // The cell is found from the button's visual ancestors. It is null when the button
                // is not inside a grid cell, and the cell-specific steps below are then skipped.
                GridViewCell cell = this.FindParent<GridViewCell>(button);
                object dataContext = button?.DataContext;

                if (dataContext is Student student)
                {
                    // The Tag must hold one of the five German weekday headers. Any other value
                    // makes HeaderToDay return null, and nothing is undone.
                    string columnHeader = button.Tag as string;
                    Day? selectedDay = HeaderToDay(columnHeader);
                    
                    if (selectedDay.HasValue)
                    {
                        // Führe die Undo-Operation durch (das ViewModel kümmert sich darum)
                        await ViewModel.HandleUndoAsync(student, selectedDay.Value);

                        // Entferne die Aktion aus dem ViewModel.UndoManager (da es bereits im Property gemacht wurde)
                        RemoveUndoActionFromStack(student, selectedDay.Value);

                        // WICHTIG: KEINE vollständige GridView-Neuladung - nur das Undo highlighten
                        await Task.Delay(50);
                        // The 50 ms pause before the flash gives the grid time to process the
                        // changes made by the undo.
                        HighlightUndoCell(student, selectedDay.Value);

                        // Markiere die betroffene Zelle zusätzlich visuell (falls im Kopiermodus)
                        if (cell != null && _copyCell != null && 
                            cell.DataContext == _copyCellData && 
                            cell.Column == _copyCell.Column)
                        {
                            // Keeps the copy source cell's text white after the undo changed its
                            // content, so it still matches the copy-mode background.
                            cell.Foreground = new SolidColorBrush(Colors.White);
                            SetTextBlockForeground(cell, new SolidColorBrush(Colors.White));
                        }

                        // Highlight-Markierung der Zelle aufheben
                        if (_highlightedCell == cell) 
                        {
                            // The "Selected" mark is only cleared when the highlighted cell is the
                            // very container holding this undo button.
                            _highlightedCell.Tag = null;
                            _highlightedCell = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the undo chain ends here with a message to the user.
                DialogService.ShowError($"Fehler beim Rückgängigmachen: {ex.Message}");
            }
        }

        /// <summary>
        /// Entfernt eine spezifische Undo-Aktion aus dem ViewModel.UndoManager
        /// </summary>
        private void RemoveUndoActionFromStack(Student student, Day day)
        {
            // Removes one entry from the view model's UndoManager by rebuilding it, because the
            // manager is only used through GetCurrentActions, Clear and PushAction here.
            try
            {
                // Da der Stack keine direkte Remove-Methode hat, müssen wir die Aktion finden und andere Aktionen behalten
                if (ViewModel?.UndoManager != null)
                {
                    // Only the first action for the same student Id and day is removed, even if
                    // several entries match.
                    var currentActions = ViewModel.UndoManager.GetCurrentActions().ToList();
                    var actionToRemove = currentActions.FirstOrDefault(action => 
                        action.Student.Id == student.Id && action.Day == day);
                    
                    // With no match the manager is left untouched and the command state is not
                    // refreshed.
                    if (actionToRemove != null)
                    {
                        // Workaround: Leere den ViewModel.UndoManager und füge alle Aktionen außer der zu entfernenden wieder hinzu (in umgekehrter Reihenfolge)
                        ViewModel.UndoManager.Clear();
                        
                        // Actions are pushed back in the reverse of the order GetCurrentActions
                        // returned them. For a newest-first list C, B, A with B removed, A is
                        // pushed and then C, so C is on top again.
                        foreach (var action in currentActions.Where(a => a != actionToRemove).Reverse())
                        {
                            // Each entry is recreated from its Student, Day and Description alone,
                            // so PushAction rebuilds the actions from these three values.
                            ViewModel.UndoManager.PushAction(action.Student, action.Day, action.Description);
                        }

                        // Command-Status aktualisieren
                        ViewModel.UndoCommand.NotifyCanExecuteChanged();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Walks up the visual tree from the child's parent until it finds an element of type T.
        /// The child itself is never returned, and the result is null when no ancestor matches.
        /// </summary>
        private T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            while (parentObject != null && !(parentObject is T))
            {
                parentObject = VisualTreeHelper.GetParent(parentObject);
            }
            return parentObject as T;
        }

        /// <summary>
        /// Converts a column header to a weekday with an exact, case-sensitive match. Example:
        /// "Freitag" gives Day.Friday; "freitag", null or "Name" give null.
        /// </summary>
        private Day? HeaderToDay(string column)
        {
            switch (column)
            {
                case "Montag":
                    return Day.Monday;
                case "Dienstag":
                    return Day.Tuesday;
                case "Mittwoch":
                    return Day.Wednesday;
                case "Donnerstag":
                    return Day.Thursday;
                case "Freitag":
                    return Day.Friday;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Überprüft, ob eine Spalte eine Wochentag-Spalte ist
        /// </summary>
        private bool IsWeekdayColumn(string columnHeader)
        {
            // Same five headers as HeaderToDay. Renaming a weekday header in the XAML means
            // changing these strings, HeaderToDay, HighlightUndoCell, ResetShowUndoXForColumn and
            // the Presence view-mode string together.
            return columnHeader == "Montag" ||
                   columnHeader == "Dienstag" ||
                   columnHeader == "Mittwoch" ||
                   columnHeader == "Donnerstag" ||
                   columnHeader == "Freitag";
        }

        /// <summary>
        /// Setzt die Vordergrundfarbe aller TextBlocks in der Zelle
        /// </summary>
        private void SetTextBlockForeground(DependencyObject parent, Brush foreground)
        {
            // Recurses through the visual children and sets each TextBlock's Foreground. It does
            // not descend into a TextBlock, and a cell whose template is not built yet has no
            // children, so nothing changes.
            if (parent == null) return;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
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

        /// <summary>
        /// Prüft, ob eine Zelle bereits geänderte Daten für den Wochentag enthält
        /// </summary>
        private bool IsCellModified(GridViewCellBase cell)
        {
            // Reports whether the cell's day for this student has a pending undo, taken from the
            // matching ShowUndoX flag.
            var student = cell?.DataContext as Student;

            // Non-student rows and non-weekday columns are never counted as modified.
            if ( student != null && IsWeekdayColumn(cell.Column?.Header?.ToString()) )
            {
                // Reading the header again is safe here, because IsWeekdayColumn only accepts
                // non-null headers.
                string columnHeader = cell.Column.Header.ToString();
                Day? day = HeaderToDay(columnHeader);
                
                if (day != null)
                {
                    switch (day)
                    {
                        case Day.Monday:
                            return student.ShowUndoXMonday;
                        case Day.Tuesday:
                            return student.ShowUndoXTuesday;
                        case Day.Wednesday:
                            return student.ShowUndoXWednesday;
                        case Day.Thursday:
                            return student.ShowUndoXThursday;
                        case Day.Friday:
                            return student.ShowUndoXFriday;
                    }
                }
            }

            // Also reached for a day value outside the switch cases.
            return false;
        }

        /// <summary>
        /// Verarbeitet die ESC-Taste im Kopiermodus (öffentliche Methode)
        /// </summary>
        private void HandleEscapeKey(bool acceptChanges = false)
        {
            // Im Expertenmodus: Keine Dialog-Abfrage, verwende automatisch acceptChanges
            if (ViewModel?.Configuration?.ExpertMode == true)
            {
                // Expert mode skips the dialog, so the caller's flag decides directly: Escape
                // discards and Ctrl+Enter or a double-click keeps. In normal mode the user's
                // yes/no answer decides, whichever key triggered it.
                HandleEscapeKeyInternal(acceptChanges);
            }
            else
            {
                // Im Normal-Modus: Fragen sie den Benutzer
                GTP.Services.DialogService.ShowConfirm(
                    message: "Möchten Sie alle durchgeführten Änderungen übernehmen?",
                    onConfirm: (userAcceptChanges) => HandleEscapeKeyInternal(userAcceptChanges),
                    yesButtonText: "Ja",
                    noButtonText: "Nein"
                );
            }
        }

        /// <summary>
        /// Interne Methode zur Verarbeitung der ESC-Taste mit Bestätigung
        /// </summary>
        private async void HandleEscapeKeyInternal(bool acceptChanges)
        {
            // Beende Kopiermodus IMMER (unabhängig von Akzeptanz)
            ExitCopyMode();

            // Copy mode has already been left at this point, so even without a view model the UI
            // leaves copy mode. Only the data handling below is skipped.
            if (ViewModel == null)
            {
                return;
            }

            // Students with at least one day snapshot are those changed during copy mode; only
            // they need restoring on discard.
            var studentsWithChanges = ViewModel.Students
                .Where(st => st.OldParticipationsFriday != null
                            || st.OldParticipationsThursday != null
                            || st.OldParticipationsWednesday != null
                            || st.OldParticipationsTuesday != null
                            || st.OldParticipationsMonday != null)
                .ToList();

            try
            {
                // Accepting just drops the undo data, because the pasted participations are
                // already in place.
                if (acceptChanges)
                {
                    // Änderungen wurden bereits beim Einfügen gespeichert
                    ViewModel.ResetAllUndoStates();
                }
                else
                {
                    // Verwerfe Änderungen - stelle alte Teilnehmer wieder her
                    foreach (var student in studentsWithChanges)
                    {
                        // Stelle alte Teilnehmer wieder her
                        if (student.OldParticipationsMonday != null)
                        {
                            // Discard for one day: every participation of that day is removed and
                            // the snapshot is appended. Example: Monday snapshot [A] with current
                            // Monday [B, C] and Tuesday [D] ends as [D, A]. Other days are
                            // untouched.
                            student.Participations.RemoveAll(p => p.Offering.Day == Day.Monday);
                            student.Participations.AddRange(student.OldParticipationsMonday);
                        }
                        // Each day is handled independently, so a student changed only on Tuesday
                        // keeps all other days exactly as they are.
                        if (student.OldParticipationsTuesday != null)
                        {
                            student.Participations.RemoveAll(p => p.Offering.Day == Day.Tuesday);
                            student.Participations.AddRange(student.OldParticipationsTuesday);
                        }
                        if (student.OldParticipationsWednesday != null)
                        {
                            student.Participations.RemoveAll(p => p.Offering.Day == Day.Wednesday);
                            student.Participations.AddRange(student.OldParticipationsWednesday);
                        }
                        if (student.OldParticipationsThursday != null)
                        {
                            student.Participations.RemoveAll(p => p.Offering.Day == Day.Thursday);
                            student.Participations.AddRange(student.OldParticipationsThursday);
                        }
                        if (student.OldParticipationsFriday != null)
                        {
                            student.Participations.RemoveAll(p => p.Offering.Day == Day.Friday);
                            student.Participations.AddRange(student.OldParticipationsFriday);
                        }

                        // Student speichern, um die alten Teilnehmer zu sichern
                        if (!await ViewModel.SafeSaveStudentAsync(student))
                        {
                            // A failed save stops the whole discard. Later students keep their
                            // pasted data, and the flag reset, rebind and undo clearing below are
                            // skipped.
                            return;
                        }
                    }

                    // Setze alle Undo-Zustände zurück
                    ViewModel.ResetAllUndoStates();
                }
                    // Zurücksetzen der UI-States für alle Schüler
                    foreach (var student in ViewModel.Students)
                    {
                        // Undo markers are cleared for every student, not only the changed ones,
                        // so no X button survives the end of copy mode.
                        student.ShowUndoXMonday = false;
                        student.ShowUndoXTuesday = false;
                        student.ShowUndoXWednesday = false;
                        student.ShowUndoXThursday = false;
                        student.ShowUndoXFriday = false;
                    }

                // Grid neu binden
                StudentGridView.Rebind();

                // Zeige Expertenmodus-Benachrichtigung
                ViewModel.ShowExpertModeNotification(acceptChanges);

                // Undo-Manager leeren
                ViewModel.UndoManager?.Clear();
                // After the manager is emptied, the command is told to re-query CanExecute so the
                // undo button reflects the empty stack.
                ViewModel.UndoCommand?.NotifyCanExecuteChanged();
            }
            catch (Exception ex)
            {
                // An exception is shown to the user. Copy mode stays ended, but the steps after
                // the failing call did not run.
                GTP.Services.DialogService.ShowError(
                    $"Fehler beim Verarbeiten der Änderungen: {ex.Message}"
                );
            }

            // Returns from the void async method; no result is passed back to callers.
            return;
        }

        /// <summary>
        /// Opens a landscape print preview of the student grid. It is reached from the view model's
        /// PrintRequested event and from the plain print menu item.
        /// </summary>
        private void OnPrintRequested(object sender, EventArgs e)
        {
            try
            {
                // Example: with no licence owner the subtitle becomes "Nicht lizenziert" and the
                // title "Kinder - Nicht lizenziert".
                string subTitle = ViewModel.LicenceOwner ?? "Nicht lizenziert";
                string title = "Kinder - " + subTitle;

                // The printer receives the grid control itself, together with the configuration
                // and the two texts.
                var printer = new GTP.Printer.GridViewPrinter(ViewModel.Configuration, this.StudentGridView,
                                                              subTitle, title, null, showNotice: true);

                //Nutze Print-Preview
                var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                // The preview is shown non-modally with this view's window as owner, so it stays
                // in front of the main window without blocking it.
                PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, serviceProvider);
                printPreview.Owner = Window.GetWindow(this);
                printPreview.Show();
            }
            catch (NullReferenceException ex)
            {
                // Null references get their own caption. Both branches show the message and stack
                // trace to the user.
                DialogService.ShowError(
                    $"NullReferenceException beim Öffnen der Druckvorschau:\n{ex.Message}\n\nStackTrace:\n{ex.StackTrace}",
                    "Druckfehler - Null Reference"
                );
            }
            catch (Exception ex)
            {
                DialogService.ShowError(
                    $"Fehler beim Öffnen der Druckvorschau:\n{ex.Message}\n\nStackTrace:\n{ex.StackTrace}",
                    "Druckfehler"
                );
            }
        }

        /// <summary>
        /// Entry point for copy/paste requests as events: Toggle behaves like F4, and Cancel ends
        /// copy mode without asking.
        /// </summary>
        private void OnCopyPasteRequested(object sender, CopyPasteEventArgs e)
        {
            switch (e.Action)
            {
                case CopyPasteAction.Toggle:
                    HandleCopyPasteOperation();
                    break;
                case CopyPasteAction.Cancel:
                    // Cancel only acts while a source cell exists. It leaves copy mode and clears
                    // the undo flags and snapshots, but does not restore any participations.
                    if (_copyCell != null)
                    {
                        ExitCopyMode();
                        ResetAllUndoStates();
                    }
                    break;
            }
        }

        /// <summary>
        /// The parameter means "disabled": true turns off the eight main-window tabs, and false
        /// turns them back on.
        /// </summary>
        private void OnTabsEnabledChanged(object? sender, bool disabled)
        {
            // Use MainWindow directly instead of searching for tabs
            var mainWindow = Window.GetWindow(this) as GTP.Gui.MainWindow;
            // Only acts when the hosting window is the application's MainWindow; in any other
            // window the tabs are left alone.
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

        /// <summary>
        /// Rebinding makes the grid re-read its items, for example after the view model has
        /// replaced or reloaded data.
        /// </summary>
        private void OnRefreshGridRequested(object? sender, EventArgs e)
        {
            StudentGridView.Rebind();
        }

        private void OnViewModeChangeRequested(object? sender, ViewModeEventArgs e)
        {
            switch (e.ViewMode)
            {
                case StudentViewMode.Week:
                    // Week view: a column is shown if its header has visible text or its width is
                    // exactly 50. Example: header "" with width 50 is visible, and header "" with
                    // width 80 is hidden.
                    foreach (var column in StudentGridView.Columns)
                    {
                        column.IsVisible = !string.IsNullOrWhiteSpace((string)column.Header) || column.Width == 50.0;
                    }
                    break;
                case StudentViewMode.Presence:
                    // Presence view uses a substring test against this concatenated string.
                    // "Mittwoch" is contained, so that column is hidden unless it is 50 wide.
                    // "Name" is not, so it stays visible. The asterisk after "GT" is a literal
                    // character.
                    string visibleHeadings = "MontagDienstagMittwochDonnerstagFreitagGT*";

                    foreach (var column in StudentGridView.Columns)
                    {
                        bool chkCOL = (column.Header != null && visibleHeadings.Contains(column.Header.ToString()));
                        bool chkCOLup = column.Width == 50.0;
                        // A blank header is also a substring of any string, so chkCOL is true for
                        // it. chkEMP then keeps such columns visible.
                        bool chkEMP = (column.Header != null && column.Header.ToString().Trim() == "");

                        // A column is visible when its header is not listed, its width is exactly
                        // 50, or its header is blank.
                        column.IsVisible = (!chkCOL || chkCOLup || chkEMP);
                    }
                    break;
            }
        }

        private void OnFilterRequested(object? sender, FilterEventArgs e)
        {
            // Only a request to clear is handled: all grid filters are removed and the description
            // is recomputed.
            if (e.ClearFilters)
            {
                StudentGridView.FilterDescriptors.Clear();
                UpdateFilterDescription();
            }
        }

        /// <summary>
        /// Forwards an undo announced by the view model. An event without an action is ignored.
        /// </summary>
        private void OnUndoRequested(object? sender, UndoActionEventArgs e)
        {
            // WICHTIG: Diese Methode wird aufgerufen, wenn ViewModel die Undo-Operation bereits durchgeführt hat
            // Wir behandeln jetzt nur noch UI-Updates (Rebind, Highlights, etc.)
            
            if (e.Action != null)
            {
                // Only the student and day are taken from the action; the actual work happens in
                // TriggerUndoForStudentAndDay.
                var student = e.Action.Student;
                var day = e.Action.Day;

                // Nur UI-Updates - KEINE doppelte Datenbankoperationen!
                TriggerUndoForStudentAndDay(student, day);
            }
        }

        /// <summary>
        /// Runs the undo in the view model, rebinds, waits 50 ms so the rows are regenerated, and
        /// then flashes the cell. Exceptions are shown with a message.
        /// </summary>
        private async void TriggerUndoForStudentAndDay(Student student, Day day)
        {
            // Without a view model the undo call is skipped, but the grid is still rebound and the
            // cell flashed.
            try
            {
                if (ViewModel != null)
                {
                    await ViewModel.HandleUndoAsync(student, day);
                }

                // Minimaler UI-Refresh ohne Datenbankoperationen
                StudentGridView.Rebind();

                // Stelle sicher, dass die Zelle korrekt aktualisiert wird
                await Task.Delay(50);

                // Highlight die betroffene Zelle, wenn sie angezeigt wird
                HighlightUndoCell(student, day);
            }
            catch (Exception ex)
            {
                DialogService.ShowError($"Fehler beim Rückgängigmachen: {ex.Message}");
            }
        }

        /// <summary>
        /// Flashes the student's weekday cell in a light colour for 500 ms. Any error is ignored so
        /// the flash can never interrupt the undo flow.
        /// </summary>
        private async void HighlightUndoCell(Student student, Day day)
        {
            try
            {
                // Finde die Zelle für den passenden Wochentag und Student
                var gridRow = StudentGridView.ItemContainerGenerator.ContainerFromItem(student) as GridViewRow;
                // ContainerFromItem only returns rows that are realised. A row scrolled out of
                // view is virtualised, and no flash happens.
                if (gridRow == null) return;
                
                var columnHeader = null as string;
                // Reverse of HeaderToDay: Day.Monday becomes "Montag" and so on. Any other day
                // leaves the header null and ends the method.
                if (day == Day.Monday) columnHeader = "Montag";
                else if (day == Day.Tuesday) columnHeader = "Dienstag";
                else if (day == Day.Wednesday) columnHeader = "Mittwoch";
                else if (day == Day.Thursday) columnHeader = "Donnerstag";
                else if (day == Day.Friday) columnHeader = "Freitag";
                
                if (columnHeader == null) return;
                
                // Finde die entsprechende Wochentag-Spalte
                var column = StudentGridView.Columns.OfType<GridViewColumn>()
                    .FirstOrDefault(c => c.Header?.ToString() == columnHeader);
                // The column is found by header text, so this depends on the same German header
                // strings.
                if (column == null) return;
                
                // Finde die entsprechende Zelle für diesen Wochentag
                var cell = gridRow.Cells.FirstOrDefault(c => c.Column == column) as GridViewCell;
                // The row's realised cells are searched for that column; a missing cell ends the
                // method quietly.
                if (cell == null) return;
                
                // Highlighte die Zelle temporär
                var originalBackground = cell.Background;
                // The previous background is kept first. The "PrimaryLightBackgroundBrush"
                // resource is used, with LightBlue as the fallback.
                cell.Background = Application.Current.Resources["PrimaryLightBackgroundBrush"] as Brush ?? new SolidColorBrush(Colors.LightBlue);
                
                // Entferne das Highlight nach kurzer Zeit
                await Task.Delay(500);
                // After the delay the saved background is put back on the same container instance.
                cell.Background = originalBackground;
            }
            catch (Exception)
            {
            }
        }

        private void StudentGridView_Filtered(object sender, GridViewFilteredEventArgs e)
        {
            // Any filter change, including one made through the column filter popups, recomputes
            // the description text.
            UpdateFilterDescription();
        }

        /// <summary>
        /// Speichert den Schüler nach dem Bearbeiten einer Zeile
        /// </summary>
        private async void StudentGridView_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
            // Only committed edits are saved; a cancelled row edit changes nothing.
            if (e.EditAction == GridViewEditAction.Commit)
            {
                object dataContext = e.Row.Item;

                Student student = dataContext as Student;
                if (student != null)
                {
                    // The column is read before the awaited save, from the grid's current cell. It
                    // decides which day's undo state is cleared afterwards.
                    var columnHeader = this.StudentGridView.CurrentCell?.Column?.Header?.ToString();

                    // Undo flags stay set when saving fails, so the user can still revert that
                    // day.
                    if (await ViewModel.SafeSaveStudentAsync(student))
                    {
                        // After a successful save, that day's undo marker and snapshot are
                        // dropped; other days keep theirs.
                        ResetShowUndoXForColumn(student, columnHeader);
                    }
                }
            }
        }

        private void ResetShowUndoXForColumn(Student student, string columnHeader)
        {
            // Header-based twin of ResetShowUndoXForDay. A null, empty or non-weekday header
            // changes nothing.
            if (student == null || string.IsNullOrEmpty(columnHeader)) return;

            switch (columnHeader)
            {
                case "Montag":
                    // Clearing the snapshot as well means a later discard in
                    // HandleEscapeKeyInternal no longer restores this day.
                    student.ShowUndoXMonday = false;
                    student.OldParticipationsMonday = null;
                    break;
                case "Dienstag":
                    student.ShowUndoXTuesday = false;
                    student.OldParticipationsTuesday = null;
                    break;
                case "Mittwoch":
                    student.ShowUndoXWednesday = false;
                    student.OldParticipationsWednesday = null;
                    break;
                case "Donnerstag":
                    student.ShowUndoXThursday = false;
                    student.OldParticipationsThursday = null;
                    break;
                case "Freitag":
                    student.ShowUndoXFriday = false;
                    student.OldParticipationsFriday = null;
                    break;
                default:
                    break;
            }
        }

        // Setzt ShowUndoX für einen Schüler und Tag auf false
        private void ResetShowUndoXForDay(Student student, Day day)
        {
            // Same reset keyed by Day. Values outside Monday through Friday fall through the
            // switch unchanged.
            if (student == null) return;

            switch (day)
            {
                case Day.Monday:
                    student.ShowUndoXMonday = false;
                    student.OldParticipationsMonday = null;
                    break;
                case Day.Tuesday:
                    student.ShowUndoXTuesday = false;
                    student.OldParticipationsTuesday = null;
                    break;
                case Day.Wednesday:
                    student.ShowUndoXWednesday = false;
                    student.OldParticipationsWednesday = null;
                    break;
                case Day.Thursday:
                    student.ShowUndoXThursday = false;
                    student.OldParticipationsThursday = null;
                    break;
                case Day.Friday:
                    student.ShowUndoXFriday = false;
                    student.OldParticipationsFriday = null;
                    break;
            }
        }

        private void UpdateFilterDescription()
        {
            // Builds the text passed to the view model: empty with no filters, otherwise "Aktive
            // Filter" once per top-level descriptor, joined with ", ".
            string filterDescription = "";
            
            // Check if there are active filters
            if (StudentGridView.FilterDescriptors.Count > 0)
            {
                // Example: two descriptors give "Aktive Filter, Aktive Filter". A composite filter
                // counts as one descriptor.
                var descriptions = new List<string>();
                
                foreach (var filter in StudentGridView.FilterDescriptors)
                {
                    descriptions.Add("Aktive Filter");
                }

                filterDescription = string.Join(", ", descriptions);
            }
            
            // Update the ViewModel's filter description and count
            ViewModel?.UpdateFilterDescription(filterDescription);
        }

        /// <summary>
        /// Aktualisiert die FilteredCount-Eigenschaft mit der Anzahl der gefilterten Zeilen
        /// </summary>
        private void UpdateFilteredCount(string description)
        {
            // Dispatch to UI thread to ensure we get the updated count
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Hole die aktuelle Anzahl der gefilterten Zeilen
                int currentCount = StudentGridView.Items.Count;

                // Queued at DataBind priority so the grid has applied the new filter before
                // Items.Count is read. Example: 120 students with 18 matching report 18.
                ViewModel.UpdateFilterDescription(description, currentCount);
            }), DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Applies a filter based on fulltime days
        /// </summary>
        /// <param name="minDays">Minimum number of days</param>
        /// <param name="description">Description for the filter</param>
        private void ApplyFulltimeDayFilter(int minDays, string description)
        {
            // Schließe das Dropdown
            QuickFilterDropDownButton.IsOpen = false;
            
            // Lösche vorhandene Filter
            StudentGridView.FilterDescriptors.Clear();
   
            // Add new filter
            var filter = new FilterDescriptor("SumFullTimeWeek", //   ==> numerisch
                                              minDays == 5 ? FilterOperator.IsEqualTo : FilterOperator.IsGreaterThanOrEqualTo, 
                                              minDays);
            // Replaces all existing filters with one on SumFullTimeWeek. minDays 5 uses equality
            // and every other value uses greater-or-equal, so minDays 3 keeps students with 3, 4
            // or 5 full-time days.
            StudentGridView.FilterDescriptors.Add(filter);

            // Aktualisiere UI und Zähler
            UpdateFilteredCount(description);
        }

        /// <summary>
        /// Filter: Teilnehmende GT an allen Tagen
        /// </summary>
        private void QuickFilterAllDaysWithFullday_Click(object sender, RoutedEventArgs e)
        {
            // Exactly five full-time days.
            ApplyFulltimeDayFilter(5, "Kinder an allen Tagen im GT");
        }

        /// <summary>
        /// Filter: Teilnehmende GT mindestens 1 Tag
        /// </summary>
        private void QuickFilterOneDayWithFullday_Click(object sender, RoutedEventArgs e)
        {
            // At least one full-time day.
            ApplyFulltimeDayFilter(1, "Kinder an mindestens einem Tag im GT");
        }

        /// <summary>
        /// Filter: Teilnehmende GT mindestens 2 Tag
        /// </summary>
        private void QuickFilterTwoDaysWithFullday_Click(object sender, RoutedEventArgs e)
        {
            // At least two full-time days.
            ApplyFulltimeDayFilter(2, "Kinder an mindestens 2 Tagen im GT");
        }

        /// <summary>
        /// Filter: Teilnehmende GT mindestens 3 Tag
        /// </summary>
        private void QuickFilterThreeDaysWithFullday_Click(object sender, RoutedEventArgs e)
        {
            // At least three full-time days.
            ApplyFulltimeDayFilter(3, "Kinder an mindestens 3 Tagen im GT");
        }

        /// <summary>
        /// Filter: Teilnehmende GT mindestens 4 Tag
        /// </summary>
        private void QuickFilterFourDaysWithFullday_Click(object sender, RoutedEventArgs e)
        {
            // At least four full-time days.
            ApplyFulltimeDayFilter(4, "Kinder an mindestens 4 Tagen im GT");
        }

        /// <summary>
        /// Wendet einen Filter an, der nur Buskinder anzeigt
        /// </summary>
        private void QuickFilterBusChildren_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            QuickFilterDropDownButton.IsOpen = false;
            
            // Lösche vorhandene Filter
            StudentGridView.FilterDescriptors.Clear();
            
            // Add new filter based on the actual Student.IsBusChild property
            var filter = new FilterDescriptor("IsBusChild", FilterOperator.IsEqualTo, true);
            // Replaces the filters with a single IsBusChild == true condition; the description
            // shown is "Buskinder".
            StudentGridView.FilterDescriptors.Add(filter);

            // Aktualisiere UI und Zähler
            UpdateFilteredCount("Buskinder");
        }

        /// <summary>
        /// Wendet Filter an, um nur Kinder ohne Angebote an allen Tagen anzuzeigen
        /// </summary>
        private void QuickFilterNoOfferings_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            QuickFilterDropDownButton.IsOpen = false;
            
            // Lösche vorhandene Filter
            StudentGridView.FilterDescriptors.Clear();

            // Create a composite filter with AND logic - ALL days must be empty
            var compositeFilter = new CompositeFilterDescriptor
            {
                LogicalOperator = FilterCompositionLogicalOperator.And
            };

            // Add filter for each day that's empty
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsMondayString", FilterOperator.IsEqualTo, ""));
            // All five conditions must hold, so a student appears only when every weekday's
            // offering string equals the empty string.
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsTuesdayString", FilterOperator.IsEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsWednesdayString", FilterOperator.IsEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsThursdayString", FilterOperator.IsEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsFridayString", FilterOperator.IsEqualTo, ""));

            // Add the composite filter to the grid's filter descriptors
            StudentGridView.FilterDescriptors.Add(compositeFilter);

            // Aktualisiere UI und Zähler
            UpdateFilteredCount("Kinder ohne Angebote");
        }

        /// <summary>
        /// Wendet einen Filter an, der nur Kinder mit einem bestimmten Angebot anzeigt
        /// </summary>
        private void QuickFilterOneOffering_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            QuickFilterDropDownButton.IsOpen = false;

            // Zeige Angebots-Auswahl an
            var dialog = new SelectOfferingDialog(ViewModel.Offerings.OrderBy(o => o.OfferingType).ThenBy(o => o.Day).ToList());

            // Offerings are passed sorted by offering type and then day, so the picker groups them
            // by type.
            dialog.Owner = Window.GetWindow(this);

            // Cancelling the dialog, or confirming without a selection, leaves the current filters
            // in place.
            if (dialog.ShowDialog() == true)
            {
                var offering = dialog.SelectedOffering;

                if (offering != null)
                {
                    // Lösche vorhandene Filter
                    StudentGridView.FilterDescriptors.Clear();

                    // Erstelle Filter basierend auf dem ausgewählten Angebot
                    var filter = new FilterDescriptor();
                    // Matching ignores case and uses Contains on the day's offering string, so
                    // acronym "AG" also matches a cell text such as "AG2/LZ".
                    filter.IsCaseSensitive = false;
                    
                    // Setze den richtigen Tag-Filter basierend auf dem Angebot
                    switch (offering.Day)
                    {
                        case Day.Monday:
                            filter.Member = "OfferingsMondayString";
                            break;
                        case Day.Tuesday:
                            filter.Member = "OfferingsTuesdayString";
                            break;
                        case Day.Wednesday:
                            filter.Member = "OfferingsWednesdayString";
                            break;
                        case Day.Thursday:
                            filter.Member = "OfferingsThursdayString";
                            break;
                        case Day.Friday:
                            filter.Member = "OfferingsFridayString";
                            break;
                    }
                    // Only the day of the chosen offering is searched, so the same acronym on
                    // another day does not count.
                    filter.Operator = FilterOperator.Contains;
                    filter.Value = offering.Acronym;

                    // Füge Filter hinzu
                    StudentGridView.FilterDescriptors.Add(filter);

                    // Aktualisiere UI und Zähler
                    UpdateFilteredCount("Kinder mit Angebot: " + offering.Acronym);
                }
            }
        }

        /// <summary>
        /// Wendet Filter an, die nur Kinder anzeigen, die in mehr als einem der ausgewählten Angebote teilnehmen
        /// </summary>
        private void QuickFilterMultipleOfferings_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            QuickFilterDropDownButton.IsOpen = false;

            // Zeige Mehrfachauswahl-Dialog an
            var dialog = new SelectMultipleOfferingsDialog(ViewModel.Offerings.OrderBy(o => o.Day).ThenBy(o => o.OfferingType).ThenBy(o => o.Acronym)
                .Select(o => new Offering2ViewModel
                {
                    DisplayName = o.Acronym + " (" + o.Day.GetDescription() + ")",
                    Tag = o,
                    IsSelected = false
                }).ToList()
            );
            dialog.Owner = Window.GetWindow(this);

            if (dialog.ShowDialog() == true)
            {
                // Selected entries are mapped back to their Offering through Tag; entries without
                // an Offering tag are dropped.
                var selectedOfferings = dialog.Offerings.Where(o => o.IsSelected).Select(o => o.Tag as Offering).Where(o => o != null).ToList();
                // An empty selection leaves the existing filters in place.
                if (selectedOfferings != null && selectedOfferings.Any())
                {
                    // Lösche vorhandene Filter
                    StudentGridView.FilterDescriptors.Clear();

                    // Group offerings by day
                    var offeringsByDay = selectedOfferings.GroupBy(o => o.Day);

                    // Erstelle einen kombinierten Filter für mehrere Angebote
                    var compositeFilter = new CompositeFilterDescriptor
                    {
                        LogicalOperator = FilterCompositionLogicalOperator.And
                    };

                    // One OR group per day, combined with AND. Example: Monday A, Monday B and
                    // Wednesday C give (Monday contains A or B) and (Wednesday contains C).
                    foreach (var dayGroup in offeringsByDay)
                    {
                        var dayFilter = new CompositeFilterDescriptor
                        {
                            LogicalOperator = FilterCompositionLogicalOperator.Or
                        };

                        // Setze den richtigen Tag-Filter basierend auf dem Angebot
                        string memberName = "";
                        switch (dayGroup.Key)
                        {
                            case Day.Monday:
                                memberName = "OfferingsMondayString";
                                break;
                            case Day.Tuesday:
                                memberName = "OfferingsTuesdayString";
                                break;
                            case Day.Wednesday:
                                memberName = "OfferingsWednesdayString";
                                break;
                            case Day.Thursday:
                                memberName = "OfferingsThursdayString";
                                break;
                            case Day.Friday:
                                memberName = "OfferingsFridayString";
                                break;
                        }

                        foreach (var offering in dayGroup)
                        {
                            // Füge Filter hinzu
                            dayFilter.FilterDescriptors.Add(new FilterDescriptor(memberName, FilterOperator.Contains, offering.Acronym));
                        }
                        // Each day group becomes one child of the outer AND filter.
                        compositeFilter.FilterDescriptors.Add(dayFilter);
                    }

                    // Füge den kombinierten Filter hinzu
                    StudentGridView.FilterDescriptors.Add(compositeFilter);

                    // Aktualisiere UI und Zähler
                    string offeringNames = string.Join(", ", selectedOfferings.Select(o => o.Acronym));
                    // The description lists every selected acronym, for example "Kinder mit
                    // Angeboten: AG1, LZ".
                    UpdateFilteredCount("Kinder mit Angeboten: " + offeringNames);
                }
            }
        }

        /// <summary>
        /// Filter: Kinder die an allen Tagen ein Angebot haben
        /// </summary>
        private void QuickFilterOfferingsOnAllDays_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            QuickFilterDropDownButton.IsOpen = false;
            
            // Lösche vorhandene Filter
            StudentGridView.FilterDescriptors.Clear();

            // Create a composite filter with AND logic - ALL days must be NOT empty
            var compositeFilter = new CompositeFilterDescriptor
            {
                LogicalOperator = FilterCompositionLogicalOperator.And
            };

            // Add filter for each day that's NOT empty
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsMondayString", FilterOperator.IsNotEqualTo, ""));
            // All five conditions are combined with AND, so every weekday's offering string must
            // be non-empty.
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsTuesdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsWednesdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsThursdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsFridayString", FilterOperator.IsNotEqualTo, ""));

            // Add the composite filter to the grid's filter descriptors
            StudentGridView.FilterDescriptors.Add(compositeFilter);

            // Aktualisiere UI und Zähler
            UpdateFilteredCount("Kinder mit Angeboten an allen Tagen");
        }

        /// <summary>
        /// Filter: Kinder die an mindestens einem Tag ein Angebot haben
        /// </summary>
        private void QuickFilterOfferingsAtLeastOnOneDay_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            QuickFilterDropDownButton.IsOpen = false;
            
            // Lösche vorhandene Filter
            StudentGridView.FilterDescriptors.Clear();

            // Create a composite filter with OR logic - at least one day must NOT be empty
            var compositeFilter = new CompositeFilterDescriptor
            {
                LogicalOperator = FilterCompositionLogicalOperator.Or
            };

            // Add filter for each day that's NOT empty
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsMondayString", FilterOperator.IsNotEqualTo, ""));
            // Same five conditions as the all-days filter, but combined with OR, so one non-empty
            // day is enough.
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsTuesdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsWednesdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsThursdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsFridayString", FilterOperator.IsNotEqualTo, ""));

            // Add the composite filter to the grid's filter descriptors
            StudentGridView.FilterDescriptors.Add(compositeFilter);

            // Refreshes the count and description once the grid has applied the filter.
            UpdateFilteredCount("Kinder mit Angeboten an mindestens einem Tag");
        }

        /// <summary>
        /// Handler für Klick auf "Ausdrucken"-Menüpunkt im SplitButton
        /// </summary>
        private void StudentGridPrintButton_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            Application.Current.Dispatcher.Invoke(() => {
                // Invoke at Send priority runs the closing synchronously on the UI thread, so the
                // drop-down is closed before the preview window opens.
                PrintDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);

            // Reuses the event handler, so this item prints exactly like a view-model print
            // request.
            OnPrintRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handler für Klick auf "Ausdrucken mit Überschrift"-Menüpunkt im SplitButton. 
        /// </summary>
        private void StudentGridPrintWithHeadingButton_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            Application.Current.Dispatcher.Invoke(() => {
                // Closes the send drop-down synchronously before the input dialog appears.
                SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);

            try
            {

                // The dialog returns null on cancel; otherwise the first element is used as
                // heading and the last as the text below it. With a single element both come from
                // that one value.
                string[] inputs = new InputDialog(Window.GetWindow(this),
                    "Bitte geben Sie eine Überschrift ein, die auf dem Ausdruck erscheint",
                    "Optional: Hier können Sie Text eingeben, der unter der Überschrift erscheint"
                    ).ShowDialogAndReturnValue();

                if (inputs == null)
                {
                    return;
                }

                string userHeading = inputs.First();
                string userText = inputs.Last();

                // Unlike the plain print, the licence owner is the subtitle and the user's heading
                // becomes the title.
                var printer = new GTP.Printer.GridViewPrinter(
                    ViewModel.Configuration, 
                    this.StudentGridView,
                    ViewModel.LicenceOwner,
                    userHeading,
                    userText,
                    showNotice: true);

                // Nutze Print-Preview
                var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, serviceProvider);
                printPreview.Owner = Window.GetWindow(this);
                printPreview.Show();
            }
            catch (Exception ex)
            {
                DialogService.ShowError($"Fehler: {ex.Message}");
            }
        }

        /// <summary>
        /// Handler für Klick auf "Kursliste"-Menüpunkt im SplitButton- Component
        /// </summary>
        private void ClassListPrintButton_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            Application.Current.Dispatcher.Invoke(() => {
                PrintDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);

            try
            {
                // Class list printed from the grid and the licence owner; errors are shown instead
                // of being thrown further.
                var printer = new GTP.Printer.ClassListPrinter(
                    ViewModel.Configuration,
                    this.StudentGridView,
                    ViewModel.LicenceOwner);

                // Nutze Print-Preview
                var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, serviceProvider);
                printPreview.Owner = Window.GetWindow(this);
                printPreview.Show();
            }
            catch (Exception ex)
            {
                DialogService.ShowError($"Fehler: {ex.Message}");
            }
        }

            /// <summary>
            /// Handler für Klick auf "Laufzettel"-Menüpunkt im SplitButton
            /// </summary>
            private async void RouteCardPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start Klassenauswahl
                if (ViewModel != null)
                {
                    // The loading indicator is switched on before the dialog, and the finally
                    // block always switches it off again, including on the early returns.
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Klassenauswahl...";
                }

                // The 10 ms delay inside gives the UI a chance to render the loading message
                // before the modal dialog opens.
                try
                {
                    // Kurz warten, damit UI-Meldung erscheint
                    await Task.Delay(10);

                    // Erstelle Select-Classes-Dialog
                    var dialog = new SelectClassesDialog(ViewModel.SchoolClasses.OrderBy(sc => ExtractClassNumber(sc.Name)).ThenBy(sc => sc.Name).ToList());
                    // Classes are offered sorted by the number in their name and then by name,
                    // using ExtractClassNumber.
                    dialog.Owner = Window.GetWindow(this);

                    if (dialog.ShowDialog() == true)
                    {
                        // Update Label: Laufzettel vorbereiten
                        ViewModel.LoadingMessage = "Laufzettel werden vorbereitet...";

                        // Nutze GetSelectedClasses() statt direktem Zugriff auf SelectedClasses
                        var selectedClasses = dialog.GetSelectedClasses();
                        
                        // Confirming with no class ticked shows a hint and prints nothing.
                        if (selectedClasses.Count == 0)
                        {
                            DialogService.ShowInfo(
                                "Bitte wählen Sie mindestens eine Klasse aus.",
                                caption: Constants.APP_TITLE,
                                buttonText: "OK"
                            );
                            return;
                        }

                        // Filtere Schüler nach ausgewählten Klassen
                        var filteredStudents = ViewModel.Students
                            .Where(s => selectedClasses.Contains(s.SchoolClass))
                            .ToList();

                        // Drucke Laufzettel
                        var printer = new RouteCardPrinter(
                            ViewModel.Configuration,
                            filteredStudents,
                            ViewModel.Offerings,
                            ViewModel.LicenceOwner);

                        // A short pause gives the updated loading message time to appear before
                        // the preview is built and shown.
                        await Task.Delay(200);

                        // Nutze Print-Preview
                        var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                        // Route cards by class are previewed in landscape, unlike the by-name
                        // variant.
                        PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, serviceProvider);
                        printPreview.Owner = Window.GetWindow(this);
                        printPreview.Show();
                    }
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Handler für Klick auf "Laufzettel (nach Name)"-Menüpunkt im SplitButton
            /// </summary>
            private async void RouteCardByNamePrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start Schülerauswahl
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Schülerauswahl...";
                }

                try
                {
                    // Kurz warten, damit UI-Meldung erscheint
                    await Task.Delay(10);

                    // Erstelle Select-Students-Dialog - prüfe null-Werte für Namen
                    var dialog = new SelectStudentsDialog(
                        ViewModel.Students
                            .OrderBy(s => s.LastName)
                            .ThenBy(s => s.FirstName)
                            .Select(s => new StudentSelectionItem
                            {
                                FirstName = s.FirstName,
                                LastName = s.LastName,
                                ClassName = s.SchoolClass?.Name ?? "",
                                IsSelected = false
                            }).ToList()
                    );
                    dialog.Owner = Window.GetWindow(this);

                    if (dialog.ShowDialog() == true)
                    {
                        // Update Label: Laufzettel vorbereiten
                        ViewModel.LoadingMessage = "Laufzettel werden vorbereitet...";

                        // The selected items carry only names and the class name, not a student
                        // reference.
                        var selectedStudents = dialog.SelectedStudents.ToList();
                        // Confirming with nobody ticked shows a hint and prints nothing.
                        if (selectedStudents.Count == 0)
                        {
                            DialogService.ShowInfo(
                                "Bitte wählen Sie mindestens einen Schüler aus.",
                                caption: Constants.APP_TITLE,
                                buttonText: "OK"
                            );
                            // The finally block still resets the loading indicator after this
                            // return.
                            return;
                        }

                        // Filtere Schüler nach ausgewählten Namen - sichere Namensabgleich
                        var filteredStudents = ViewModel.Students
                            .Where(s => selectedStudents.Any(ss => ss.FirstName == s.FirstName && ss.LastName == s.LastName && ss.ClassName == (s.SchoolClass?.Name ?? "")))
                            .ToList();

                        // Drucke Laufzettel
                        var printer = new RouteCardPrinter(
                            ViewModel.Configuration,
                            filteredStudents,
                            ViewModel.Offerings,
                            ViewModel.LicenceOwner);
                        
                        await Task.Delay(200);
                        
                        // Nutze Print-Preview - WICHTIG: PORTRAIT für Laufzettel!
                        var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                        // Portrait orientation is passed here, while the class-based route cards
                        // use landscape.
                        PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.PORTRAIT, serviceProvider);
                        printPreview.Owner = Window.GetWindow(this);
                        printPreview.Show();
                    }
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Handler für Klick auf "Angebotsliste"-Menüpunkt im SplitButton
            /// </summary>
            private async void OfferingListPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Angebote werden geladen...";
                }

                try
                {
                    // Kurz warten, damit UI-Meldung erscheint
                    await Task.Delay(10);

                    // Erstelle Select-Offerings-Dialog
                    var dialog = new SelectMultipleOfferingsDialog(
                        ViewModel.Offerings
                            .OrderBy(o => o.Day)
                            .ThenBy(o => o.OfferingType)
                            .ThenBy(o => o.Acronym)
                            .Select(o => new Offering2ViewModel
                            {
                                DisplayName = $"{o.Acronym} ({o.Day.GetDescription()}, {o.OfferingType.GetDescription()})",
                                Tag = o,
                                IsSelected = false
                            }).ToList()
                    );
                    dialog.Owner = Window.GetWindow(this);
                    dialog.Title = "Angebote für Angebotsliste auswählen";

                    if (dialog.ShowDialog() == true)
                    {
                        // A student is included when any of their participations points to a
                        // selected offering by Id. With no offering selected the list is empty.
                        var selectedOfferings = dialog.Offerings
                            .Where(o => o.IsSelected)
                            .Select(o => o.Tag as Offering)
                            .Where(o => o != null)
                            .ToList();

                        // Update Label: Liste vorbereiten
                        ViewModel.LoadingMessage = "Angebotsliste wird vorbereitet...";

                        // Filtere Schüler, die die ausgewählten Angebote haben
                        var filteredStudents = ViewModel.Students
                            .Where(
                                student => student.Participations.Select(p => p.Offering).ToList().Any(
                                    studentOffering => selectedOfferings.Any(
                                        selectedOffering => studentOffering.Id == selectedOffering.Id)))
                            .ToList();

                        // Drucke Angebotsliste
                        var printer = new OfferingListPrinter(
                            ViewModel.Configuration,
                            filteredStudents,
                            selectedOfferings,
                            ViewModel.LicenceOwner);

                        // The printer gets both the filtered students and the selected offerings;
                        // the pause keeps the message visible.
                        await Task.Delay(200);

                        // Nutze Print-Preview
                        var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                        PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, serviceProvider);
                        printPreview.Owner = Window.GetWindow(this);
                        printPreview.Show();
                    }
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Handler für Klick auf "Angebotsliste (nach Angebot)"-Menüpunkt- Component
            /// </summary>
            private async void OfferingSingleListPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Angebot wird ausgewählt...";
                }

                try
                {
                    // Kurz warten, damit UI-Meldung erscheint
                    await Task.Delay(10);

                    // Erstelle Select-Offerings-Dialog
                    var dialog = new SelectOfferingDialog(ViewModel.Offerings
                        .OrderBy(o => o.OfferingType)
                        .ThenBy(o => o.Day)
                        .ThenBy(o => o.Acronym)
                        .ToList());
                    dialog.Owner = Window.GetWindow(this);
                    dialog.Title = "Angebot für Angebotsliste auswählen";

                    if (dialog.ShowDialog() == true)
                    {
                        // A null selection after confirming ends the handler without printing.
                        var selectedOffering = dialog.SelectedOffering;

                        // The single offering is wrapped in a one-element array, so the same
                        // printer class serves both list variants.
                        if (selectedOffering != null)
                        {
                            // Update Label: Liste vorbereiten
                            ViewModel.LoadingMessage = "Angebotsliste wird vorbereitet...";

                            // Filtere Schüler, die das ausgewählte Angebot haben
                            var filteredStudents = ViewModel.Students
                                .Where(
                                    student => student.Participations.Select(p => p.Offering).ToList().Any(
                                        studentOffering => studentOffering.Id == selectedOffering.Id))
                                .ToList();

                            // Drucke Angebotsliste
                            var printer = new OfferingListPrinter(
                                ViewModel.Configuration,
                                filteredStudents,
                                new Offering[] { selectedOffering },
                                ViewModel.LicenceOwner);

                            // Same short pause as the other print paths before the preview opens.
                            await Task.Delay(200);

                            // Nutze Print-Preview
                            var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                            PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, serviceProvider);
                            printPreview.Owner = Window.GetWindow(this);
                            printPreview.Show();
                        }
                    }
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Handler für Klick auf "Essensliste Mittag"-Menüpunkt - Component
            /// </summary>
            private async void OfferingLunchListPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Mittagessenliste wird vorbereitet...";
                }

                // No selection dialog here. After a 300 ms pause, all students are printed against
                // the offerings of type Unterricht only.
                try
                {
                    // Kleine Verzögerung für besseres Feedback
                    await Task.Delay(300);

                    // Drucke die Angebotsliste für alle Schüler - Berücksichtige nur UNTL-Angebote
                    var offeringListPrinter = new OfferingListPrinter(
                        ViewModel.Configuration,
                        ViewModel.Students,
                        ViewModel.Offerings.Where(o => o.OfferingType == OfferingType.Unterricht),
                        ViewModel.LicenceOwner);

                    // The printer is built before this second pause; the preview window opens
                    // right after it.
                    await Task.Delay(200);

                    // Nutze Print-Preview
                    var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                    PrintPreviewWindow printPreview = new PrintPreviewWindow(offeringListPrinter, GTPOrientation.LANDSCAPE, serviceProvider);
                    printPreview.Owner = Window.GetWindow(this);
                    printPreview.Show();
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Handler für Klick auf "AG-Liste"-Menüpunkt im SplitButton- Component
            /// </summary>
            private async void OfferingAGListPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "AG-Liste wird vorbereitet...";
                }

                // Same flow as the lunch list, but restricted to offerings of type AG.
                try
                {
                    // Kleine Verzögerung für besseres Feedback
                    await Task.Delay(300);

                    // Drucke die Angebotsliste für alle Schüler - Berücksichtige nur AG-Angebote
                    var offeringListPrinter = new OfferingListPrinter(
                        ViewModel.Configuration,
                        ViewModel.Students,
                        ViewModel.Offerings.Where(o => o.OfferingType == OfferingType.AG),
                        ViewModel.LicenceOwner);

                    await Task.Delay(200);

                    // Nutze Print-Preview
                    var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                    PrintPreviewWindow printPreview = new PrintPreviewWindow(offeringListPrinter, GTPOrientation.LANDSCAPE, serviceProvider);
                    printPreview.Owner = Window.GetWindow(this);
                    printPreview.Show();
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Handler für Klick auf "Betreuungsliste"-Menüpunkt im SplitButton- Component
            /// </summary>
            private async void OfferingGroupUntlListPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Betreuungsliste wird vorbereitet...";
                }

                // Same flow, restricted to offerings of type Betreuung.
                try
                {
                    // Kleine Verzögerung für besseres Feedback
                    await Task.Delay(300);

                    // Drucke die Angebotsliste für alle Schüler - Berücksichtige nur Betreuungs-Angebote
                    var offeringListPrinter = new OfferingListPrinter(
                        ViewModel.Configuration,
                        ViewModel.Students,
                        ViewModel.Offerings.Where(o => o.OfferingType == OfferingType.Betreuung),
                        ViewModel.LicenceOwner);

                    await Task.Delay(200);

                    // Nutze Print-Preview
                    var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                    PrintPreviewWindow printPreview = new PrintPreviewWindow(offeringListPrinter, GTPOrientation.LANDSCAPE, serviceProvider);
                    printPreview.Owner = Window.GetWindow(this);
                    printPreview.Show();
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Handler für Klick auf "Lernzeitliste"-Menüpunkt im SplitButton- Component
            /// </summary>
            private async void OfferingLearntimeListPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Lernzeitliste wird vorbereitet...";
                }

                // Same flow, restricted to offerings of type Lernzeit.
                try
                {
                    // Kleine Verzögerung für besseres Feedback
                    await Task.Delay(300);

                    // Drucke die Angebotsliste für alle Schüler - Berücksichtige nur Lernzeit-Angebote
                    var offeringListPrinter = new OfferingListPrinter(
                        ViewModel.Configuration,
                        ViewModel.Students,
                        ViewModel.Offerings.Where(o => o.OfferingType == OfferingType.Lernzeit),
                        ViewModel.LicenceOwner);

                    await Task.Delay(200);

                    // Nutze Print-Preview
                    var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                    PrintPreviewWindow printPreview = new PrintPreviewWindow(offeringListPrinter, GTPOrientation.LANDSCAPE, serviceProvider);
                    printPreview.Owner = Window.GetWindow(this);
                    printPreview.Show();
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }
            
            /// <summary>
            /// Handler für Klick auf "Lernzeitliste (kompakt)"-Menüpunkt- Component
            /// </summary>
            private async void OfferingLearntimeList2PrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Lernzeitliste (kompakt) wird vorbereitet...";
                }

                // Uses the compact printer class OfferingList2Printer with the same Lernzeit
                // selection.
                try
                {
                    // Kleine Verzögerung für besseres Feedback
                    await Task.Delay(300);

                    // Drucke die kompakte Lernzeitliste für alle Schüler
                    var offeringListPrinter = new OfferingList2Printer(
                        ViewModel.Configuration,
                        ViewModel.Students,
                        ViewModel.Offerings.Where(o => o.OfferingType == OfferingType.Lernzeit),
                        ViewModel.LicenceOwner);

                    await Task.Delay(200);

                    // Nutze Print-Preview
                    var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                    PrintPreviewWindow printPreview = new PrintPreviewWindow(offeringListPrinter, GTPOrientation.LANDSCAPE, serviceProvider);
                    printPreview.Owner = Window.GetWindow(this);
                    printPreview.Show();
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Druckt die Elternbriefe für Buskinder nach Klassen
            /// </summary>
            private async void LetterToParentsClassPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start Klassenauswahl
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Klassenauswahl...";
                }

                try
                {
                    // Kurz warten, damit UI-Meldung erscheint
                    await Task.Delay(10);

                    // Erstelle Class-Selection-Dialog
                    var dialog = new SelectClassesDialog(ViewModel.SchoolClasses.OrderBy(sc => ExtractClassNumber(sc.Name)).ThenBy(sc => sc.Name).ToList());

                    dialog.Owner = Window.GetWindow(this);

                    // Letters go to the students of the ticked classes and are previewed in
                    // portrait.
                    if (dialog.ShowDialog() == true)
                    {
                        // Update Label: Elternbriefe vorbereiten
                        ViewModel.LoadingMessage = "Elternbriefe werden vorbereitet...";

                        // Nutze GetSelectedClasses() um Auswahl-Status zu holen
                        var selectedClasses = dialog.GetSelectedClasses();
                        
                        // An empty class selection shows a hint, and the finally block resets the
                        // loading state.
                        if (selectedClasses.Count == 0)
                        {
                            DialogService.ShowInfo(
                                "Bitte wählen Sie mindestens eine Klasse aus.",
                                caption: Constants.APP_TITLE,
                                buttonText: "OK"
                            );
                            return;
                        }

                        // Filtere Schüler nach ausgewählten Klassen
                        var filteredStudents = ViewModel.Students
                            .Where(s => selectedClasses.Contains(s.SchoolClass))
                            .ToList();

                        // Drucke Elternbriefe
                        var printer = new LetterToParentsPrinter(
                            ViewModel.Configuration,
                            filteredStudents,
                            ViewModel.LicenceOwner);

                        await Task.Delay(200);

                        // Nutze Print-Preview
                        var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                        PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.PORTRAIT, serviceProvider);
                        printPreview.Owner = Window.GetWindow(this);
                        printPreview.Show();
                    }
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Druckt die Elternbriefe einzeln für Buskinder
            /// </summary>
            private async void LetterToParentsNamePrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start Schülerauswahl
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Schülerauswahl...";
                }

                try
                {
                    // Kurz warten, damit UI-Meldung erscheint
                    await Task.Delay(10);

                    // Erstelle Select-Students-Dialog für Elternbriefe (sortiert nach Name) - prüfe null-Werte für Namen
                    var dialog = new SelectStudentsDialog(
                        ViewModel.Students
                            .OrderBy(s => s.LastName)
                            .ThenBy(s => s.FirstName)
                            .Select(s => new StudentSelectionItem
                            {
                                FirstName = s.FirstName,
                                LastName = s.LastName,
                                ClassName = s.SchoolClass?.Name ?? "",
                                IsSelected = false
                            }).ToList(),
                        title: "Schülerauswahl für Elternbriefe",
                        instructions: "Bitte wählen Sie die Schüler aus, für die Elternbriefe gedruckt werden sollen:"
                    );

                    dialog.Owner = Window.GetWindow(this);

                    if (dialog.ShowDialog() == true)
                    {
                        // Update Label: Elternbriefe vorbereiten
                        ViewModel.LoadingMessage = "Elternbriefe werden vorbereitet...";

                        // Selected names are matched back to students by first name, last name and
                        // class name.
                        var selectedStudents = dialog.SelectedStudents.ToList();

                        // With nobody selected the handler stops after a hint.
                        if (selectedStudents.Count == 0)
                        {
                            DialogService.ShowInfo(
                                "Bitte wählen Sie mindestens einen Schüler aus.",
                                caption: Constants.APP_TITLE,
                                buttonText: "OK"
                            );
                            return;
                        }

                        // Filtere Schüler nach ausgewählten Namen - sichere Namensabgleich
                        var filteredStudents = ViewModel.Students
                            .Where(s => selectedStudents.Any(ss => ss.FirstName == s.FirstName && ss.LastName == s.LastName && ss.ClassName == (s.SchoolClass?.Name ?? "")))
                            .ToList();

                        // Drucke Elternbriefe
                        var printer = new LetterToParentsPrinter(
                            ViewModel.Configuration,
                            filteredStudents,
                            ViewModel.LicenceOwner);

                        await Task.Delay(200);

                        // Nutze Print-Preview
                        var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                        PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.PORTRAIT, serviceProvider);
                        printPreview.Owner = Window.GetWindow(this);
                        printPreview.Show();
                    }
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Handler für Klick auf "Online-Anmeldung"-Menüpunkt im Class-Selection
            /// </summary>
            private async void OnlineRegistrationLetterClassPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // Feedback: Klassenauswahl
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Klassenauswahl...";
                }

                try
                {
                    await Task.Delay(10);

                    // Erstelle Select-Classes-Dialog
                    var dialog = new SelectClassesDialog(ViewModel.SchoolClasses.OrderBy(sc => ExtractClassNumber(sc.Name)).ThenBy(sc => sc.Name).ToList());
                    dialog.Owner = Window.GetWindow(this);

                    if (dialog.ShowDialog() == true)
                    {
                        // Update Label: Online-Anmeldung vorbereiten
                        ViewModel.LoadingMessage = "Online-Anmeldung wird vorbereitet...";

                        // Same class selection as the other letters, but the students are then
                        // ordered by class, last name and first name, with null names sorted as
                        // empty strings.
                        var selectedClasses = dialog.GetSelectedClasses();

                        if (selectedClasses.Count == 0)
                        {
                            DialogService.ShowInfo(
                                "Bitte wählen Sie mindestens eine Klasse aus.",
                                caption: Constants.APP_TITLE,
                                buttonText: "OK"
                            );
                            return;
                        }

                        // Filtere Schüler nach ausgewählten Klassen und sortiere nach: Klasse -> Nachname -> Vorname
                        var studentsToPrint = ViewModel.Students
                            .Where(s => selectedClasses.Contains(s.SchoolClass))
                            .OrderBy(s => s.SchoolClass?.Name ?? "")
                            .ThenBy(s => s.LastName ?? "")
                            .ThenBy(s => s.FirstName ?? "")
                            .ToList();

                        // AUTOMATISCHE GENERIERUNG: Stelle sicher, dass alle Schüler Codes haben
                        var codeManagementService = ((App)System.Windows.Application.Current).ServiceProvider.GetRequiredService<GTP.Services.OnlineParentApp.StudentCodeManagementService>();
                        var dataService = ((App)System.Windows.Application.Current).ServiceProvider.GetRequiredService<GTP.Services.IDataService>();
                        // Code generation receives the data service and no student list, so it is
                        // not limited to the selected classes. The first tuple value is the number
                        // of new codes.
                        var (codesGenerated, _) = await codeManagementService.EnsureAllStudentsHaveCodesAsync(dataService);

                        // When codes were generated, their count is shown for 500 ms before the
                        // letters are prepared.
                        if (codesGenerated > 0)
                        {
                            // Update Label mit Info
                            ViewModel.LoadingMessage = $"{codesGenerated} Codes wurden generiert...";
                            await Task.Delay(500);
                        }

                        // Erstelle QRCodeService
                        var qrService = ((App)System.Windows.Application.Current).ServiceProvider.GetRequiredService<GTP.Services.OnlineParentApp.QRCodeService>();

                        // Drucke Online-Anmeldung-Briefe
                        var logger = ((App)System.Windows.Application.Current).ServiceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OnlineRegistrationLetterPrinter>>();
                        // The letter printer gets a QR code service and its own typed logger, both
                        // resolved with GetRequiredService, which throws if they are not
                        // registered.
                        var onlineRegistrationPrinter = new OnlineRegistrationLetterPrinter(
                            ViewModel.Configuration,
                            studentsToPrint,
                            ViewModel.LicenceOwner,
                            qrService,
                            logger);

                        await Task.Delay(200);

                        // Nutze Print-Preview
                        var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                        // Registration letters are previewed in portrait.
                        var printPreview = new PrintPreviewWindow(onlineRegistrationPrinter, GTPOrientation.PORTRAIT, serviceProvider);
                        printPreview.Owner = Window.GetWindow(this);
                        printPreview.Show();
                    }
                }
                finally
                {
                    // Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Handler für Klick auf "Online-Anmeldung (nach Namen)"-Menüpunkt im Name-Selection
            /// </summary>
            private async void OnlineRegistrationLetterNamePrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // Feedback: Schülerauswahl
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Schülerauswahl...";
                }

                try
                {
                    await Task.Delay(10);

                    // Erstelle Select-Students-Dialog (sortiert nach Name) - prüfe null-Werte für Namen
                    var dialog = new SelectStudentsDialog(
                        ViewModel.Students
                            .OrderBy(s => s.LastName)
                            .ThenBy(s => s.FirstName)
                            .Select(s => new StudentSelectionItem
                            {
                                FirstName = s.FirstName,
                                LastName = s.LastName,
                                ClassName = s.SchoolClass?.Name ?? "",
                                IsSelected = false
                            }).ToList(),
                        title: "Schülerauswahl für Online-Anmeldung",
                        instructions: "Bitte wählen Sie die Schüler aus, für die Online-Anmeldung-Briefe gedruckt werden sollen:"
                    )
                    {
                        Owner = Window.GetWindow(this)
                    };

                    if (dialog.ShowDialog() == true)
                    {
                        // Update Label: Online-Anmeldung vorbereiten
                        ViewModel.LoadingMessage = "Online-Anmeldung wird vorbereitet...";

                        var selectedStudents = dialog.SelectedStudents.ToList();

                        // With nobody selected the handler stops after a hint, before any codes
                        // are generated.
                        if (selectedStudents.Count == 0)
                        {
                            DialogService.ShowInfo(
                                "Bitte wählen Sie mindestens einen Schüler aus.",
                                caption: Constants.APP_TITLE,
                                buttonText: "OK"
                            );
                            return;
                        }

                        // Filtere Schüler nach ausgewählten Namen und sortiere nach: Klasse -> Nachname -> Vorname - sichere Namensabgleich
                        var studentsToPrint = ViewModel.Students
                            .Where(s => selectedStudents.Any(ss => ss.FirstName == s.FirstName && ss.LastName == s.LastName && ss.ClassName == (s.SchoolClass?.Name ?? "")))
                            .OrderBy(s => s.SchoolClass?.Name ?? "")
                            .ThenBy(s => s.LastName ?? "")
                            .ThenBy(s => s.FirstName ?? "")
                            .ToList();

                        // AUTOMATISCHE GENERIERUNG: Stelle sicher, dass alle Schüler Codes haben
                        var codeManagementService = ((App)System.Windows.Application.Current).ServiceProvider.GetRequiredService<GTP.Services.OnlineParentApp.StudentCodeManagementService>();
                        var dataService = ((App)System.Windows.Application.Current).ServiceProvider.GetRequiredService<GTP.Services.IDataService>();
                        // Codes are ensured the same way as in the class-based variant,
                        // independent of which students were picked.
                        var (codesGenerated, _) = await codeManagementService.EnsureAllStudentsHaveCodesAsync(dataService);
                        
                        if (codesGenerated > 0)
                        {
                            // Update Label mit Info
                            ViewModel.LoadingMessage = $"{codesGenerated} Codes wurden generiert...";
                            await Task.Delay(500);
                        }

                        // Erstelle QRCodeService
                        var qrService = ((App)System.Windows.Application.Current).ServiceProvider.GetRequiredService<GTP.Services.OnlineParentApp.QRCodeService>();

                        // Drucke Online-Anmeldung-Briefe
                        var logger = ((App)System.Windows.Application.Current).ServiceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OnlineRegistrationLetterPrinter>>();
                        var onlineRegistrationPrinter = new OnlineRegistrationLetterPrinter(
                            ViewModel.Configuration,
                            studentsToPrint,
                            ViewModel.LicenceOwner,
                            qrService,
                            logger);

                        await Task.Delay(200);

                        // Nutze Print-Preview
                        var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                        // Same portrait preview as the class-based registration letters.
                        var printPreview = new PrintPreviewWindow(onlineRegistrationPrinter, GTPOrientation.PORTRAIT, serviceProvider);
                        printPreview.Owner = Window.GetWindow(this);
                        printPreview.Show();
                    }
                }
                finally
                {
                    // Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Handler für Klick auf Druck "Buskinder-Liste"-Menüpunkt im SplitButton- Component.
            /// Listet Buskinder mit ihren Adressen auf.
            /// </summary>
            private async void BusChildrenPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    this.PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start - NUR im Daten-Tab
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Buskinder-Liste wird vorbereitet...";
                }

                // The bus children printer receives a copy of the full student list, without any
                // selection dialog.
                try
                {
                    // Kleine Verzögerung für besseres Feedback
                    await Task.Delay(300);

                    // Drucke die Buskinder-Liste als PDF
                    var printer = new BusChildrenPrinter(
                        ViewModel.Configuration,
                        ViewModel.Students.ToList(),
                        ViewModel.LicenceOwner);

                    await Task.Delay(200);

                    // Nutze Print-Preview - Standard: Hochformat
                    var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                    // The bus list with addresses is previewed in portrait.
                    PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.PORTRAIT, serviceProvider);
                    printPreview.Owner = Window.GetWindow(this);
                    printPreview.Show();
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Druckt die Buskinder-Komplettliste (Tabelle mit allen Kindern).
            /// </summary>
            private async void BusChildrenListPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    this.PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Buskinder-Komplettliste wird vorbereitet...";
                }

                try
                {
                    // Kleine Verzögerung für besseres Feedback
                    await Task.Delay(300);

                    // Drucke die Buskinder-Komplettliste als PDF
                    var printer = new BusChildrenListPrinter(
                        ViewModel.Configuration,
                        ViewModel.Students.ToList(),
                        ViewModel.LicenceOwner);

                    await Task.Delay(200);

                    // Nutze Print-Preview - Standard: Querformat wegen breiter Adressen-Spalte
                    var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                    // The complete list is previewed in landscape.
                    PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, serviceProvider);
                    printPreview.Owner = Window.GetWindow(this);
                    printPreview.Show();
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Druckt die Buskinder-Komplettliste gruppiert nach Haltestellen (Tabelle mit Haltestellen als Überschrift).
            /// </summary>
            private async void BusChildrenByStopPrintButton_Click(object sender, RoutedEventArgs e)
            {
                // Schließe das Dropdown
                Application.Current.Dispatcher.Invoke(() => {
                    this.PrintDropDownButton.IsOpen = false;
                }, DispatcherPriority.Send);

                // GUI-Feedback: Start
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = true;
                    ViewModel.LoadingMessage = "Buskinder nach Haltestelle wird vorbereitet...";
                }

                try
                {
                    // Kleine Verzögerung für besseres Feedback
                    await Task.Delay(300);

                    // Drucke die Buskinder-Liste nach Haltestellen als PDF
                    var printer = new BusChildrenByStopPrinter(
                        ViewModel.Configuration,
                        ViewModel.Students.ToList(),
                        ViewModel.LicenceOwner);

                    await Task.Delay(200);

                    // Nutze Print-Preview - Standard: Querformat wegen breiter Adressen-Spalte
                    var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                    // The list grouped by stop also uses landscape.
                    PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, serviceProvider);
                    printPreview.Owner = Window.GetWindow(this);
                    printPreview.Show();
                }
                finally
                {
                    // GUI-Feedback entfernen
                    if (ViewModel != null)
                    {
                        ViewModel.IsLoading = false;
                    }
                }
            }

            /// <summary>
            /// Extrahiert die numerische Komponente aus dem Klassenname für korrekte Sortierung
            /// </summary>
            private int ExtractClassNumber(string className)
            {
                // Sorting key for class names: the first run of digits in the name. Example: "2b"
                // gives 2 and "10a" gives 10, so 2b sorts before 10a, which a plain string sort
                // would reverse.
                if (string.IsNullOrEmpty(className))
                {
                    return int.MaxValue; // Empty classes at the end
                }

                // Use Regex to extract the first digit sequence from the beginning or within the string
                var match = System.Text.RegularExpressions.Regex.Match(className, @"\d+");
                // Any digit run counts, not only a leading one, so "Klasse 3" gives 3.
                if (match.Success)
                {
                    // Parse nur die ersten Ziffern
                    return int.Parse(match.Value);
                }

                // Names without digits, and empty names, sort after all numbered classes; ThenBy
                // on the name orders them among themselves.
                return int.MaxValue; // Classes without numbers go at the end
            }


        /// <summary>
        /// Handler für Klick auf "Ganztags-Stundenplan"-Menüpunkt im SplitButton- Component
        /// </summary>
        private void GanztagsStundenplanPrintButton_Click(object sender, RoutedEventArgs e)
        {
            // Explicitly wait for dispatcher queue to complete - ensuring all property updates finished
            Application.Current.Dispatcher.Invoke(() => {
                // Invoke at Render priority, which runs synchronously from the UI thread, closes
                // the print drop-down before the schedule is built.
                this.PrintDropDownButton.IsOpen = false;
            }, DispatcherPriority.Render); // Higher priority than Input

            try
            {

                // The schedule needs both the offering and the teacher collections of the data
                // service proxy; if either is missing, an error is shown instead.
                if (ViewModel?._dataServiceProxy?.OfferingsCollection == null ||
                    ViewModel?._dataServiceProxy?.TeachersCollection == null)
                {
                    DialogService.ShowError("Keine Angebote oder Lehrkräfte verfügbar.", "Druckfehler");
                    return;
                }

                // Erstelle Fullday-Stundenplan-Druckauftrag
                var printer = new FulldaySchedulePrinter(
                    ViewModel.Configuration,
                    ViewModel._dataServiceProxy.OfferingsCollection.ToList(),
                    ViewModel._dataServiceProxy.TeachersCollection.ToList(),
                    ViewModel.LicenceOwner);

                // Nutze Print-Preview
                PrintPreviewWindow printPreview = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, null);
                // This preview is modal and gets no service provider, unlike the other print
                // paths.
                printPreview.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogService.ShowError($"Fehler beim Drucken des Ganztags-Stundenplans:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Behandelt das Beenden des Kopiermodus durch das ViewModel
        /// </summary>
        private void OnExitCopyModeRequested(object? sender, EventArgs e)
        {
            // Nur beenden wenn Kopiermodus aktiv ist
            if (_isCopyModeActive && _copyCell != null)
            {
                // Kopiermodus ohne Änderungen beenden
                ExitCopyMode();

                // Clear Undo stack to prevent further operations
                ViewModel.UndoManager.Clear();
            }
        }

        /// <summary>
        /// Öffnet den Spaltenauswahl-Dialog (Column Chooser)
        /// </summary>
        private void ColumnChooserButton_Click(object sender, RoutedEventArgs e)
        {
            // The column chooser works directly on StudentGridView, so column changes apply to the
            // live grid.
            var columnChooser = new GTP.DialogWindows.ColumnChooserDialog(StudentGridView)
            {
                Owner = Window.GetWindow(this)
            };

            bool? result = columnChooser.ShowDialog();
            
            // Speichere Spalten-Sichtbarkeit nach Änderung
            if (result == true)
            {
                // Visibility is persisted only when the dialog is confirmed; Unloaded saves it
                // again in any case.
                SaveColumnVisibilitySettings();
            }
        }

        /// <summary>
        /// Speichert die aktuelle Spaltensichtbarkeit in der Konfiguration
        /// </summary>
        private void SaveColumnVisibilitySettings()
        {
            try
            {
                // Without a configuration service nothing is stored, and a warning is logged.
                if (ViewModel?.ConfigurationService == null)
                {
                    _logger?.LogWarning("ConfigurationService ist null - kann Spalten-Sichtbarkeit nicht speichern");
                    return;
                }

                // Erstelle View-Name basierend auf View-Typ
                var viewName = "StudentView"; // Konsistenter View-Name

                // Sammle Spaltensichtbarkeit als Dictionary<UniqueName, IsVisible>
                var columnVisibility = new Dictionary<string, bool>();

                // Only columns with a UniqueName are stored, keyed by that name; later columns
                // with a repeated name overwrite earlier ones.
                foreach (var column in StudentGridView.Columns)
                {
                    if (!string.IsNullOrEmpty(column.UniqueName))
                    {
                        // The whole "StudentView" entry is replaced below, so names no longer
                        // present in the grid disappear from the saved settings.
                        columnVisibility[column.UniqueName] = column.IsVisible;
                    }
                }

                // Speichere in Konfiguration
                ViewModel.ConfigurationService.Configuration.GridColumnVisibility[viewName] = columnVisibility;
                // Writes the configuration at once, so the settings survive even if the
                // application ends abnormally afterwards.
                ViewModel.ConfigurationService.SaveConfiguration();

                var configPath = ViewModel.ConfigurationService.GetConfigurationPath();
                _logger?.LogInformation("Spalten-Sichtbarkeit gespeichert: {Count} Spalten in {Path}", columnVisibility.Count, configPath);
            }
            catch (Exception ex)
            {
                // Errors are only logged; failing to save never interrupts unloading or the column
                // chooser.
                _logger?.LogError(ex, "Fehler beim Speichern der Spalten-Sichtbarkeit");
            }
        }

        /// <summary>
        /// Lädt die gespeicherte Spaltensichtbarkeit aus der Konfiguration
        /// </summary>
        private void LoadColumnVisibilitySettings()
        {
            try
            {
                // Returns early while the configuration service is not reachable, which is why
                // loading runs both on Loaded and after the DataContext is set.
                if (ViewModel?.ConfigurationService == null)
                {
                    _logger?.LogDebug("ConfigurationService ist null beim Laden der Spalten-Sichtbarkeit");
                    return;
                }

                // Must match the key used by SaveColumnVisibilitySettings, otherwise saved
                // settings are never found.
                var viewName = "StudentView"; // Konsistenter View-Name

                // Lade gespeicherte Spalten-Sichtbarkeit
                if (ViewModel.ConfigurationService.Configuration.GridColumnVisibility.TryGetValue(viewName, out var columnVisibility))
                {
                    _logger?.LogInformation("Spalten-Sichtbarkeit wird geladen: {Count} Spalten", columnVisibility.Count);

                    int appliedCount = 0;
                    // Wende Spaltensichtbarkeit auf alle Spalten an
                    foreach (var column in StudentGridView.Columns)
                    {
                        // Columns that are missing from the saved map keep the visibility given in
                        // the XAML, so newly added columns appear with their default.
                        if (!string.IsNullOrEmpty(column.UniqueName) && columnVisibility.ContainsKey(column.UniqueName))
                        {
                            var isVisible = columnVisibility[column.UniqueName];
                            // Applying visibility here is what lets settings from the previous
                            // session override the view-mode defaults at load time.
                            column.IsVisible = isVisible;
                            appliedCount++;
                        }
                    }
                    _logger?.LogInformation("Spalten-Sichtbarkeit angewendet: {Applied} von {Total} Spalten", appliedCount, StudentGridView.Columns.Count);
                }
                else
                {
                    _logger?.LogDebug("Keine gespeicherten Einstellungen für {ViewName} gefunden - verwende Standard-Sichtbarkeit", viewName);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fehler beim Laden der Spalten-Sichtbarkeit");
            }
        }

        /// <summary>
        /// Sendet Elternbriefe per E-Mail nach Klassenauswahl
        /// </summary>
        private async void SendParentLetterEmailByClass_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            Application.Current.Dispatcher.Invoke(() => {
                this.SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);

            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Klassenauswahl...";
            }

            try
            {
                await Task.Delay(10);

                // Erstelle Class-Selection-Dialog
                var dialog = new SelectClassesDialog(ViewModel.SchoolClasses.ToList())
                {
                    Owner = Window.GetWindow(this)
                };

                // Classes are passed in the view model's order here, unlike the print dialogs,
                // which sort them by class number.
                if (dialog.ShowDialog() == true)
                {
                    // Update Label: Empfänger vorbereiten
                    ViewModel.LoadingMessage = "Empfänger werden vorbereitet...";

                    // Nutze GetSelectedClasses() um Auswahl-Status zu holen
                    var selectedClasses = dialog.GetSelectedClasses();
                    
                    // An empty class selection shows a hint and sends nothing.
                    if (selectedClasses.Count == 0)
                    {
                        DialogService.ShowInfo(
                            "Bitte wählen Sie mindestens eine Klasse aus.",
                            caption: Constants.APP_TITLE,
                            buttonText: "OK"
                        );
                        return;
                    }

                    // Filtere Schüler nach ausgewählten Klassen und parent mit E-Mail
                    var studentsWithEmail = ViewModel.Students
                        .Where(s => selectedClasses.Contains(s.SchoolClass) && !string.IsNullOrWhiteSpace(s.Email))
                        .ToList();

                    // Only students with a non-blank Email are included; if none remain, a hint is
                    // shown and no dialog opens.
                    if (studentsWithEmail.Count == 0)
                    {
                        DialogService.ShowInfo(
                            "In den ausgewählten Klassen sind keine Schüler mit hinterlegter E-Mail-Adresse vorhanden.\n\n" +
                            "Bitte pflegen Sie zunächst E-Mail-Adressen in der Schülerverwaltung.",
                            caption: "Keine E-Mail-Adressen",
                            buttonText: "OK"
                        );
                        return;
                    }

                    // Sende Elternbriefe per E-Mail
                    await SendParentLetterEmails(studentsWithEmail);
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

        /// <summary>
        /// Sendet Elternbriefe per E-Mail nach Namensauswahl
        /// </summary>
        private async void SendParentLetterEmailByName_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            Application.Current.Dispatcher.Invoke(() => {
                this.SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);

            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Schülerauswahl...";
            }

            try
            {
                await Task.Delay(10);

                // Welche Schüler haben E-Mail-Adresse?
                var studentsWithEmail = ViewModel.Students
                    .Where(s => !string.IsNullOrWhiteSpace(s.Email))
                    .OrderBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .Select(s => new StudentSelectionItem
                    {
                        FirstName = s.FirstName,
                        LastName = s.LastName,
                        ClassName = s.SchoolClass?.Name ?? "",
                        IsSelected = false
                    })
                    .ToList();

                // Only students with an e-mail address are offered for selection; with none, the
                // dialog is not shown at all.
                if (studentsWithEmail.Count == 0)
                {
                    DialogService.ShowInfo(
                        "Es sind keine Schüler mit hinterlegter E-Mail-Adresse vorhanden.\n\n" +
                        "Bitte pflegen Sie zunächst E-Mail-Adressen in der Schülerverwaltung.",
                        caption: "Keine E-Mail-Adressen",
                        buttonText: "OK"
                    );
                    return;
                }

                // Erstelle Select-Students-Dialog für Elternbriefe
                var dialog = new SelectStudentsDialog(
                    studentsWithEmail,
                    title: "Schülerauswahl für E-Mail-Versand",
                    instructions: "Bitte wählen Sie die Schüler aus, deren Eltern einen Elternbrief per E-Mail erhalten sollen:"
                )
                {
                    Owner = Window.GetWindow(this)
                };

                // Confirmed selections are matched back to students by first name, last name and
                // class name.
                if (dialog.ShowDialog() == true)
                {
                    // Update Label: Empfänger vorbereiten
                    ViewModel.LoadingMessage = "Empfänger werden vorbereitet...";

                    var selectedStudents = dialog.SelectedStudents.ToList();

                    if (selectedStudents.Count == 0)
                    {
                        DialogService.ShowInfo(
                            "Bitte wählen Sie mindestens einen Schüler aus.",
                            caption: Constants.APP_TITLE,
                            buttonText: "OK"
                        );
                        return;
                    }

                    // Filtere Schüler nach ausgewählten Namen - sichere Namensabgleich
                    var filteredStudents = ViewModel.Students
                        .Where(s => selectedStudents
                            .Any(ss => ss.FirstName == s.FirstName && ss.LastName == s.LastName && ss.ClassName == (s.SchoolClass?.Name ?? "")))
                        .ToList();

                    // Sende Elternbriefe per E-Mail
                    await SendParentLetterEmails(filteredStudents);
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

        /// <summary>
        /// Sendet Online-Registrierungscodes per E-Mail nach Klassenauswahl
        /// </summary>
        private async void SendOnlineCodesEmailByClass_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            Application.Current.Dispatcher.Invoke(() => {
                this.SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);

            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Klassenauswahl...";
            }

            try
            {
                await Task.Delay(10);

                // Erstelle Class-Selection-Dialog
                var dialog = new SelectClassesDialog(ViewModel.SchoolClasses.ToList())
                {
                    Owner = Window.GetWindow(this)
                };

                // Same class selection as for parent letters, but the registration code dialog
                // follows.
                if (dialog.ShowDialog() == true)
                {
                    // Update Label: Empfänger vorbereiten
                    ViewModel.LoadingMessage = "Empfänger werden vorbereitet...";

                    // Nutze GetSelectedClasses() um Auswahl-Status zu holen
                    var selectedClasses = dialog.GetSelectedClasses();

                    if (selectedClasses.Count == 0)
                    {
                        DialogService.ShowInfo(
                            "Bitte wählen Sie mindestens eine Klasse aus.",
                            caption: Constants.APP_TITLE,
                            buttonText: "OK"
                        );
                        return;
                    }

                    // Filtere Schüler nach ausgewählten Klassen und mit E-Mail
                    var studentsWithEmail = ViewModel.Students
                        .Where(s => selectedClasses.Contains(s.SchoolClass) && !string.IsNullOrWhiteSpace(s.Email))
                        .ToList();

                    // Classes without any student e-mail address produce a hint instead of a send
                    // dialog.
                    if (studentsWithEmail.Count == 0)
                    {
                        DialogService.ShowInfo(
                            "In den ausgewählten Klassen sind keine Schüler mit hinterlegter E-Mail-Adresse vorhanden.\n\n" +
                            "Bitte pflegen Sie zunächst E-Mail-Adressen in der Schülerverwaltung.",
                            caption: "Keine E-Mail-Adressen",
                            buttonText: "OK"
                        );
                        return;
                    }

                    // Sende Online-Registrierungscodes per E-Mail
                    await SendOnlineRegistrationEmails(studentsWithEmail);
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

        /// <summary>
        /// Sendet Online-Registrierungscodes per E-Mail nach Namensauswahl
        /// </summary>
        private async void SendOnlineCodesEmailByName_Click(object sender, RoutedEventArgs e)
        {
            // Schließe das Dropdown
            Application.Current.Dispatcher.Invoke(() => {
                this.SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);

            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Schülerauswahl...";
            }

            try
            {
                await Task.Delay(10);

                // Welche Schüler haben E-Mail-Adresse?
                var studentsWithEmail = ViewModel.Students
                    .Where(s => !string.IsNullOrWhiteSpace(s.Email))
                    .OrderBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .Select(s => new StudentSelectionItem
                    {
                        FirstName = s.FirstName,
                        LastName = s.LastName,
                        ClassName = s.SchoolClass?.Name ?? "",
                        IsSelected = false
                    })
                    .ToList();

                // With no student e-mail addresses at all, the selection dialog is skipped.
                if (studentsWithEmail.Count == 0)
                {
                    DialogService.ShowInfo(
                        "Es sind keine Schüler mit hinterlegter E-Mail-Adresse vorhanden.\n\n" +
                        "Bitte pflegen Sie zunächst E-Mail-Adressen in der Schülerverwaltung.",
                        caption: "Keine E-Mail-Adressen",
                        buttonText: "OK"
                    );
                    return;
                }

                // Erstelle Select-Students-Dialog
                var dialog = new SelectStudentsDialog(
                    studentsWithEmail,
                    title: "Schülerauswahl für Online-Code-Versand",
                    instructions: "Bitte wählen Sie die Schüler aus, deren Eltern einen Online-Anmeldecode per E-Mail erhalten sollen:"
                )
                {
                    Owner = Window.GetWindow(this)
                };

                if (dialog.ShowDialog() == true)
                {
                    // Update Label: Empfänger vorbereiten
                    ViewModel.LoadingMessage = "Empfänger werden vorbereitet...";

                    var selectedStudents = dialog.SelectedStudents.ToList();

                    // Confirming without a selection ends after a hint.
                    if (selectedStudents.Count == 0)
                    {
                        DialogService.ShowInfo(
                            "Bitte wählen Sie mindestens einen Schüler aus.",
                            caption: Constants.APP_TITLE,
                            buttonText: "OK"
                        );
                        return;
                    }

                    // Filtere Schüler nach ausgewählten Namen - sichere Namensabgleich
                    var filteredStudents = ViewModel.Students
                        .Where(s => selectedStudents
                            .Any(ss => ss.FirstName == s.FirstName && ss.LastName == s.LastName && ss.ClassName == (s.SchoolClass?.Name ?? "")))
                        .ToList();

                    // Sende Online-Registrierungscodes per E-Mail
                    await SendOnlineRegistrationEmails(filteredStudents);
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

        /// <summary>
        /// Generische Methode zum Senden von Elternbriefen per E-Mail
        /// </summary>
        private async Task SendParentLetterEmails(List<Student> students)
        {
            // Turns the loading indicator off before the modal dialog; the callers' finally blocks
            // set it false again, which has no further effect.
            if (ViewModel != null)
            {
                ViewModel.IsLoading = false;
            }

            try
            {
                // Hole EmailService
                var app = System.Windows.Application.Current as App;
                // GetService returns null when the service is not registered. That case and an
                // unconfigured service both show the same SMTP hint.
                var emailService = app?.ServiceProvider?.GetService<IEmailService>();

                if (emailService == null || !emailService.IsConfigured())
                {
                    DialogService.ShowError(
                        "E-Mail-Versand ist nicht konfiguriert.\n\n" +
                        "Bitte gehen Sie zu Administration > E-Mail-Konfiguration und richten Sie SMTP ein.",
                        "SMTP nicht konfiguriert"
                    );
                    return;
                }

                // Erstelle E-Mail-Vorschau-Dialog
                var emailRecipients = new System.Collections.ObjectModel.ObservableCollection<Models.EmailRecipient>(
                    students.Select(s => new Models.EmailRecipient { Student = s })
                );

                // Each student is wrapped in an EmailRecipient. Test mode and the BCC address come
                // from the configuration, with a null BCC passed as an empty string.
                var previewDialog = new Dialogs.SendEmailPreviewDialog(
                    emailRecipients,
                    emailService,
                    _logger,
                    ViewModel.Configuration,
                    testMode: ViewModel.Configuration.SmtpTestMode,
                    bccEmail: ViewModel.Configuration.SmtpBccEmail ?? "")
                {
                    Owner = Window.GetWindow(this)
                };

                // The preview dialog is modal, so the caller's finally block only runs once it has
                // closed.
                var result = previewDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                // Errors are logged and shown to the user; nothing is thrown back to the click
                // handler.
                _logger?.LogError(ex, "Fehler beim E-Mail-Versand");
                DialogService.ShowError($"Fehler beim E-Mail-Versand:\n{ex.Message}", "Fehler");
            }
        }

        /// <summary>
        /// Generische Methode zum Senden von Online-Registrierungscodes per E-Mail
        /// </summary>
        private async Task SendOnlineRegistrationEmails(List<Student> students)
        {
            // Same sequence as SendParentLetterEmails, with the online code dialog instead of the
            // letter preview.
            if (ViewModel != null)
            {
                ViewModel.IsLoading = false;
            }

            try
            {
                // Hole EmailService
                var app = System.Windows.Application.Current as App;
                // A missing or unconfigured e-mail service ends the method with the SMTP hint.
                var emailService = app?.ServiceProvider?.GetService<IEmailService>();

                if (emailService == null || !emailService.IsConfigured())
                {
                    DialogService.ShowError(
                        "E-Mail-Versand ist nicht konfiguriert.\n\n" +
                        "Bitte gehen Sie zu Administration > E-Mail-Konfiguration und richten Sie SMTP ein.",
                        "SMTP nicht konfiguriert"
                    );
                    return;
                }

                // Erstelle Send-Online-Codes-Dialog
                var emailRecipients = new System.Collections.ObjectModel.ObservableCollection<Models.EmailRecipient>(
                    students.Select(s => new Models.EmailRecipient { Student = s })
                );

                // Recipients, test mode and BCC are prepared exactly as for the parent letters.
                var codeEmailDialog = new Dialogs.SendOnlineCodesEmailDialog(
                    emailRecipients,
                    emailService,
                    _logger,
                    ViewModel.Configuration,
                    testMode: ViewModel.Configuration.SmtpTestMode,
                    bccEmail: ViewModel.Configuration.SmtpBccEmail ?? "")
                {
                    Owner = Window.GetWindow(this)
                };

                // The modal call blocks until the code dialog is closed.
                var result = codeEmailDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                // Failures are logged under a separate message and shown to the user.
                _logger?.LogError(ex, "Fehler beim Online-Code-Versand");
                DialogService.ShowError($"Fehler beim Online-Code-Versand:\n{ex.Message}", "Fehler");
            }
        }
    }
}
