/*
 * Turns each report request into a printer object and opens it in a print preview window. Every
 * public Print method follows the same path: log the start, build a concrete AbstractPrinter
 * subclass from the grids, entity lists, report and configuration it was given, then hand it to
 * ShowPrintPreviewWindow with a page orientation. That helper logs any failure and rethrows it.
 * The calling Print method's catch then logs it a second time and shows an error dialog, so the
 * exception never reaches the UI code that called the service. The only state held is the logger
 * and the service provider, which is passed on to each preview window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using GTP.Config;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Printer;
using GTP.Utils;
using Microsoft.Extensions.Logging;
using Telerik.Windows.Controls;

namespace GTP.Services
{
    /// <summary>
    /// Holds no state per print, so one instance can serve repeated requests; each call creates its
    /// own printer and its own window.
    /// </summary>
    public class PrintService : IPrintService
    {
        private readonly ILogger<PrintService> _logger;
        /// <summary>
        /// Not resolved here; it is only forwarded to PrintPreviewWindow.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public PrintService(ILogger<PrintService> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Combines four grid views and the report into one portrait printout.
        /// </summary>
        public void PrintFullTimeOverview(RadGridView learntimeTable, RadGridView agGroupTable, RadGridView lunchTable,
            RadGridView groupTable, Report report, Configuration configuration, string licenceOwner)
        {
            // The try also covers the printer constructor, so a failure while building the layout
            // ends in the same error dialog as a failure while opening the window.
            try
            {
                _logger.LogInformation("Starting FullTimeOverview print");

                var printer = new FullTimeOverviewPrinter(configuration, learntimeTable, agGroupTable, lunchTable,
                    groupTable, report, licenceOwner);
                ShowPrintPreviewWindow(printer, GTPOrientation.PORTRAIT);

                // The preview is shown without waiting for it to close, so this entry means the
                // window appeared, not that a page was printed.
                _logger.LogInformation("FullTimeOverview print dialog opened successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing FullTimeOverview");
                // The exception message follows a line break inside the dialog text. A window
                // failure has been logged twice by this point, once in the helper and once above.
                DialogService.ShowError($"Fehler beim Drucken der Vollzeit-Übersicht:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Same flow as the full-time overview, but this report is laid out in landscape.
        /// </summary>
        public void PrintFulltimeStudentCountOverview(RadGridView fulltimeStudentCountGridView, Report report,
            Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting FulltimeStudentCountOverview print");

                var printer = new FulltimeStudentCountPrinter(configuration, fulltimeStudentCountGridView, report,
                    licenceOwner);
                ShowPrintPreviewWindow(printer, GTPOrientation.LANDSCAPE);

                _logger.LogInformation("FulltimeStudentCountOverview print dialog opened successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing FulltimeStudentCountOverview");
                DialogService.ShowError($"Fehler beim Drucken der Ganztagsverteilung:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// The printer is built from entity lists rather than from a grid view.
        /// </summary>
        public void PrintOverview(List<Student> students, List<Offering> offerings, Configuration configuration,
            string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting Overview print");

                var printer = new OverviewPrinter(configuration, students, offerings, licenceOwner);
                ShowPrintPreviewWindow(printer, GTPOrientation.LANDSCAPE);

                _logger.LogInformation("Overview print dialog opened successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing Overview");
                DialogService.ShowError($"Fehler beim Drucken der Ganztagsübersicht:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Class distribution built from the report, printed in landscape.
        /// </summary>
        public void PrintFulltimeClassOverview(RadGridView fulltimeClassOverviewGridView, Report report,
            Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting FulltimeClassOverview print");

                var printer = new FulltimeClassOverviewPrinter(configuration, report, licenceOwner);
                ShowPrintPreviewWindow(printer, GTPOrientation.LANDSCAPE);

                _logger.LogInformation("FulltimeClassOverview print dialog opened successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing FulltimeClassOverview");
                DialogService.ShowError($"Fehler beim Drucken der Klassenverteilung:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Detailed form of the class overview, with the same landscape orientation.
        /// </summary>
        public void PrintFulltimeClassOverviewDetailed(RadGridView fulltimeClassOverviewDetailedGridView, Report report,
            Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting FulltimeClassOverviewDetailed print");

                var printer = new FulltimeClassOverviewDetailedPrinter(configuration, report, licenceOwner);
                ShowPrintPreviewWindow(printer, GTPOrientation.LANDSCAPE);

                _logger.LogInformation("FulltimeClassOverviewDetailed print dialog opened successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing FulltimeClassOverviewDetailed");
                DialogService.ShowError($"Fehler beim Drucken der detaillierten Klassenverteilung:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// The generic path for any grid. The caller supplies headings, the width mode and the
        /// orientation, so this is the one method where the page orientation is not fixed. The
        /// heading is also used in the log entries and in the error text.
        /// </summary>
        public void PrintGridView(RadGridView gridView, string heading, string subHeading, bool fullWidth,
            GTPOrientation orientation, Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting GridView print for {Heading}", heading);

                var printer = new GridViewPrinter(configuration, gridView, licenceOwner, heading, subHeading, fullWidth);
                ShowPrintPreviewWindow(printer, orientation);

                _logger.LogInformation("GridView print dialog opened successfully for {Heading}", heading);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing GridView for {Heading}", heading);
                // A null heading becomes an empty string inside the interpolated message, giving
                // empty quotes in the dialog.
                DialogService.ShowError($"Fehler beim Drucken von '{heading}':\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Class list from a single grid, printed in portrait.
        /// </summary>
        public void PrintClassList(RadGridView gridView, Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting ClassList print");

                var printer = new ClassListPrinter(configuration, gridView, licenceOwner);
                ShowPrintPreviewWindow(printer, GTPOrientation.PORTRAIT);

                _logger.LogInformation("ClassList print dialog opened successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing ClassList");
                DialogService.ShowError($"Fehler beim Drucken der Klassenliste:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// detailedVersion defaults to false. A call without the flag creates OfferingListPrinter;
        /// passing true selects OfferingList2Printer. Both print in portrait.
        /// </summary>
        public void PrintOfferingList(IEnumerable<Student> students, IEnumerable<Offering> offerings,
            Configuration configuration, string licenceOwner, bool detailedVersion = false)
        {
            try
            {
                _logger.LogInformation("Starting OfferingList print (detailed: {Detailed})", detailedVersion);

                // Declared as the base type so both branches share the single preview call below.
                AbstractPrinter printer;
                if (detailedVersion)
                {
                    printer = new OfferingList2Printer(configuration, students, offerings, licenceOwner);
                }
                else
                {
                    printer = new OfferingListPrinter(configuration, students, offerings, licenceOwner);
                }

                ShowPrintPreviewWindow(printer, GTPOrientation.PORTRAIT);

                _logger.LogInformation("OfferingList print dialog opened successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing OfferingList");
                DialogService.ShowError($"Fehler beim Drucken der Angebotsliste:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Route cards from students and offerings, printed in landscape.
        /// </summary>
        public void PrintRouteCards(IEnumerable<Student> students, IEnumerable<Offering> offerings,
            Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting RouteCards print");

                var printer = new RouteCardPrinter(configuration, students, offerings, licenceOwner);
                ShowPrintPreviewWindow(printer, GTPOrientation.LANDSCAPE);

                _logger.LogInformation("RouteCards print dialog opened successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing RouteCards");
                DialogService.ShowError($"Fehler beim Drucken der Laufkarten:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Needs only the students; letters are printed in portrait.
        /// </summary>
        public void PrintLettersToParents(IEnumerable<Student> students, Configuration configuration,
            string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting LettersToParents print");

                var printer = new LetterToParentsPrinter(configuration, students, licenceOwner);
                ShowPrintPreviewWindow(printer, GTPOrientation.PORTRAIT);

                _logger.LogInformation("LettersToParents print dialog opened successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing LettersToParents");
                DialogService.ShowError($"Fehler beim Drucken der Elternbriefe:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Built from offering and teacher lists and printed in landscape.
        /// </summary>
        public void PrintGanztagsStundenplan(List<Offering> offerings, List<Teacher> teachers,
            Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting GanztagsStundenplan print");

                var printer = new FulldaySchedulePrinter(configuration, offerings, teachers, licenceOwner);
                ShowPrintPreviewWindow(printer, GTPOrientation.LANDSCAPE);

                // Like the other success entries, this is written as soon as the non-modal preview
                // is shown.
                _logger.LogInformation("GanztagsStundenplan print completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing GanztagsStundenplan");
                DialogService.ShowError($"Fehler beim Drucken des Ganztags-Stundenplans:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Zentrale Methode zum Anzeigen des PrintPreviewWindow
        /// </summary>
        private void ShowPrintPreviewWindow(AbstractPrinter printer, GTPOrientation orientation)
        {
            // This helper is the one place where a preview window is created, so owner,
            // orientation and service provider are handled the same way for every report.
            try
            {
                _logger.LogDebug("Opening PrintPreviewWindow");

                // Owner is set in the initializer, before Show. In WPF this ties the preview to
                // the owner window, so it stays above that window and is minimized with it.
                var printPreviewWindow = new PrintPreviewWindow(printer, orientation, _serviceProvider)
                {
                    Owner = WindowHelper.GetSafeOwner()
                };
                // Show returns right away. Errors raised later, while the user works in the
                // preview, are not caught here or in the calling Print method.
                printPreviewWindow.Show();

                _logger.LogDebug("PrintPreviewWindow opened successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error opening PrintPreviewWindow");
                // A bare throw keeps the original stack trace and hands the exception to the
                // calling Print method, which shows the dialog. Swallowing it here would leave the
                // user with no error message.
                throw;
            }
        }
    }
}
