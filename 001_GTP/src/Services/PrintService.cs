/*
 * Opens a print preview for each report the application prints. Every public method follows the
 * same path. It logs the start, builds a specific AbstractPrinter from the passed configuration,
 * data and licence owner, hands it to ShowPrintPreviewWindow with a fixed or given orientation,
 * and logs success. ShowPrintPreviewWindow creates a PrintPreviewWindow with the injected service
 * provider, gives it an owner window and shows it without blocking, so each method returns while
 * the preview is still open. Any exception from building the printer or opening the window is
 * logged and shown as an error dialog, and none reaches the caller.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using GTP.Entities;
using GTP.Printer;
using GTP.DialogWindows;
using Telerik.Windows;
using Telerik.Windows.Controls;
using System.Windows;
using GTP.Types;
using GTP.Config;
using GTP.Utils;

namespace GTP.Services
{
    /// <summary>
    /// Implements IPrintService. Apart from the logger and the service provider it keeps no state,
    /// so every call builds a new printer and a new preview window.
    /// </summary>
    public class PrintService : IPrintService
    {
        private readonly ILogger<PrintService> _logger;
        /// <summary>
        /// Not used for printing here. It is passed unchanged to every PrintPreviewWindow.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public PrintService(ILogger<PrintService> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Druckt die Vollzeit-Übersicht mit allen übergebenen Tabellen in einem kombinierten Druck.
        /// </summary>
        public void PrintFullTimeOverview(RadGridView learntimeTable, RadGridView agGroupTable, RadGridView lunchTable, RadGridView groupTable, Report report, Configuration configuration, string licenceOwner)
        {
            // Each method catches its own errors, so a failed report shows a dialog instead of an
            // exception propagating into the calling view.
            try
            {
                _logger.LogInformation("Starting FullTimeOverview print");
                
                // The four grids are forwarded in learning time, AG, lunch and group order.
                // Swapping arguments would compile without error, because all four are
                // RadGridView.
                var printer = new FullTimeOverviewPrinter(
                    configuration,
                    learntimeTable, agGroupTable, lunchTable, groupTable,
                    report, licenceOwner);
                    
                // Portrait, like the class and offering lists and the parent letters. The other
                // overviews use landscape.
                ShowPrintPreviewWindow(printer, GTPOrientation.PORTRAIT);
                // Success here means the preview window opened; nothing has been sent to a printer
                // at this point.
                _logger.LogInformation("FullTimeOverview print dialog opened successfully");
                
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing FullTimeOverview");
                // The German report name is followed by the exception message on a new line, under
                // the title Druckfehler.
                DialogService.ShowError($"Fehler beim Drucken der Vollzeit-Übersicht:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Druckt die Ganztagsverteilung-Übersicht
        /// </summary>
        public void PrintFulltimeStudentCountOverview(RadGridView fulltimeStudentCountGridView, Report report, Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting FulltimeStudentCountOverview print");
                
                // Built from a single grid plus the shared report, configuration and licence
                // owner.
                var printer = new FulltimeStudentCountPrinter(
                    configuration, fulltimeStudentCountGridView, report, licenceOwner);
                    
                // Landscape is fixed here, not chosen by the caller.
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
        /// Druckt die Ganztags-Übersicht.
        /// </summary>
        public void PrintOverview(List<GTP.Entities.Student> students, List<GTP.Entities.Offering> offerings, Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting Overview print");
                
                // Built from entity lists rather than a grid view, with students and offerings
                // passed as separate lists.
                var printer = new OverviewPrinter(configuration, students, offerings, licenceOwner);
                
                // Landscape, like the other class and distribution overviews.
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
        /// Druckt die Übersicht der Ganztagsklassen
        /// </summary>
        public void PrintFulltimeClassOverview(RadGridView fulltimeClassOverviewGridView, Report report, Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting FulltimeClassOverview print");
                
                var printer = new FulltimeClassOverviewPrinter(
                    configuration, report, licenceOwner);
                    
                // Landscape, matching the detailed class overview below.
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
        /// Druckt die detaillierte Übersicht der Ganztagsklassen
        /// </summary>
        public void PrintFulltimeClassOverviewDetailed(RadGridView fulltimeClassOverviewDetailedGridView, Report report, Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting FulltimeClassOverviewDetailed print");

                var printer = new FulltimeClassOverviewDetailedPrinter(
                    configuration, report, licenceOwner);

                // Landscape is fixed, as for the non-detailed variant.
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
        /// Druckt ein GridView mit allen übergebenen Parametern.
        /// </summary>
        public void PrintGridView(RadGridView gridView, string heading, string subHeading, bool fullWidth, GTPOrientation orientation, Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting GridView print for {Heading}", heading);

                // fullWidth, heading and sub-heading are forwarded unchanged to GridViewPrinter.
                var printer = new GridViewPrinter(configuration, gridView, licenceOwner, heading, subHeading, fullWidth);
                // This is the only method whose orientation comes from the caller; all others pass
                // a fixed value.
                ShowPrintPreviewWindow(printer, orientation);
                _logger.LogInformation("GridView print dialog opened successfully for {Heading}", heading);
            }
            catch (Exception ex)
            {
                // The heading appears in the log entry and in the error text, so a failure can be
                // traced to the report that caused it.
                _logger.LogError(ex, "Error printing GridView for {Heading}", heading);
                // For a heading such as Klassen, the dialog reads: Fehler beim Drucken von
                // 'Klassen': followed by the exception message.
                DialogService.ShowError($"Fehler beim Drucken von '{heading}':\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Druckt eine Schülerliste (Klassenliste)
        /// </summary>
        public void PrintClassList(RadGridView gridView, Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting ClassList print");
                
                var printer = new ClassListPrinter(configuration, gridView, licenceOwner);
                // Portrait, as for the offering lists and the parent letters.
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
        /// Druckt eine Angebotsliste
        /// </summary>
        public void PrintOfferingList(IEnumerable<GTP.Entities.Student> students, IEnumerable<GTP.Entities.Offering> offerings, Configuration configuration, string licenceOwner, bool detailedVersion = false)
        {
            try
            {
                _logger.LogInformation("Starting OfferingList print (detailed: {Detailed})", detailedVersion);
                
                // Declared as the common base type, so either list variant takes the same preview
                // path below.
                AbstractPrinter printer;
                // detailedVersion chooses between two printer types that take identical arguments.
                // False, the default, gives the plain list.
                if (detailedVersion)
                {
                    printer = new OfferingList2Printer(configuration, students, offerings, licenceOwner);
                }
                else
                {
                    printer = new OfferingListPrinter(configuration, students, offerings, licenceOwner);
                }
                    
                // Both list variants are previewed in portrait.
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
        /// Druckt Laufkarten für Schüler
        /// </summary>
        public void PrintRouteCards(IEnumerable<GTP.Entities.Student> students, IEnumerable<GTP.Entities.Offering> offerings, Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting RouteCards print");

                // Takes students and offerings like the offering lists, but is previewed in
                // landscape.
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
        /// Druckt Elternbriefe
        /// </summary>
        public void PrintLettersToParents(IEnumerable<GTP.Entities.Student> students, Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting LettersToParents print");

                // The letters need only the students and no offering list.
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
        /// Druckt den Ganztagsstundenplan
        /// </summary>
        public void PrintGanztagsStundenplan(List<GTP.Entities.Offering> offerings, List<GTP.Entities.Teacher> teachers, Configuration configuration, string licenceOwner)
        {
            try
            {
                _logger.LogInformation("Starting GanztagsStundenplan print");

                // The only report here built from teachers as well as offerings.
                var printer = new FulldaySchedulePrinter(configuration, offerings, teachers, licenceOwner);
                ShowPrintPreviewWindow(printer, GTPOrientation.LANDSCAPE);
                _logger.LogInformation("GanztagsStundenplan print completed successfully");
                
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error printing GanztagsStundenplan");
                DialogService.ShowError($"Fehler beim Drucken des Ganztags-Stundenplans:\n{ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Zeigt das PrintPreviewWindow an
        /// </summary>
        private void ShowPrintPreviewWindow(AbstractPrinter printer, GTPOrientation orientation)
        {
            try
            {
                _logger.LogDebug("Opening PrintPreviewWindow");

                // The window receives the printer, the orientation and the service provider in
                // that order.
                var printPreviewWindow = new PrintPreviewWindow(printer, orientation, _serviceProvider);
                // In WPF, an owned window stays above its owner and is closed when the owner
                // closes.
                printPreviewWindow.Owner = WindowHelper.GetSafeOwner();
                // Show does not block, unlike ShowDialog. The print method therefore returns at
                // once, and the rest of the application stays usable while the preview is open.
                printPreviewWindow.Show();
                
                _logger.LogDebug("PrintPreviewWindow opened successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error opening PrintPreviewWindow");
                // Rethrown after logging so the calling print method shows its report-specific
                // error dialog. As a result, the same error is logged twice.
                throw;
            }
        }
    }
}
