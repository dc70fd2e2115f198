/*
 * Builds a print preview for a document produced by an AbstractPrinter, shows it as a PDF, and
 * offers orientation switching, page navigation, PDF export and printing. The constructor shows a
 * loading state and starts InitializeAsync, which calls GeneratePdfStreamAsync: that gets a
 * MigraDoc document from the printer on the UI thread, renders a clone to a PDF stream on a worker
 * thread, and adds watermark frames when an evaluation licence is active. LoadDocumentIntoViewer
 * imports that stream into DocViewer, UpdateTotalPages syncs the page counters, and
 * HideLoadingState re-enables the controls. One MigraDoc document per orientation is cached in
 * fields and reused by the export and print handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf;
using FontAwesome6;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using GTP.Printer;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Media;
using GTP.Extensions;
using Telerik.Windows.Documents.Fixed.Model;
using GTP.Services;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Interaktionslogik für PrintPreviewWindow.xaml
    /// </summary>
    public partial class PrintPreviewWindow : Window
    {
        /// <summary>
        /// Source of the MigraDoc documents; Print is called at most once per orientation because
        /// its result is cached below.
        /// </summary>
        private AbstractPrinter printer;
        /// <summary>
        /// Passed to every licence check; falls back to the application's service provider when the
        /// caller supplies none.
        /// </summary>
        private IServiceProvider? serviceProvider;
        /// <summary>
        /// Cached landscape document, filled on first request in GeneratePdfStreamAsync and reused
        /// by PdfButton_Click and PrintButton_Click; it stays null until that orientation has been
        /// previewed.
        /// </summary>
        private Document? documentLandscape;
        /// <summary>
        /// Cached portrait document, with the same lifetime rules as the landscape cache.
        /// </summary>
        private Document? documentPortrait;
        /// <summary>
        /// Mirrors DocViewer.CurrentPageNumber for the page text box; UpdateTotalPages and
        /// UpdateCurrentPage overwrite the initial 1.
        /// </summary>
        private int currentPage = 1;
        /// <summary>
        /// Upper bound for the next, last and typed-page navigation; stays 0 while no document is
        /// loaded.
        /// </summary>
        private int totalPages;
        /// <summary>
        /// Blocks OrientationComboBox_SelectionChanged until the first HideLoadingState, so setting
        /// SelectedIndex in the constructor does not start a second PDF generation.
        /// </summary>
        private bool isInitializing = true;

        /// <summary>
        /// Work is ordered: controls must exist (InitializeComponent) before the combo box, buttons
        /// and viewer are touched, and the loading state must be shown before the async load
        /// starts. The constructor returns before the preview is ready.
        /// </summary>
        public PrintPreviewWindow(AbstractPrinter printer, GTPOrientation defaultOrientation, IServiceProvider? serviceProvider = null)
        {
            this.printer = printer;
            // An explicitly passed provider wins; otherwise the provider comes from the running
            // App, and it stays null if Application.Current is not an App.
            this.serviceProvider = serviceProvider ?? (Application.Current as App)?.ServiceProvider;
            InitializeComponent();

            // Initialize title bar theme
            this.ApplyThemeTitleBar();

            // Set initial orientation
            if (defaultOrientation == GTPOrientation.LANDSCAPE)
            {
                // Index 0 is used for landscape and index 1 for portrait; IsLandscapeSelected
                // later reads the selected item back to pick the cached document.
                OrientationComboBox.SelectedIndex = 0;
            }
            else
            {
                OrientationComboBox.SelectedIndex = 1;
            }

            // Check if this is an evaluation license and disable PDF/Print buttons
            CheckLicenseAndUpdateUI();

            // Zeige Lade-Indikator
            ShowLoadingState();

            // Event-Handler für Seitenwechsel im Dokumentenbetrachter
            DocViewer.CurrentPageChanged += DocViewer_CurrentPageChanged;

            // Lade das PDF asynchron
            _ = InitializeAsync(defaultOrientation);
        }

        /// <summary>
        /// Sets enabled state, tooltip and opacity of the PDF and print buttons from the licence.
        /// ShowLoadingState disables both buttons again right after, and HideLoadingState sets
        /// their enabled state once more, so the tooltip and opacity are what last from here.
        /// </summary>
        private void CheckLicenseAndUpdateUI()
        {
            // If the licence check throws, the buttons keep the state they were given in the
            // window markup.
            try
            {
                if (Utils.LicenceTester.IsEvaluationLicenseActive(serviceProvider))
                {
                    // Disable PDF export button for evaluation version
                    PdfButton.IsEnabled = false;
                    PrintButton.IsEnabled = false;
                    PdfButton.ToolTip = "PDF-Export ist in der Testversion nicht verfügbar";
                    PrintButton.ToolTip = "Drucken ist in der Testversion nicht verfügbar";

                    // Make buttons visually distinct
                    PdfButton.Opacity = 0.5;
                    PrintButton.Opacity = 0.5;

                    // No watermark overlay needed - watermark will be added to PDF content
                }
                else
                {
                    // Reset tooltips and opacity for full license
                    PdfButton.ToolTip = "Als PDF speichern";
                    PrintButton.ToolTip = "Drucken";
                    PdfButton.Opacity = 1.0;
                    PrintButton.Opacity = 1.0;
                }
            }
            catch (Exception)
            {
                // Ignore errors in license checking
            }
        }

        /// <summary>
        /// Replaces the viewer content with the PDF in the stream, or clears it when the stream is
        /// null, which happens when the printer returned no document.
        /// </summary>
        private void LoadDocumentIntoViewer(MemoryStream pdfStream)
        {
            if (pdfStream == null)
            {
                DocViewer.Document = null;
                return;
            }

            // Rewinds the stream so the import reads from the first byte even if it was written or
            // read before.
            pdfStream.Position = 0;

            try
            {
                // PDF-Daten in RadFixedDocument konvertieren
                var pdfFormatProvider = new PdfFormatProvider();
                // Converts the PDF bytes into a RadFixedDocument, with a 30 second time limit for
                // the import.
                DocViewer.Document = pdfFormatProvider.Import(pdfStream, TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                DialogService.ShowError($"Fehler beim Laden des Dokuments in den Viewer: {ex.Message}", this);
                // On a failed import the viewer is left empty, so UpdateTotalPages then reports 0
                // pages.
                DocViewer.Document = null;
            }
        }

        /// <summary>
        /// Must run after LoadDocumentIntoViewer; it reads the page count and current page from the
        /// viewer and writes both the fields and the text controls.
        /// </summary>
        private void UpdateTotalPages()
        {
            if (DocViewer.Document != null)
            {
                // totalPages is what later bounds NextPageButton_Click, LastPageButton_Click and
                // typed page numbers.
                totalPages = DocViewer.Document.Pages.Count;
                PageCountTextBlock.Text = totalPages.ToString();
                currentPage = DocViewer.CurrentPageNumber;
                CurrentPageTextBox.Text = currentPage.ToString();
            }
            else
            {
                // With no document, both counters and both text fields show 0.
                totalPages = 0;
                PageCountTextBlock.Text = "0";
                currentPage = 0;
                CurrentPageTextBox.Text = "0";
            }
        }

        /// <summary>
        /// Generiert PDF asynchron und verhindert UI-Blocking
        /// </summary>
        private async Task<MemoryStream?> GeneratePdfStreamAsync(GTPOrientation orientation)
        {
            // ViewModel-Zugriff auf UI-Thread ausführen
            Document? migraDoc = null;
            // The printer's Print call runs on the UI thread through the Dispatcher; the lambda
            // fills migraDoc and may fill one of the two cache fields as a side effect.
            await Dispatcher.InvokeAsync(() =>
            {
                if (orientation == GTPOrientation.LANDSCAPE)
                {
                    // Print is called only when this orientation has no cached document yet; later
                    // switches back reuse it.
                    if (documentLandscape == null)
                    {
                        documentLandscape = printer.Print(GTPOrientation.LANDSCAPE);
                    }
                    migraDoc = documentLandscape;
                }
                else
                {
                    if (documentPortrait == null)
                    {
                        documentPortrait = printer.Print(GTPOrientation.PORTRAIT);
                    }
                    migraDoc = documentPortrait;
                }
            });

            // A null from the printer ends the work here, and callers then pass null to
            // LoadDocumentIntoViewer.
            if (migraDoc == null)
            {
                // Returning null is not an error; no exception reaches the caller's catch block.
                return null;
            }

            // PDF-Generierung in Background-Thread
            return await Task.Run(() =>
            {
                // Clone document to avoid threading issues
                var clonedDoc = migraDoc.Clone();

                // Check license and add watermark if needed
                if (Utils.LicenceTester.IsEvaluationLicenseActive(serviceProvider))
                {
                    // The watermark is added to the clone only, so the cached document stays
                    // without watermark frames and can be rendered again without piling up frames.
                    AddWatermarkToDocument(clonedDoc);
                }

                var pdfRenderer = new PdfDocumentRenderer { Document = clonedDoc };
                // Rendering lays out the whole document; this is the expensive step that Task.Run
                // keeps off the UI thread.
                pdfRenderer.RenderDocument();

                var pdfStream = new MemoryStream();
                // The false argument leaves the stream open so it can be handed back to the
                // caller.
                pdfRenderer.PdfDocument.Save(pdfStream, false);
                // Rewound so a reader starts at the beginning; LoadDocumentIntoViewer rewinds it
                // again anyway.
                pdfStream.Position = 0;

                // The caller resumes on the UI thread, because the awaits in this method and in
                // its callers keep the WPF synchronization context.
                return pdfStream;
            });
        }

        /// <summary>
        /// Adds sophisticated watermark to all pages of the document for evaluation version
        /// </summary>
        private void AddWatermarkToDocument(Document document)
        {
            // Any exception while adding frames is swallowed, so a document with no watermark or
            // only some of it is still rendered.
            try
            {
                // Add watermark to each section
                foreach (Section section in document.Sections)
                {
                    // Header watermark - top right
                    var headerTextFrame = section.Headers.Primary.AddTextFrame();
                    // Both anchors are the page, so Left and Top below are measured from the page
                    // edge, not from the margins or the header area.
                    headerTextFrame.RelativeHorizontal = MigraDoc.DocumentObjectModel.Shapes.RelativeHorizontal.Page;
                    headerTextFrame.RelativeVertical = MigraDoc.DocumentObjectModel.Shapes.RelativeVertical.Page;
                    // With Left 15 cm and Width 4 cm the frame's right edge sits at 19 cm from the
                    // left edge of the page.
                    headerTextFrame.Left = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(15); // Right side
                    headerTextFrame.Top = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);   // Top
                    headerTextFrame.Width = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4);
                    headerTextFrame.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
                    // WrapStyle.Through lets body text flow under the frame instead of being
                    // pushed aside.
                    headerTextFrame.WrapFormat.Style = MigraDoc.DocumentObjectModel.Shapes.WrapStyle.Through;

                    var headerParagraph = headerTextFrame.AddParagraph("TESTVERSION");
                    headerParagraph.Format.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(12);
                    headerParagraph.Format.Font.Bold = true;
                    headerParagraph.Format.Font.Color = MigraDoc.DocumentObjectModel.Color.FromRgb(200, 50, 50);
                    headerParagraph.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;

                    // Central watermark - diagonal across the page
                    var watermarkTextFrame = section.Headers.Primary.AddTextFrame();
                    watermarkTextFrame.RelativeHorizontal = MigraDoc.DocumentObjectModel.Shapes.RelativeHorizontal.Page;
                    watermarkTextFrame.RelativeVertical = MigraDoc.DocumentObjectModel.Shapes.RelativeVertical.Page;
                    // Only the horizontal position is centred; the vertical position is a fixed 12
                    // cm from the top edge, independent of orientation.
                    watermarkTextFrame.Left = MigraDoc.DocumentObjectModel.Shapes.ShapePosition.Center;
                    watermarkTextFrame.Top = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(12); // Center vertically
                    watermarkTextFrame.Width = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(10);
                    watermarkTextFrame.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(3);
                    watermarkTextFrame.WrapFormat.Style = MigraDoc.DocumentObjectModel.Shapes.WrapStyle.Through;

                    var watermarkParagraph = watermarkTextFrame.AddParagraph("TESTVERSION");
                    watermarkParagraph.Format.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(36);
                    watermarkParagraph.Format.Font.Bold = true;
                    watermarkParagraph.Format.Font.Color = MigraDoc.DocumentObjectModel.Color.FromRgb(255, 180, 180); // Very light red
                    watermarkParagraph.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;

                    // Footer watermark - bottom center
                    var footerTextFrame = section.Footers.Primary.AddTextFrame();
                    footerTextFrame.RelativeHorizontal = MigraDoc.DocumentObjectModel.Shapes.RelativeHorizontal.Page;
                    footerTextFrame.RelativeVertical = MigraDoc.DocumentObjectModel.Shapes.RelativeVertical.Page;
                    footerTextFrame.Left = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);   // Left margin
                    footerTextFrame.Top = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(27);   // Bottom
                    footerTextFrame.Width = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(18);
                    footerTextFrame.Height = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
                    footerTextFrame.WrapFormat.Style = MigraDoc.DocumentObjectModel.Shapes.WrapStyle.Through;

                    var footerParagraph = footerTextFrame.AddParagraph("🧪 Evaluierungsversion - Nicht für den Produktiveinsatz");
                    footerParagraph.Format.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(9);
                    footerParagraph.Format.Font.Color = MigraDoc.DocumentObjectModel.Color.FromRgb(150, 50, 50);
                    footerParagraph.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left;
                }
            }
            catch (Exception)
            {
                // Ignore watermark errors to not break PDF generation
            }
        }
        
        /// <summary>
        /// Synchrone Variante von GeneratePdfStreamAsync
        /// </summary>
        [Obsolete("Use GeneratePdfStreamAsync instead. This method may not complete synchronously.")]
        private MemoryStream GeneratePdfStream(GTPOrientation orientation)
        {
            // Blocks on the async version; the Dispatcher.InvokeAsync inside needs the UI thread,
            // so calling this on the UI thread waits for work that needs that same thread.
            return GeneratePdfStreamAsync(orientation).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Renders the given cached document to PDF before the file dialog is shown, so a cancelled
        /// dialog discards finished work.
        /// </summary>
        private void SavePdf(Document? document)
        {
            // Null means the selected orientation was never generated or the printer returned
            // nothing.
            if (document == null)
            {
                // Only an info message is shown; no exception reaches the caller.
                DialogService.ShowInfo("Kein Dokument zum Speichern vorhanden.", this);
                return;
            }

            // PDF erstellen
            var clonedDoc = document.Clone();

            // Check license and add watermark if needed
            if (Utils.LicenceTester.IsEvaluationLicenseActive(serviceProvider))
            {
                // As in GeneratePdfStreamAsync, only the clone receives the watermark, so the
                // cache stays unchanged.
                AddWatermarkToDocument(clonedDoc);
            }

            var pdfRenderer = new PdfDocumentRenderer { Document = clonedDoc };
            pdfRenderer.RenderDocument();

            // Used both as the default extension and inside the filter pattern, so the first
            // filter entry matches *.pdf.
            string extension = "pdf";

            // SaveFileDialog erstellen
            SaveFileDialog saveFileDialog = new()
            {
                DefaultExt = extension,
                Filter = $"{"Pdf"}-Dateien (*.{extension})|*.{extension}|Alle Dateien (*.*)|*.*",
                FilterIndex = 1
            };

            // Dialog anzeigen
            bool? result = saveFileDialog.ShowDialog();

            // ShowDialog returns null or false on cancel, so only an explicit true leads to
            // saving.
            if (result == true)
            {
                // Dateipfad erhalten
                try
                {
                    // Overwrites an existing file of the same name; the dialog's overwrite prompt
                    // comes first.
                    pdfRenderer.PdfDocument.Save(saveFileDialog.FileName);
                    var p = new Process();
                    p.StartInfo = new ProcessStartInfo(saveFileDialog.FileName)
                    {
                        UseShellExecute = true
                    };
                    // UseShellExecute opens the saved file with whatever program the system has
                    // set for .pdf.
                    p.Start();

                }
                // in case the pdf is already opened in another app, can't save
                catch (IOException)
                {
                    // An IOException is reported as a likely locked target file, as noted above;
                    // any other error is shown with its message.
                    DialogService.ShowInfo("Die PDF konnte nicht gespeichert werden. Vermutlich ist die zu überschreibende Datei noch geöffnet.", this);
                }
                catch (Exception ex)
                {
                    DialogService.ShowError($"Fehler beim Speichern der PDF: {ex.Message}", this);
                }
            }
        }

        /// <summary>
        /// The licence is checked again here, apart from the disabled button, before any document
        /// is chosen.
        /// </summary>
        private void PdfButton_Click(object sender, RoutedEventArgs e)
        {
            // Check if evaluation license is active
            if (Utils.LicenceTester.IsEvaluationLicenseActive(serviceProvider))
            {
                DialogService.ShowInfo("Der PDF-Export ist in der Testversion nicht verfügbar.\n\nBitte erwerben Sie eine Vollversion um alle Funktionen nutzen zu können.",
                              this, "Testversion - Funktion nicht verfügbar");
                return;
            }

            // Exports the document for the orientation now in the combo box, taken from the cache
            // and not from the viewer.
            if (IsLandscapeSelected())
            {
                SavePdf(documentLandscape);
                return;
            }
            SavePdf(documentPortrait);

        }

        /// <summary>
        /// Ties the print command's availability to a loaded viewer document; while loading,
        /// ShowLoadingState sets the document to null, which disables the command.
        /// </summary>
        private void PrintCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Command can execute if a document is loaded
            e.CanExecute = DocViewer.Document != null;
        }

        /// <summary>
        /// ExecutedRoutedEventArgs derives from RoutedEventArgs, so the command can reuse the
        /// button handler directly.
        /// </summary>
        private void PrintCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Redirect to the actual print method
            PrintButton_Click(sender, e);
            // Marks the command as handled so it does not keep routing to other handlers.
            e.Handled = true;
        }

        /// <summary>
        /// Prints by writing a temporary PDF and opening it with the shell, then closes the
        /// preview; the print itself happens in the opened program.
        /// </summary>
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // Check if evaluation license is active
            if (Utils.LicenceTester.IsEvaluationLicenseActive(serviceProvider))
            {
                DialogService.ShowInfo("Das Drucken ist in der Testversion nicht verfügbar.\n\nBitte erwerben Sie eine Vollversion um alle Funktionen nutzen zu können.",
                              this, "Testversion - Funktion nicht verfügbar");
                return;
            }

            // Without a document in the viewer the click does nothing and shows no message.
            if (DocViewer.Document != null)
            {
                try
                {
                    // GetTempFileName creates an empty temp file; appending .pdf gives a second,
                    // new path, and only that path is written.
                    string tempPdfPath = Path.GetTempFileName() + ".pdf";

                    // Chooses the cached document by the combo box selection, in the same way as
                    // PdfButton_Click.
                    var document = IsLandscapeSelected() ? documentLandscape : documentPortrait;
                    if (document == null)
                    {
                        DialogService.ShowInfo("Kein Dokument zum Drucken vorhanden.", this);
                        return;
                    }
                    
                    var clonedDoc = document.Clone();

                    // Check license and add watermark if needed
                    if (Utils.LicenceTester.IsEvaluationLicenseActive(serviceProvider))
                    {
                        AddWatermarkToDocument(clonedDoc);
                    }

                    var pdfRenderer = new PdfDocumentRenderer { Document = clonedDoc };
                    pdfRenderer.RenderDocument();
                    // Saves to the temp path so the shell can pick the PDF handler from the .pdf
                    // extension.
                    pdfRenderer.PdfDocument.Save(tempPdfPath);

                    var psi = new ProcessStartInfo(tempPdfPath)
                    {
                        UseShellExecute = true
                    };

                    Process.Start(psi);
                    // The window closes only after the process has started; if any step throws,
                    // the window stays open and shows the error.
                    this.Close();
                }
                catch (Exception ex)
                {
                    DialogService.ShowError($"Fehler beim Drucken: {ex.Message}", this);
                }
            }
        }

        /// <summary>
        /// Parses the page range text and returns a collection of CustomPageRange objects.
        /// </summary>
        private IEnumerable<CustomPageRange> ParsePageRanges(string pageRangeText)
        {
            // Ranges are collected eagerly, so any FormatException is thrown when the method is
            // called, while the sort below runs only when the result is enumerated.
            var ranges = new List<CustomPageRange>();

            // Entfernen von Leerzeichen
            pageRangeText = pageRangeText.Replace(" ", "");

            // Splitten nach Kommas und Semikolons
            var parts = pageRangeText.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

            // Example: "1-3; 7, 5" becomes "1-3;7,5", splits into "1-3", "7" and "5", and yields
            // (1,3), (5,5), (7,7) after sorting. Overlapping or duplicate ranges are kept as they
            // are.
            foreach (var part in parts)
            {
                if (string.IsNullOrWhiteSpace(part))
                    continue;

                // A leading minus also lands here: "-3" splits into "" and "3", the empty part
                // fails to parse, and the format exception is thrown.
                if (part.Contains("-"))
                {
                    // Bereich: z.B. "5-10"
                    var rangeParts = part.Split('-');
                    // Exactly one hyphen is accepted; "5-10-2" gives three parts and is rejected.
                    if (rangeParts.Length == 2 &&
                        int.TryParse(rangeParts[0], out int start) &&
                        int.TryParse(rangeParts[1], out int end))
                    {
                        // A single-page range such as "4-4" passes because end may equal start;
                        // "0-2" and "5-3" fail.
                        if (start > 0 && end >= start)
                        {
                            ranges.Add(new() { Start = start, End = end });
                        }
                        else
                        {
                            throw new FormatException("Ungültiger Seitenbereich. Start muss kleiner oder gleich Ende sein und größer als 0.");
                        }
                    }
                    else
                    {
                        throw new FormatException("Ungültiges Format für Seitenbereich. Erwartet: Zahl-Zahl");
                    }
                }
                else
                {
                    // Einzelne Seite: z.B. "5"
                    if (int.TryParse(part, out int pageNumber))
                    {
                        // A single number is stored as a range whose start and end are the same
                        // page.
                        if (pageNumber > 0)
                        {
                            ranges.Add(new() { Start = pageNumber, End = pageNumber });
                        }
                        else
                        {
                            throw new FormatException("Seitennummer muss größer als 0 sein.");
                        }
                    }
                    else
                    {
                        // Anything else that does not parse, such as letters or a trailing hyphen
                        // without digits, ends up here.
                        throw new FormatException($"Ungültiges Format. Erwartet: Zahl oder Zahl-Zahl");
                    }
                }
            }

            // Sortieren nach Start
            return ranges.OrderBy(r => r.Start);
        }

        /// <summary>
        /// Represents a page range with start and end properties.
        /// </summary>
        private class CustomPageRange
        {
            /// <summary>
            /// First page of the range, counted from 1.
            /// </summary>
            public int Start { get; set; }
            /// <summary>
            /// Last page of the range, inclusive; it is never lower than Start when built by
            /// ParsePageRanges.
            /// </summary>
            public int End { get; set; }
        }

        
        /// <summary>
        /// Decides which cached document and which orientation the handlers use.
        /// </summary>
        private bool IsLandscapeSelected()
        {
            RadComboBoxItem selectedItem = OrientationComboBox.SelectedItem as RadComboBoxItem;
            // A missing selection counts as landscape; otherwise the result depends on the item's
            // content text matching "Querformat" exactly, and a content that is not a string makes
            // the cast throw.
            return selectedItem == null || (string)selectedItem.Content == "Querformat";
        }

        /// <summary>
        /// async void because it is an event handler; exceptions are caught inside since none would
        /// reach a caller.
        /// </summary>
        private async void OrientationComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Prüfe ob die Controls schon initialisiert sind
            if (DocViewer == null || isInitializing)
            {
                // Covers events raised during InitializeComponent, when DocViewer may not exist
                // yet, and the constructor's own SelectedIndex assignment.
                return;
            }

            // Zeige Lade-Indikator
            ShowLoadingState();

            try
            {
                // The combo box is disabled by ShowLoadingState, so no second switch can start
                // while this generation is running.
                GTPOrientation orientation = IsLandscapeSelected() ? GTPOrientation.LANDSCAPE : GTPOrientation.PORTRAIT;
                // For an orientation already cached this skips Print but still clones and renders
                // the document again.
                var pdfStream = await GeneratePdfStreamAsync(orientation);
                LoadDocumentIntoViewer(pdfStream);
                // Page counters are refreshed after the new document is in the viewer, since page
                // counts differ between orientations.
                UpdateTotalPages();

                // Verstecke Lade-Indikator und aktiviere Buttons
                HideLoadingState();
            }
            catch (Exception ex)
            {
                // The loading state is cleared in the error path too, so controls are not left
                // disabled; unlike initialization, the window stays open.
                HideLoadingState();
                DialogService.ShowError($"Fehler beim Wechseln der Orientierung: {ex.Message}", this);
            }
        }

        /// <summary>
        /// Setting the viewer's page raises CurrentPageChanged, which updates the text box through
        /// UpdateCurrentPage.
        /// </summary>
        private void FirstPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (DocViewer.Document != null)
            {
                DocViewer.CurrentPageNumber = 1;
            }
        }

        private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
        {
            // Stays on page 1 instead of going to 0.
            if (DocViewer.Document != null && DocViewer.CurrentPageNumber > 1)
            {
                DocViewer.CurrentPageNumber--;
            }
        }

        private void NextPageButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses totalPages as the upper limit, so on the last page the click does nothing.
            if (DocViewer.Document != null && DocViewer.CurrentPageNumber < totalPages)
            {
                DocViewer.CurrentPageNumber++;
            }
        }

        private void LastPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (DocViewer.Document != null)
            {
                // Jumps to the count taken by UpdateTotalPages for the loaded document.
                DocViewer.CurrentPageNumber = totalPages;
            }
        }

        /// <summary>
        /// Handles typed page numbers; text that is not a number or is out of range is kept in the
        /// box but ignored.
        /// </summary>
        private void CurrentPageTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only user typing counts: UpdateCurrentPage sets Text in code while the box usually
            // lacks focus, and this guard stops that change from feeding back into the viewer.
            if (!CurrentPageTextBox.IsFocused)
            {
                return;
            }

            // Example: with 12 pages, "5" goes to page 5, while "0", "13" or "abc" leave the
            // viewer where it is.
            if (DocViewer.Document != null &&
                int.TryParse(CurrentPageTextBox.Text, out int pageNumber) &&
                pageNumber >= 1 && pageNumber <= totalPages)
            {
                // Assigning only on a real change avoids a needless CurrentPageChanged event.
                if (DocViewer.CurrentPageNumber != pageNumber)
                {
                    DocViewer.CurrentPageNumber = pageNumber;
                }
            }
        }

        /// <summary>
        /// Writes the viewer's page into the field and text box; with no document loaded both are
        /// left unchanged.
        /// </summary>
        private void UpdateCurrentPage()
        {
            if (DocViewer.Document != null)
            {
                currentPage = DocViewer.CurrentPageNumber;
                CurrentPageTextBox.Text = currentPage.ToString();

            }
        }

        /// <summary>
        /// Subscribed in the constructor so scrolling inside the viewer also updates the page box.
        /// </summary>
        private void DocViewer_CurrentPageChanged(object? sender, EventArgs e)
        {
            // All page changes pass through here, whether they come from the buttons, the text box
            // or the viewer itself.
            UpdateCurrentPage();
        }

        /// <summary>
        /// Zeigt einen Lade-Indikator und deaktiviert Buttons
        /// </summary>
        private void ShowLoadingState()
        {
            // Lösche vorheriges Document
            DocViewer.Document = null;

            // Deaktiviere Controls während Loading
            OrientationComboBox.IsEnabled = false;
            // Every control is disabled while a PDF is generated, which also blocks starting a
            // second generation or exporting mid-load.
            FirstPageButton.IsEnabled = false;
            PreviousPageButton.IsEnabled = false;
            CurrentPageTextBox.IsEnabled = false;
            NextPageButton.IsEnabled = false;
            LastPageButton.IsEnabled = false;
            PdfButton.IsEnabled = false;
            // PrintButton_Click and PrintCommand_CanExecute also require DocViewer.Document, which
            // was cleared above.
            PrintButton.IsEnabled = false;

            // Erstelle Lade-Indikator
            var loadingLabel = new TextBlock
            {
                Text = "PDF wird generiert...",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 16,
                Foreground = System.Windows.Media.Brushes.Gray
            };

            // Füge Lade-Indikator über dem Content hinzu
            var mainGrid = (System.Windows.Controls.Grid)this.Content;
            // Assumes the window's root is a Grid with at least two rows; the cast throws if
            // Content is something else.
            System.Windows.Controls.Grid.SetRow(loadingLabel, 1);
            // The label is added to the root grid itself, so it shows over the viewer's row until
            // removed.
            mainGrid.Children.Add(loadingLabel);

            // Markiere es für spätere Entfernung
            loadingLabel.Name = "LoadingIndicator";
        }

        /// <summary>
        /// Versteckt den Lade-Indikator und aktiviert Buttons
        /// </summary>
        private void HideLoadingState()
        {
            // Entferne Lade-Indikator
            var mainGrid = (System.Windows.Controls.Grid)this.Content;
            // Finds the label by the Name given in ShowLoadingState; only the first matching
            // TextBlock is removed.
            var loadingLabel = mainGrid.Children.OfType<TextBlock>()
                .FirstOrDefault(tb => tb.Name == "LoadingIndicator");
            if (loadingLabel != null)
            {
                // When no matching label exists the removal is skipped, so calling this without
                // ShowLoadingState first is harmless.
                mainGrid.Children.Remove(loadingLabel);
            }

            // Aktiviere Controls
            OrientationComboBox.IsEnabled = true;
            // Navigation is enabled even when no document loaded; each handler then checks
            // DocViewer.Document itself.
            FirstPageButton.IsEnabled = true;
            PreviousPageButton.IsEnabled = true;
            CurrentPageTextBox.IsEnabled = true;
            NextPageButton.IsEnabled = true;
            LastPageButton.IsEnabled = true;

            // Check license before enabling PDF/Print buttons
            bool isEvaluationLicense = Utils.LicenceTester.IsEvaluationLicenseActive(serviceProvider);
            // PDF and print stay disabled under an evaluation licence, the same as in
            // CheckLicenseAndUpdateUI.
            PdfButton.IsEnabled = !isEvaluationLicense;
            PrintButton.IsEnabled = !isEvaluationLicense;

            // Markiere Initialisierung als beendet
            isInitializing = false;
        }

        /// <summary>
        /// Initialisiert die Vorschau-Datei asynchron und zeigt sie an.
        /// </summary>
        private async Task InitializeAsync(GTPOrientation defaultOrientation)
        {
            // Started from the constructor without being awaited, so every failure must be handled
            // here.
            try
            {
                // Asynchrone PDF-Generierung im Hintergrund
                var pdfStream = await GeneratePdfStreamAsync(defaultOrientation);

                // Nach erfolgreicher Generierung im UI-Thread anzeigen
                LoadDocumentIntoViewer(pdfStream);
                // Reads the page count only after LoadDocumentIntoViewer has set the viewer
                // document.
                UpdateTotalPages();

                // Verstecke Lade-Indikator und aktiviere Buttons
                HideLoadingState();
            }
            catch (Exception ex)
            {
                // Verstecke Lade-Indikator bei Fehler ebenfalls
                HideLoadingState();
                // Any failure while generating, including one from the printer's Print call, is
                // reported here.
                DialogService.ShowError($"Fehler beim Generieren der PDF: {ex.Message}", this);
                // A failed first load closes the window, as there is nothing to preview.
                this.Close();
            }
        }
    }
}
