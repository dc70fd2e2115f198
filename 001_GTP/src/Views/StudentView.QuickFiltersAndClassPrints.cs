/*
 * Code-behind for the student list control, with two groups of handlers. The quick-filter handlers
 * always clear StudentGridView.FilterDescriptors before adding one new descriptor tree, so filters
 * never stack, and then report a caption through UpdateFilteredCount. The print handlers first
 * close the send drop-down and build a printer from the view model's Configuration and
 * LicenceOwner, using either the grid itself or a chosen set of students. They then open a
 * non-modal PrintPreviewWindow owned by the containing window. The two route-card handlers set
 * ViewModel.IsLoading before any dialog opens and reset it in a finally block, so the loading
 * state ends on every exit path.
 */
using GTP.Common;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Extensions;
using GTP.Printer;
using GTP.Services;
using GTP.Types;
using GTP.Utils;
using GTP.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using SelectOfferingDialog = GTP.Gui.SelectOfferingDialog;

namespace GTP.Views
{
    /// <summary>
    /// Interaction logic for StudentView.xaml
    /// </summary>
    public partial class StudentView : UserControl
    {
        // Quick-Filter Event Handler
        private void QuickFilterOneOffering_Click(object sender, RoutedEventArgs e)
        {
            // The quick-filter menu is closed first so it does not stay open behind the modal
            // dialog that follows.
            QuickFilterDropDownButton.IsOpen = false;

            // Zeige Dialog zur Auswahl eines Angebots
            var dialog = new SelectOfferingDialog(
                ViewModel.Offerings.OrderBy(o => o.OfferingType).ThenBy(o => o.Day).ToList()
            );
            // Setting Owner keeps the modal dialog above the window that hosts this control.
            dialog.Owner = Window.GetWindow(this);

            // ShowDialog returns bool?, and only an explicit true continues; cancelling leaves the
            // current grid filters untouched.
            if (dialog.ShowDialog() == true)
            {
                var selectedOffering = dialog.SelectedOffering;

                if (selectedOffering != null)
                {
                    // Lösche alle bestehenden Filter
                    StudentGridView.FilterDescriptors.Clear();

                    // Erstelle einen Filter basierend auf dem Tag
                    var filterDescriptor = new FilterDescriptor();
                    // Case-insensitive matching lets the acronym match regardless of letter case
                    // in the day string.
                    filterDescriptor.IsCaseSensitive = false;

                    // The offering's weekday selects which per-day string column is searched; only
                    // the five weekdays are mapped to a member name.
                    switch (selectedOffering.Day)
                    {
                        case Day.MONDAY: filterDescriptor.Member = "OfferingsMondayString"; break;
                        case Day.TUESDAY: filterDescriptor.Member = "OfferingsTuesdayString"; break;
                        case Day.WEDNESDAY: filterDescriptor.Member = "OfferingsWednesdayString"; break;
                        case Day.THURSDAY: filterDescriptor.Member = "OfferingsThursdayString"; break;
                        case Day.FRIDAY: filterDescriptor.Member = "OfferingsFridayString"; break;
                    }

                    // Contains searches the chosen day string for the acronym as a substring, so a
                    // row passes when that acronym appears anywhere in it.
                    filterDescriptor.Operator = FilterOperator.Contains;
                    filterDescriptor.Value = selectedOffering.Acronym;

                    StudentGridView.FilterDescriptors.Add(filterDescriptor);

                    // Aktualisiere die Anzeige mit Filterinformationen
                    UpdateFilteredCount($"Kinder mit Angebot: {selectedOffering.Acronym}");
                }
            }
        }

        /// <summary>
        /// Builds one filter from several offerings, which may fall on different weekdays, and then
        /// shows their acronyms as the caption.
        /// </summary>
        private void QuickFilterMultipleOfferings_Click(object sender, RoutedEventArgs e)
        {
            QuickFilterDropDownButton.IsOpen = false;

            // Zeige Dialog zur Auswahl mehrerer Angebote
            var dialog = new SelectMultipleOfferingsDialog(
                ViewModel.Offerings
                    .OrderBy(o => o.Day)
                    .ThenBy(o => o.OfferingType)
                    .ThenBy(o => o.Acronym)
                    .Select(o => new Offering2ViewModel
                    {
                        DisplayName = o.Acronym + " (" + EnumHelper.GetDescription(o.Day) + ")",
                        Tag = o,
                        IsSelected = false
                    })
                    .ToList()
            );

            dialog.Owner = Window.GetWindow(this);

            if (dialog.ShowDialog() == true)
            {
                // Each dialog item carries its Offering in Tag; the as-cast together with the null
                // check drops any item whose Tag is not an Offering.
                var selectedOfferings = dialog.Offerings
                    .Where(o => o.IsSelected)
                    .Select(o => o.Tag as Offering)
                    .Where(o => o != null)
                    .ToList();

                // An empty selection, including confirming without ticking anything, changes
                // nothing and leaves the existing filter in place.
                if (selectedOfferings != null && selectedOfferings.Any())
                {
                    // Lösche alle bestehenden Filter
                    StudentGridView.FilterDescriptors.Clear();

                    // Erstelle Filter für jeden ausgewählten Tag
                    var offeringsByDay = selectedOfferings.GroupBy(o => o.Day);

                    // Erstelle den Composite Filter für alle Tage (UND-Verknüpfung)
                    var allDaysFilter = new CompositeFilterDescriptor();
                    // Days are combined with AND and offerings within a day with OR. Example: A
                    // and B on Monday plus C on Wednesday give (Monday contains A OR Monday
                    // contains B) AND (Wednesday contains C).
                    allDaysFilter.LogicalOperator = FilterCompositionLogicalOperator.And;

                    foreach (var dayGroup in offeringsByDay)
                    {
                        var dayFilter = new CompositeFilterDescriptor();
                        dayFilter.LogicalOperator = FilterCompositionLogicalOperator.Or;

                        // Bestimme das richtige Feld für den Tag
                        string memberName = "";
                        // memberName starts empty and only the five weekday cases assign a column
                        // to it.
                        switch (dayGroup.Key)
                        {
                            case Day.MONDAY: memberName = "OfferingsMondayString"; break;
                            case Day.TUESDAY: memberName = "OfferingsTuesdayString"; break;
                            case Day.WEDNESDAY: memberName = "OfferingsWednesdayString"; break;
                            case Day.THURSDAY: memberName = "OfferingsThursdayString"; break;
                            case Day.FRIDAY: memberName = "OfferingsFridayString"; break;
                        }

                        // Erstelle ODER-verknüpfte Filter für jedes Angebot an diesem Tag
                        foreach (var offering in dayGroup)
                        {
                            // Each offering contributes one Contains test on its day's column, and
                            // all such tests share the day's OR group.
                            dayFilter.FilterDescriptors.Add(
                                new FilterDescriptor(memberName, FilterOperator.Contains, offering.Acronym)
                            );
                        }

                        // Every day group becomes one OR child of the AND filter, so a child must
                        // match at least one chosen offering on each chosen day.
                        allDaysFilter.FilterDescriptors.Add(dayFilter);
                    }

                    // The whole tree is added as one top-level descriptor, which replaces the
                    // filters cleared above.
                    StudentGridView.FilterDescriptors.Add(allDaysFilter);

                    // Aktualisiere die Anzeige mit Filterinformationen
                    string acronyms = string.Join(", ", selectedOfferings.Select(o => o.Acronym));
                    // The acronyms appear in selection order, which follows the dialog's sort by
                    // day, then type, then acronym.
                    UpdateFilteredCount($"Kinder mit Angeboten: {acronyms}");
                }
            }
        }

        /// <summary>
        /// Filters for children whose week key contains one offering type but not another, both
        /// taken from the combination dialog.
        /// </summary>
        private void QuickFilterOfferingTypeCombination_Click(object sender, RoutedEventArgs e)
        {
            QuickFilterDropDownButton.IsOpen = false;

            // Zeige Dialog zur Auswahl von Angebotstypen
            var dialog = new Gui.SelectOfferingTypeCombinationDialog();
            dialog.Owner = Window.GetWindow(this);

            if (dialog.ShowDialog() == true)
            {
                // Wrapping each type's string form in semicolons makes Contains match the type
                // only as a semicolon-delimited token in OfferingTypesWeekKey.
                var filterTypeWithString = $";{dialog.HasType};";
                var filterTypeWithoutString = $";{dialog.WithoutType};";

                // Lösche alle bestehenden Filter
                StudentGridView.FilterDescriptors.Clear();

                // Erstelle einen Filter für: HasType vorhanden, aber WithoutType nicht vorhanden
                var typeFilter = new CompositeFilterDescriptor();
                // AND requires the HasType token to be present and the WithoutType token to be
                // absent; if both choices are the same type, no row can pass.
                typeFilter.LogicalOperator = FilterCompositionLogicalOperator.And;

                // HasType muss vorhanden sein
                typeFilter.FilterDescriptors.Add(
                    new FilterDescriptor("OfferingTypesWeekKey", FilterOperator.Contains, filterTypeWithString)
                );

                // WithoutType darf NICHT vorhanden sein
                typeFilter.FilterDescriptors.Add(
                    new FilterDescriptor("OfferingTypesWeekKey", FilterOperator.DoesNotContain, filterTypeWithoutString)
                );

                StudentGridView.FilterDescriptors.Add(typeFilter);

                // Aktualisiere die Anzeige mit Filterinformationen
                var hasTypeName = dialog.HasType.GetDescription();
                var withoutTypeName = dialog.WithoutType.GetDescription();
                UpdateFilteredCount($"Kinder mit {hasTypeName}, aber ohne {withoutTypeName}");
            }
        }

        /// <summary>
        /// Keeps only children whose five weekday offering strings are all non-empty.
        /// </summary>
        private void QuickFilterOfferingsOnAllDays_Click(object sender, RoutedEventArgs e)
        {
            QuickFilterDropDownButton.IsOpen = false;

            // Lösche alle bestehenden Filter
            StudentGridView.FilterDescriptors.Clear();

            // Erstelle einen zusammengesetzten Filter (UND): Die Values für alle Wochentage dürfen nicht "" (kein Angebot) sein
            var compositeFilter = new CompositeFilterDescriptor();
            // AND across the five weekday tests means a single empty day string excludes the
            // child.
            compositeFilter.LogicalOperator = FilterCompositionLogicalOperator.And;

            // Filter für jeden Wochentag
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsMondayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsTuesdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsWednesdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsThursdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsFridayString", FilterOperator.IsNotEqualTo, ""));

            // Füge den zusammengesetzten Filter hinzu
            StudentGridView.FilterDescriptors.Add(compositeFilter);

            // Aktualisiere die Anzeige mit Filterinformationen
            UpdateFilteredCount("Kinder mit Angeboten an allen Tagen");
        }

        /// <summary>
        /// Keeps children whose offering string is non-empty on at least one weekday.
        /// </summary>
        private void QuickFilterOfferingsAtLeastOnOneDay_Click(object sender, RoutedEventArgs e)
        {
            QuickFilterDropDownButton.IsOpen = false;

            // Lösche alle bestehenden Filter
            StudentGridView.FilterDescriptors.Clear();

            // Erstelle einen zusammengesetzten Filter (OR): Mindestens ein Wochentag darf nicht "" (kein Angebot) sein
            var compositeFilter = new CompositeFilterDescriptor();
            // OR across the five tests means any one non-empty weekday string is enough for a
            // child to pass.
            compositeFilter.LogicalOperator = FilterCompositionLogicalOperator.Or;

            // Filter für jeden Wochentag
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsMondayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsTuesdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsWednesdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsThursdayString", FilterOperator.IsNotEqualTo, ""));
            compositeFilter.FilterDescriptors.Add(new FilterDescriptor("OfferingsFridayString", FilterOperator.IsNotEqualTo, ""));


            // Füge den zusammengesetzten Filter hinzu
            StudentGridView.FilterDescriptors.Add(compositeFilter);

            // Aktualisiere die Anzeige mit Filterinformationen
            UpdateFilteredCount("Kinder mit Angeboten an mindestens einem Tag");
        }

        private void StudentGridPrintButton_Click(object sender, RoutedEventArgs e)
        {
            // Invoke at Send priority closes the drop-down synchronously before printing starts.
            Application.Current.Dispatcher.Invoke(() => SendDropDownButton.IsOpen = false, DispatcherPriority.Send);
            OnPrintRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// Asks for a heading and an optional subtext, then previews the grid printout with that
        /// text.
        /// </summary>
        private void StudentGridPrintWithHeadingButton_Click(object sender, RoutedEventArgs e)
        {
            // Menü schließen
            Application.Current.Dispatcher.Invoke(() => SendDropDownButton.IsOpen = false, DispatcherPriority.Send);

            // Eingabedialog anzeigen
            try
            {
                var inputDialog = new InputDialog(
                    Window.GetWindow(this),
                    "Bitte geben Sie eine Überschrift ein, die auf dem Ausdruck erscheint",
                    "Optional: Hier können Sie Text eingeben, der unter der Überschrift erscheint");

                // A null result means the dialog was cancelled, so nothing is printed.
                var result = inputDialog.ShowDialogAndReturnValue();
                if (result == null)
                    return; // Benutzer hat abgebrochen

                // Hole die eingegebenen Texte
                var title = result.First();
                var additionalText = result.Last();

                // The printer is given the grid control itself rather than a copy of the student
                // data.
                var printer = new GridViewPrinter(
                    ViewModel.Configuration,
                    StudentGridView,
                    ViewModel.LicenceOwner,
                    title,
                    additionalText,
                    true);

                // ServiceProvider is null when Application.Current is not an App, and is passed on
                // as is.
                var serviceProvider = (Application.Current as App)?.ServiceProvider;
                var printPreviewWindow = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, serviceProvider);
                printPreviewWindow.Owner = Window.GetWindow(this);
                // Show is non-modal, so the handler returns while the preview stays open.
                printPreviewWindow.Show();
            }
            catch (Exception ex)
            {
                // Failures while asking for input, building the printer or opening the preview are
                // reported as an error message instead of escaping the event handler.
                DialogService.ShowError("Fehler: " + ex.Message);
            }
        }

        private void ClassListPrintButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => SendDropDownButton.IsOpen = false, DispatcherPriority.Send);

            try
            {
                // The class-list printer also works from the grid control and uses the same
                // landscape preview path.
                var printer = new ClassListPrinter(
                    ViewModel.Configuration,
                    StudentGridView,
                    ViewModel.LicenceOwner);

                var serviceProvider = (Application.Current as App)?.ServiceProvider;
                var printPreviewWindow = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, serviceProvider);
                printPreviewWindow.Owner = Window.GetWindow(this);
                printPreviewWindow.Show();
            }
            catch (Exception ex)
            {
                DialogService.ShowError("Fehler: " + ex.Message);
            }
        }

        /// <summary>
        /// async void is used because this is an event handler; the awaits below yield to the
        /// dispatcher so the loading state can render between steps.
        /// </summary>
        private async void RouteCardPrintButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => SendDropDownButton.IsOpen = false, DispatcherPriority.Send);

            // IsLoading sofort auf true setzen und mit Delay fuer Repaint
            if (ViewModel != null)
            {
                // IsLoading is set before the first await so the spinner can appear while the
                // class dialog is being built.
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Klassenauswahl...";
            }

            try
            {
                // Kurze Verzoegerung damit der Spinner sichtbar wird bevor der Dialog oeffnet
                await System.Threading.Tasks.Task.Delay(10);

                // Classes are sorted by their leading number and then by name, so "2a" comes
                // before "10a", which a plain string sort would reverse; names without leading
                // digits get 999 and come last.
                var dialog = new SelectClassesDialog(ViewModel.SchoolClasses
                    .OrderBy(sc => ExtractClassNumber(sc.Name))
                    .ThenBy(sc => sc.Name)
                    .ToList());
                dialog.Owner = Window.GetWindow(this);

                if (dialog.ShowDialog() == true)
                {
                    // Umfangreiche Arbeit im Hintergrund - zeige zuerst IsLoading an
                    ViewModel.LoadingMessage = "Laufzettel werden vorbereitet...";

                    var selectedClasses = dialog.GetSelectedClasses();

                    // With nothing selected, an info message is shown and the handler returns; the
                    // finally block still clears IsLoading.
                    if (selectedClasses.Count == 0)
                    {
                        DialogService.ShowInfo("Bitte wählen Sie mindestens eine Klasse aus.");
                        return;
                    }

                    // Sammle alle Schüler aus den ausgewählten Klassen
                    var selectedStudents = ViewModel.Students
                        .Where(s => selectedClasses.Contains(s.SchoolClass))
                        .ToList();

                    // The students are those whose SchoolClass equals one of the selected classes,
                    // and the route cards are built from them together with all offerings.
                    var printer = new RouteCardPrinter(ViewModel.Configuration, selectedStudents, ViewModel.Offerings, ViewModel.LicenceOwner);

                    // Kurze Verzögerung damit IsLoading sichtbar ist bevor das Preview-Fenster öffnet
                    await System.Threading.Tasks.Task.Delay(200);

                    var serviceProvider = (Application.Current as App)?.ServiceProvider;
                    // Route cards per class are previewed in landscape orientation, while the
                    // by-name variant below uses portrait.
                    var printPreview = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, serviceProvider);
                    printPreview.Owner = Window.GetWindow(this);
                    printPreview.Show();
                }
            }
            finally
            {
                // This runs on every exit path, including cancel, the empty-selection return and
                // exceptions, so the spinner is always turned off.
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Extrahiert die Zahl am Anfang eines Klassennamens für korrekte numerische Sortierung.
        /// Z.B. "10a" -> 10, "2. Klasse" -> 2, "3b" -> 3, "1. Klasse" -> 1
        /// </summary>
        private static int ExtractClassNumber(string className)
        {
            // Null, empty or whitespace names get 999 so they sort after every numbered class.
            if (string.IsNullOrWhiteSpace(className))
                return 999;

            // Extrahiere alle führenden Ziffern
            var digits = new string(className.TakeWhile(char.IsDigit).ToArray());

            // A name that does not start with a digit, such as "Klasse A", yields no digits and
            // also gets 999.
            if (string.IsNullOrEmpty(digits))
                return 999;

            // TryParse fails only when the leading digits exceed the int range, for example eleven
            // digits in a row, and that case also falls back to 999.
            if (int.TryParse(digits, out int number))
                return number;

            return 999;
        }

        /// <summary>
        /// Same flow as the per-class route cards, but students are picked individually and the
        /// preview is printed in portrait orientation.
        /// </summary>
        private async void RouteCardByNamePrintButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => SendDropDownButton.IsOpen = false, DispatcherPriority.Send);

            // IsLoading sofort auf true setzen und mit Delay fuer Repaint
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Schülerauswahl...";
            }

            try
            {

                // Kurze Verzoegerung damit der Spinner sichtbar wird bevor der Dialog oeffnet
                await System.Threading.Tasks.Task.Delay(10);

                // Erstelle StudentSelectionItems basierend auf AllStudents
                var orderedStudents = ViewModel.Students
                    .OrderBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .ToList();
                var studentSelectionItems = orderedStudents
                    .Select(s => new StudentSelectionItem
                    {
                        FirstName = s.FirstName,
                        LastName = s.LastName,
                        ClassName = s.SchoolClass?.Name ?? "",  // Klasse aus dem Student
                        IsSelected = false
                    })
                    .ToList();

                // The dialog receives students sorted by last name and then first name, all
                // initially unselected, with an empty class name when SchoolClass is null.
                var dialog = new SelectStudentsDialog(studentSelectionItems);
                dialog.Owner = Window.GetWindow(this);

                if (dialog.ShowDialog() == true)
                {
                    // Umfangreiche Arbeit im Hintergrund - zeige zuerst IsLoading an
                    ViewModel.LoadingMessage = "Laufzettel werden vorbereitet...";

                    // ToList takes a snapshot of the selection for the count check below.
                    var selectedStudents = dialog.SelectedStudents.ToList();

                    if (selectedStudents.Count == 0)
                    {
                        DialogService.ShowInfo("Bitte wählen Sie mindestens einen Schüler aus.");
                        return;
                    }

                    // Filter die AllStudents Liste basierend auf den ausgewählten StudentSelectionItems
                    // Zuordnung über die Position in orderedStudents, nicht über den Namen
                    var tickedStudents = orderedStudents.Where((s, i) => studentSelectionItems[i].IsSelected).ToList();
                    var selectedStudentEntities = ViewModel.Students
                        .Where(s => tickedStudents.Contains(s))
                        .ToList();

                    var printer = new RouteCardPrinter(ViewModel.Configuration, selectedStudentEntities, ViewModel.Offerings, ViewModel.LicenceOwner);

                    // Kurze Verzögerung damit IsLoading sichtbar ist bevor das Preview-Fenster öffnet
                    await System.Threading.Tasks.Task.Delay(200);

                    var serviceProvider = (Application.Current as App)?.ServiceProvider;
                    // Portrait orientation here, unlike the landscape per-class route cards.
                    var printPreview = new PrintPreviewWindow(printer, GTPOrientation.PORTRAIT, serviceProvider);
                    printPreview.Owner = Window.GetWindow(this);
                    printPreview.Show();
                }
            }
            finally
            {
                // Resets IsLoading on every exit path, matching the per-class handler.
                if (ViewModel != null)
                {
                    ViewModel.IsLoading = false;
                }
            }
        }
    }
}
