/*
 * Turns the print-menu entries into print previews of participant lists and parents' letters. Each
 * handler first closes the drop-down and switches on the view model's loading overlay. It then
 * builds a list of offerings or students from the view model, sometimes through a selection
 * dialog, and hands that list to a printer object. The printer opens in a non-modal
 * PrintPreviewWindow, taking the application's service provider. A finally block always clears
 * IsLoading again, whether the dialog is cancelled, the handler returns early or an exception is
 * thrown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Configuration;
using Microsoft.Web.WebView2.Core;
using GTP.Entities;
using GTP.Extensions;
using GTP.Notification;
using GTP.Printer;
using GTP.ViewModels;
using GTP.DialogWindows;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using System.Linq;
using GTP.Gui;
using GTP.Common;
using GTP.Services;
using GTP.Types;
using GTP.Utils;

namespace GTP.Views
{
    public partial class StudentView : UserControl
    {
        /// <summary>
        /// Lets staff tick any number of offerings, then prints one list covering every student who
        /// takes part in at least one of them.
        /// </summary>
        private async void OfferingListPrintButton_Click(object sender, RoutedEventArgs e)
        {
            // The handler already runs on the UI thread, so Invoke runs this at once,
            // synchronously. The drop-down is therefore closed before the modal dialog below
            // opens.
            Application.Current.Dispatcher.Invoke(() =>
            {
                SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Angebote werden geladen...";
            }
            try
            {
                // A short yield hands the UI thread back to the dispatcher, so the loading overlay
                // and its message can render before ShowDialog blocks.
                await Task.Delay(10);
                List<Offering> offerings = ViewModel.Offerings.ToList();
                // The dialog entries are ordered by day first, then type, then acronym. For
                // example, two offerings on the same day appear grouped by type, and acronyms
                // break ties within a type.
                var sortedOfferings = offerings
                    .OrderBy(o => o.Day)
                    .ThenBy(o => o.OfferingType)
                    .ThenBy(o => o.Acronym)
                    .ToList();
                // Each dialog row carries its Offering in Tag, so the selection can be mapped back
                // to the entity after the dialog closes. Every row starts unticked.
                var viewModels = sortedOfferings.Select(o => new Offering2ViewModel
                {
                    DisplayName = $"{o.Acronym} ({o.Day.GetDescription()}, {o.OfferingType.GetDescription()})",
                    Tag = o,
                    IsSelected = false
                }).ToList();
                var offeringDialog = new SelectMultipleOfferingsDialog(viewModels)
                {
                    Owner = Window.GetWindow(this),
                    Title = "Angebote für Angebotsliste auswählen"
                };
                // ShowDialog returns a nullable bool, so both false and null count as a cancel and
                // skip printing.
                if (offeringDialog.ShowDialog() == true)
                {
                    // The as-cast and the null filter drop any row whose Tag is not an Offering.
                    // If nothing was ticked, the list is empty, no student passes the filter
                    // below, and the printer receives two empty lists.
                    var selectedOfferings = offeringDialog.Offerings
                        .Where(o => o.IsSelected)
                        .Select(o => o.Tag as Offering)
                        .Where(o => o != null)
                        .ToList();
                    ViewModel.LoadingMessage = "Angebotsliste wird vorbereitet...";
                    // Offerings are matched by Id rather than by reference. For example, with
                    // offerings A and B ticked, a student who takes part only in B is included
                    // once, and a student in neither is left out.
                    var filteredStudents = ViewModel.Students
                        .Where(student =>
                        {
                            var studentOfferings = student.Participations
                                .Where(p => p.Offering != null)
                                .Select(p => p.Offering)
                                .ToList();
                            // Überprüfen, ob einer der ausgewählten Offerings in den Teilnahmen des Schülers enthalten ist
                            return selectedOfferings.Any(selectedOffering =>
                                studentOfferings.Any(studentOffering => studentOffering.Id == selectedOffering.Id)
                            );
                        })
                        .ToList();
                    // The printer gets the filtered students and exactly the ticked offerings, in
                    // dialog order.
                    var foListPrinter = new OfferingListPrinter(ViewModel.Configuration, filteredStudents, selectedOfferings, ViewModel.LicenceOwner);
                    // A second yield lets the changed loading message render before the preview
                    // window is built.
                    await Task.Delay(200);
                    // If the current Application is not an App, the as-cast yields null, and the
                    // preview window receives a null service provider.
                    IServiceProvider serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                    var previewWindow = new PrintPreviewWindow(foListPrinter, GTPOrientation.LANDSCAPE,serviceProvider)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    // Show does not block, so the handler continues into finally right after the
                    // window appears. The overlay is cleared while the preview stays open.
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
        /// <summary>
        /// Single-selection variant: one offering is chosen from a list, and only its participants
        /// are printed.
        /// </summary>
        private async void OfferingSingleListPrintButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Angebot wird ausgewählt...";
            }
            try
            {
                await Task.Delay(10);
                List<Offering> offerings = ViewModel.Offerings.ToList();
                // This dialog is ordered by type first, then day, then acronym, which differs from
                // the multi-selection dialog above.
                var sortedOfferings = offerings
                    .OrderBy(o => o.OfferingType)
                    .ThenBy(o => o.Day)
                    .ThenBy(o => o.Acronym)
                    .ToList();
                var offeringDialog = new SelectOfferingDialog(sortedOfferings)
                {
                    Owner = Window.GetWindow(this),
                    Title = "Angebot für Angebotsliste auswählen"
                };
                if (offeringDialog.ShowDialog() == true)
                {
                    Offering selectedOffering = offeringDialog.SelectedOffering;
                    // A confirmed dialog can still hand back no offering. In that case nothing is
                    // printed, but finally still clears the overlay.
                    if (selectedOffering != null)
                    {

                        ViewModel.LoadingMessage = "Angebotsliste wird vorbereitet...";
                        // A student qualifies when any non-null participation offering has the
                        // same Id as the chosen one. Participations without an offering are
                        // skipped.
                        var filteredStudents = ViewModel.Students
                           .Where(student => student.Participations
                               .Select(p => p.Offering)
                               .Where(offering => offering != null)
                               .Any(studentOffering => studentOffering.Id == selectedOffering.Id)
                           )
                           .ToList();
                        // The single offering is wrapped in an array because the printer takes a
                        // sequence of offerings.
                        var foListPrinter = new OfferingListPrinter(
                            ViewModel.Configuration,
                            filteredStudents,
                            new[] { selectedOffering },
                            ViewModel.LicenceOwner);
                        await Task.Delay(200);
                        IServiceProvider serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                        var previewWindow = new PrintPreviewWindow(foListPrinter, GTPOrientation.LANDSCAPE,serviceProvider)
                        {
                            Owner = Window.GetWindow(this)
                        };
                        previewWindow.Show();
                    }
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
        /// This handler and the four list handlers below skip the selection dialog. Each passes all
        /// students together with the offerings of one fixed OfferingType.
        /// </summary>
        private async void OfferingLunchListPrintButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Mittagessenliste wird vorbereitet...";
            }
            try
            {
                // A longer yield than in the dialog handlers, because nothing else gives the
                // overlay a chance to render before the printer is built.
                await Task.Delay(300);
                // The Where is lazy: the type filter is applied only when the printer enumerates
                // the offerings, and it reads the view model's collection at that moment.
                var foListPrinter = new OfferingListPrinter(
                    ViewModel.Configuration,
                    ViewModel.Students,
                    ViewModel.Offerings.Where(o => o.OfferingType == OfferingType.LUNCH),
                    ViewModel.LicenceOwner);
                await Task.Delay(200);
                IServiceProvider serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                var previewWindow = new PrintPreviewWindow(foListPrinter, GTPOrientation.LANDSCAPE,serviceProvider)
                {
                    Owner = Window.GetWindow(this)
                };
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
        /// <summary>
        /// Same flow as the lunch list, restricted to offerings of type AG.
        /// </summary>
        private async void OfferingAGListPrintButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "AG-Liste wird vorbereitet...";
            }
            try
            {
                await Task.Delay(300);
                var foListPrinter = new OfferingListPrinter(
                    ViewModel.Configuration,
                    ViewModel.Students,
                    ViewModel.Offerings.Where(o => o.OfferingType == OfferingType.AG),
                    ViewModel.LicenceOwner);
                await Task.Delay(200);
                IServiceProvider serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                var previewWindow = new PrintPreviewWindow(foListPrinter, GTPOrientation.LANDSCAPE,serviceProvider)
                {
                    Owner = Window.GetWindow(this)
                };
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
        /// <summary>
        /// Same flow, restricted to NURSERY_AGE_CARE offerings.
        /// </summary>
        private async void OfferingGroupUntlListPrintButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Betreuungsliste wird vorbereitet...";
            }
            try
            {
                await Task.Delay(300);
                var foListPrinter = new OfferingListPrinter(
                    ViewModel.Configuration,
                    ViewModel.Students,
                    ViewModel.Offerings.Where(o => o.OfferingType == OfferingType.GROUP_UNTIL_13),
                    ViewModel.LicenceOwner);
                await Task.Delay(200);
                IServiceProvider serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                var previewWindow = new PrintPreviewWindow(foListPrinter, GTPOrientation.LANDSCAPE,serviceProvider)
                {
                    Owner = Window.GetWindow(this)
                };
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
        /// <summary>
        /// Same flow, restricted to LEARNTIME offerings, printed with OfferingListPrinter.
        /// </summary>
        private async void OfferingLearntimeListPrintButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Lernzeitliste wird vorbereitet...";
            }
            try
            {
                await Task.Delay(300);
                var foListPrinter = new OfferingListPrinter(
                    ViewModel.Configuration,
                    ViewModel.Students,
                    ViewModel.Offerings.Where(o => o.OfferingType == OfferingType.LEARN_TIME),
                    ViewModel.LicenceOwner);
                await Task.Delay(200);
                IServiceProvider serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                var previewWindow = new PrintPreviewWindow(foListPrinter, GTPOrientation.LANDSCAPE,serviceProvider)
                {
                    Owner = Window.GetWindow(this)
                };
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
        /// <summary>
        /// Takes the same LEARNTIME offerings and students as the handler above, but hands them to
        /// OfferingList2Printer. This is the compact study-time list.
        /// </summary>
        private async void OfferingLearntimeList2PrintButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Lernzeitliste (kompakt) wird vorbereitet...";
            }
            try
            {
                await Task.Delay(300);
                var foListPrinter = new OfferingList2Printer(
                    ViewModel.Configuration,
                    ViewModel.Students,
                    ViewModel.Offerings.Where(o => o.OfferingType == OfferingType.LEARN_TIME),
                    ViewModel.LicenceOwner);
                await Task.Delay(200);
                IServiceProvider serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                var previewWindow = new PrintPreviewWindow(foListPrinter, GTPOrientation.LANDSCAPE,serviceProvider)
                {
                    Owner = Window.GetWindow(this)
                };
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
        /// <summary>
        /// Prints parents' letters for every student in the classes chosen in a dialog, passing
        /// false as the printer's last argument.
        /// </summary>
        private async void LetterToParentsClassPrintButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Klassenauswahl...";
            }
            try
            {
                await Task.Delay(10);
                // Classes are ordered by the value ExtractClassNumber derives from the name, and
                // the full name breaks ties between equal values.
                var sortedClasses = ViewModel.SchoolClasses
                        .OrderBy(sc => ExtractClassNumber(sc.Name))
                        .ThenBy(sc => sc.Name)
                        .ToList();
                SelectClassesDialog classesDialog = new SelectClassesDialog(sortedClasses)
                {
                    Owner = Window.GetWindow(this)
                };
                // Cancelling the dialog skips printing entirely. The empty-selection check below
                // only applies after a confirmation.
                if (classesDialog.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Elternbriefe werden vorbereitet...";
                    var selectedClasses = classesDialog.GetSelectedClasses();
                    // Confirming with no class ticked shows an info message and returns. The
                    // return still passes through finally, so the overlay is cleared.
                    if (selectedClasses.Count == 0)
                    {
                        DialogService.ShowInfo("Bitte wählen Sie mindestens eine Klasse aus.", Consts.APP_TITLE);
                        return;
                    }
                    // Contains relies on SchoolClass equality, so a student is included only if
                    // its SchoolClass matches one of the instances the dialog returns.
                    var filteredStudents = ViewModel.Students
                                       .Where(s => selectedClasses.Contains(s.SchoolClass))
                                       .ToList();
                    var letterToParentsPrinter = new LetterToParentsPrinter(
                       ViewModel.Configuration,
                       filteredStudents,
                       ViewModel.LicenceOwner,
                       false);
                    await Task.Delay(200);
                    IServiceProvider serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                    // Letters are previewed in portrait orientation, while all participant lists
                    // use landscape.
                    var previewWindow = new PrintPreviewWindow(letterToParentsPrinter, GTPOrientation.PORTRAIT, serviceProvider)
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
        /// <summary>
        /// Prints parents' letters for individually chosen students, passing true as the printer's
        /// last argument.
        /// </summary>
        private async void LetterToParentsNamePrintButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SendDropDownButton.IsOpen = false;
            }, DispatcherPriority.Send);
            if (ViewModel != null)
            {
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Schülerauswahl...";
            }
            try
            {
                await Task.Delay(10);
                // The selection items copy only first name, last name and class name; they are
                // mapped back through orderedStudents by position. They are sorted by last name,
                // then first name, and a student without a class gets an empty class name.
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
                // Dialog für Schülerauswahl öffnen
                SelectStudentsDialog studentsDialog = new SelectStudentsDialog(
                    allStudents,
                    "Schülerauswahl für Elternbriefe",
                    "Bitte wählen Sie die Schüler aus, für die Elternbriefe gedruckt werden sollen:")
                {
                    Owner = Window.GetWindow(this)
                };
                // As with the class dialog, a cancel prints nothing and leaves only the finally
                // block to run.
                if (studentsDialog.ShowDialog() == true)
                {
                    ViewModel.LoadingMessage = "Elternbriefe werden vorbereitet...";
                    var selectedStudents = studentsDialog.SelectedStudents.ToList();
                    // An empty selection shows an info message and returns before any printer is
                    // created.
                    if (selectedStudents.Count == 0)
                    {
                        DialogService.ShowInfo("Bitte wählen Sie mindestens einen Schüler aus.", Consts.APP_TITLE);
                        return;
                    }
                    // Selected items are mapped back to students by position, not by name, so
                    // of two students both named Anna Schmidt only the ticked one gets a letter.
                    var tickedStudents = orderedStudents.Where((s, i) => allStudents[i].IsSelected).ToList();
                    var filteredStudents = ViewModel.Students
                                       .Where(s => tickedStudents.Contains(s))
                                       .ToList();
                    // The printer receives the students in their order in the view model, not in
                    // the alphabetical order shown in the dialog.
                    var letterToParentsPrinter = new LetterToParentsPrinter(
                       ViewModel.Configuration,
                       filteredStudents,
                       ViewModel.LicenceOwner,
                       true);
                    await Task.Delay(200);
                    IServiceProvider serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
                    var previewWindow = new PrintPreviewWindow(letterToParentsPrinter, GTPOrientation.PORTRAIT, serviceProvider)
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
    }
}
