/*
 * Turns configured colours, fonts and report data into MigraDoc documents, which subclasses build
 * through Print for a chosen page orientation. A subclass typically starts from PrepareDocument,
 * then appends headings, hints, charts and tables to the document's last section. AddCompleteTable
 * measures each column with the shared static measuring surface, then compares the total with the
 * usable page width. If the table is too wide, the user is asked once per instance whether to
 * shrink the fonts; otherwise the columns are scaled down so that cells wrap. Shrunk fonts, the
 * dialog answer and the row-stripe counter are instance state, so they carry over to every later
 * table this printer adds.
 */
using FontAwesome6;
using GTP.Common;
using GTP.Config;
using GTP.Printer;
using GTP.Services;
using GTP.Utils;
using Microsoft.Extensions.DependencyInjection;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes.Charts;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using System;
using System.Linq;
using System.Windows;

namespace GTP.Printer {
    public abstract class AbstractPrinter {
        public static XGraphics _measurementGraphics;

        /// <summary>
        /// Runs once before first use and makes code-page encodings available, which .NET Core does
        /// not register by default. It also creates the graphics object of a throwaway PDF page
        /// that Measure and MeasureHeight share for all text measurement.
        /// </summary>
        static AbstractPrinter() 
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            _measurementGraphics = XGraphics.FromPdfPage(new PdfDocument().AddPage());
        }

        protected MigraDoc.DocumentObjectModel.Color headingForegroundColor;
        protected MigraDoc.DocumentObjectModel.Color headingBackgroundColor;

        protected MigraDoc.DocumentObjectModel.Color headerRowForegroundColor;
        protected MigraDoc.DocumentObjectModel.Color headerRowBackgroundColor;

        protected MigraDoc.DocumentObjectModel.Color evenRowForegroundColor;
        protected MigraDoc.DocumentObjectModel.Color evenRowBackgroundColor;

        protected MigraDoc.DocumentObjectModel.Color oddRowForegroundColor;
        protected MigraDoc.DocumentObjectModel.Color oddRowBackgroundColor;
        /// <summary>
        /// Appended to the page footer by PrepareDocument.
        /// </summary>
        protected string licenceOwner;

        /// <summary>
        /// The two cell fonts are not readonly because ShrinkFontsToFitTable replaces them with
        /// smaller ones; every later table, sub-heading and height estimate of this instance then
        /// uses the reduced size.
        /// </summary>
        protected MigraDoc.DocumentObjectModel.Font _fontHeaderCells;
        protected MigraDoc.DocumentObjectModel.Font _fontCells;
        MigraDoc.DocumentObjectModel.Font _fontHeading;
        protected MigraDoc.DocumentObjectModel.Font _fontFooter;
        MigraDoc.DocumentObjectModel.Font _fontHint;

        /// <summary>Einmal pro Ausdruck fragen: passt die Tabelle nicht in die Seitenbreite, soll die Schrift kleiner werden?</summary>
        bool? _shrinkWideTablesDecision;

        /// <summary>
        /// Set after the first "still too wide" message, so that message appears at most once per
        /// printer instance, however many tables overflow.
        /// </summary>
        bool _wideTableWrapHintShown;

        /// <summary>
        /// Converts every configured colour to MigraDoc form and builds the five fonts. A missing
        /// font family falls back to "ARIAL", while sizes are used exactly as configured. Footer
        /// text is always grey and hint text always red, whatever the configuration says.
        /// </summary>
        public AbstractPrinter(GTP.Config.Configuration configuration, string licenceOwner) {
            this.headingForegroundColor = ToMigraDocColor(configuration.HeadingForegroundColor);
            this.headingBackgroundColor = ToMigraDocColor(configuration.HeadingBackgroundColor);

            this.headerRowForegroundColor = ToMigraDocColor(configuration.HeaderRowForegroundColor);
            this.headerRowBackgroundColor = ToMigraDocColor(configuration.HeaderRowBackgroundColor);

            this.evenRowForegroundColor = ToMigraDocColor(configuration.EvenRowForegroundColor);
            this.evenRowBackgroundColor = ToMigraDocColor(configuration.EvenRowBackgroundColor);

            this.oddRowForegroundColor = ToMigraDocColor(configuration.OddRowForegroundColor);
            this.oddRowBackgroundColor = ToMigraDocColor(configuration.OddRowBackgroundColor);
            this.licenceOwner = licenceOwner;
            this._fontHeaderCells = new MigraDoc.DocumentObjectModel.Font(configuration.HeaderCellsFontFamily??"ARIAL", configuration.HeaderCellsFontSize);
            this._fontCells = new MigraDoc.DocumentObjectModel.Font(configuration.CellsFontFamily ?? "ARIAL", configuration.CellsFontSize);
            this._fontHeading = new MigraDoc.DocumentObjectModel.Font(configuration.HeadingFontFamily ?? "ARIAL", configuration.HeadingFontSize);
            this._fontFooter = new MigraDoc.DocumentObjectModel.Font(configuration.FooterFontFamily ?? "ARIAL", configuration.FooterFontSize) { Color = MigraDoc.DocumentObjectModel.Colors.Gray };
            this._fontHint = new MigraDoc.DocumentObjectModel.Font(configuration.HintFontFamily ?? "ARIAL", configuration.HintFontSize) { Color = MigraDoc.DocumentObjectModel.Colors.Red };
        }

        /// <summary>
        /// Builds and returns the complete document in the requested orientation.
        /// </summary>
        public abstract MigraDoc.DocumentObjectModel.Document Print(GTPOrientation orientation);

        /// <summary>
        /// Creates a document with exactly one section. Later helpers write into
        /// document.LastSection, so that section is where all content lands.
        /// </summary>
        protected MigraDoc.DocumentObjectModel.Document PrepareDocument(GTPOrientation orientation) {
            var document = new MigraDoc.DocumentObjectModel.Document();
            
            var section = document.AddSection();
            section.PageSetup.Orientation = orientation == GTPOrientation.PORTRAIT ? 
                MigraDoc.DocumentObjectModel.Orientation.Portrait :
                MigraDoc.DocumentObjectModel.Orientation.Landscape;
            // GetPageWidth and GetPageHeight subtract these margins, so changing them also changes
            // how wide tables and full-width headings are laid out.
            section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
            section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);
            section.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
            section.PageSetup.RightMargin = Unit.FromCentimeter(1);
            section.Footers.Primary.AddParagraph().AddFormattedText( $"{Consts.APP_TITLE}. Lizensiert für {licenceOwner}", this._fontFooter);

            return document;
        }

        /// <summary>
        /// Draws the heading as a one-column, one-row table so that the whole bar gets the heading
        /// background shading. With fullWidth the bar spans the usable page width; otherwise it is
        /// the measured text width plus 20 points.
        /// </summary>
        protected void AddHeading(MigraDoc.DocumentObjectModel.Document document, MigraDoc.DocumentObjectModel.Section section, string heading, bool firstHeading = true, bool fullWidth = true) {
            if (string.IsNullOrEmpty(heading)) return;

            // Only headings after the first one get a blank line above them, which keeps the first
            // heading at the top of the page.
            if (!firstHeading) {
                section.AddParagraph().AddLineBreak();
            }
            var headingTable = section.AddTable();
            double widthInPoints;
            if (fullWidth) {
                widthInPoints = GetPageWidth(section);
            }
            else {
                widthInPoints = Measure(heading, _fontHeading);
                widthInPoints += 20;
            }
            headingTable.AddColumn(Unit.FromPoint(widthInPoints));
            var row = headingTable.AddRow();

            row.Shading.Color = this.headingBackgroundColor;
            // This sets the colour on the shared heading font itself, not on a copy, so the font
            // always carries the heading foreground colour when it is used.
            _fontHeading.Color = this.headingForegroundColor;
            
            row.Cells[0].AddParagraph().AddFormattedText(heading, _fontHeading);
            section.AddParagraph().AddLineBreak();
        }

        /// <summary>
        /// Writes a bold black line using the header-cell font's family and size. A copy of the
        /// font is made, so the shared header font is left unchanged. If fonts were shrunk earlier,
        /// sub-headings come out at the smaller size.
        /// </summary>
        protected void AddSubHeading(MigraDoc.DocumentObjectModel.Document document, string subHeading, bool skipNewLine = false) 
        {
            if (string.IsNullOrEmpty(subHeading)) return;

            var font = new MigraDoc.DocumentObjectModel.Font(_fontHeaderCells.Name, _fontHeaderCells.Size) { Color = Colors.Black , Bold = true};
            document.LastSection.AddParagraph().AddFormattedText(subHeading, font);
            if (!skipNewLine) 
            {
                document.LastSection.AddParagraph().AddLineBreak();
            }
        }

        /// <summary>
        /// Adds an empty table with black borders to the last section. Columns must be added before
        /// any row, because AddRow fills the cells by index.
        /// </summary>
        protected MigraDoc.DocumentObjectModel.Tables.Table AddTable(MigraDoc.DocumentObjectModel.Document document) {
            var table = document.LastSection.AddTable();
            table.Borders.Color = new MigraDoc.DocumentObjectModel.Color(0, 0, 0);
            return table;
        }

        /// <summary>
        /// Stripe counter shared by all tables of this instance. A header row resets it to 0, so
        /// each table's first data row gets the "odd" colours. For example, the data rows at index
        /// 0, 1 and 2 get odd, even and odd colours.
        /// </summary>
        int rowIndex = 0;
        /// <summary>
        /// values must not hold more entries than the table has columns, since each value goes into
        /// row[i]. Each cell receives its own new font so that it carries the colour for its row
        /// type.
        /// </summary>
        protected void AddRow(MigraDoc.DocumentObjectModel.Tables.Table table, string[] values, bool tableHeader = false, bool oneRowTable = false) {
            
            var row = table.AddRow();
            MigraDoc.DocumentObjectModel.Font font = null;

            if (tableHeader) {
                font = new MigraDoc.DocumentObjectModel.Font(_fontHeaderCells.Name, _fontHeaderCells.Size) { Color = this.headerRowForegroundColor, Bold = true };
                // HeadingFormat marks the row as a heading row. Bold, the header shading and the
                // larger padding set it apart from data rows.
                row.HeadingFormat = true;
                row.Format.Font.Bold = true;
                row.Shading.Color = this.headerRowBackgroundColor;
                row.BottomPadding = 4;
                row.TopPadding = 4;
                rowIndex = 0;
                // With only one data row, KeepWith keeps the header on the same page as that row.
                if (oneRowTable) {
                    row.KeepWith = 1;
                }
            }
            else {
                row.BottomPadding = 1;
                row.TopPadding = 1;
                if (rowIndex % 2 == 0) 
                {
                    row.Shading.Color = this.oddRowBackgroundColor;
                    font = new MigraDoc.DocumentObjectModel.Font(_fontCells.Name, _fontCells.Size) { Color = this.oddRowForegroundColor };
                }
                else 
                {
                    row.Shading.Color = this.evenRowBackgroundColor;
                    font = new MigraDoc.DocumentObjectModel.Font(_fontCells.Name, _fontCells.Size) { Color = this.evenRowForegroundColor};
                }
                rowIndex++;
            }
            for (int i = 0; i < values.Length; i++) {
                row[i].AddParagraph().AddFormattedText(values[i], font);
            }
        }

        /// <summary>
        /// Lays out one RawTable as follows. First comes the optional heading and sub-heading.
        /// Next, each column's width is measured, fitted to the page or widened, and the columns
        /// are created. Then the header, data rows and an optional aggregate row are added. The
        /// aggregate row is styled like the header row and also resets the stripe counter.
        /// </summary>
        protected void AddCompleteTable(MigraDoc.DocumentObjectModel.Document document, RawTable rawTable, bool fullWidth, bool firstTable, string subHeading = null, bool skipNewLine = false) {
            if (!string.IsNullOrEmpty(rawTable.Heading)) {
                AddHeading(document, document.LastSection, rawTable.Heading, firstTable, fullWidth);
            }
            AddSubHeading(document, subHeading, skipNewLine);
            var table = AddTable(document);
            int columnCount = rawTable.Columns.Count;
            double[] widths = new double[columnCount];
            double calculatedContentWidth = 0;
            // Each column gets 5 points of padding on top of its measured width.
            double fixedColumnPadding = 5;
            double usablePageWidth = GetPageWidth(document.LastSection);
            for (int i = 0; i < columnCount; i++) {
                widths[i] = rawTable.GetWidthOfColumn(i, _fontHeaderCells, _fontCells) + fixedColumnPadding;
                calculatedContentWidth += widths[i];
            }

            // Reaches this branch only for tables wider than the page. A table that already fits
            // keeps its fonts and is never scaled.
            if (calculatedContentWidth > usablePageWidth) {
                // The dialogs are owned by the active window, or by the fallback owner from
                // WindowHelper when no window is active.
                var printOwner = System.Windows.Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive) ?? WindowHelper.GetSafeOwner();

                // The question is shown only while no answer is stored. Later tables of this
                // instance reuse the first answer.
                if (!_shrinkWideTablesDecision.HasValue) {
                    const string question =
                        "Die Tabelle passt nicht in der Breite auf die Seite.\n\n" +
                        "Soll die Schrift verkleinert werden, damit mehr Text in eine Zeile passt?\n\n" +
                        "• Ja: Die Schrift wird verkleinert (nicht kleiner als 6 Punkt). Das gilt für den ganzen Ausdruck.\n" +
                        "• Nein: Die Schrift bleibt gleich. Längere Texte werden in der Zelle umgebrochen.\n\n" +
                        "Diese Frage erscheint nur einmal.";
                    _shrinkWideTablesDecision = DialogService.Confirm(question, printOwner, "Tabelle zu breit", "Ja", "Nein");
                }

                if (_shrinkWideTablesDecision.Value) {
                    // Shrinks the fonts step by step, recomputing all widths each time. If the
                    // table still does not fit at 6 points, the widths are scaled down as well, so
                    // content wraps inside the cells.
                    ShrinkFontsToFitTable(rawTable, widths, fixedColumnPadding, usablePageWidth, out calculatedContentWidth);
                    if (calculatedContentWidth > usablePageWidth) {
                        ScaleColumnWidthsToFit(widths, usablePageWidth, ref calculatedContentWidth);
                        if (!_wideTableWrapHintShown) {
                            _wideTableWrapHintShown = true;
                            DialogService.ShowInfo(
                                "Die kleinste lesbare Schrift (6 Punkt) reicht nicht aus, damit alle Spalten ohne Umbruch passen.\n\n" +
                                "Längere Einträge werden in der Zelle umgebrochen. Der Ausdruck wird trotzdem erstellt.",
                                printOwner,
                                "Tabelle bleibt breit");
                        }
                    }
                }
                else {
                    // The user chose not to shrink, so only the column widths are scaled
                    // proportionally and the text wraps. For example, widths 300, 300 and 200 on a
                    // 760-point page are scaled by 0.95 to 285, 285 and 190.
                    ScaleColumnWidthsToFit(widths, usablePageWidth, ref calculatedContentWidth);
                }
            }

            double usableWidth = usablePageWidth;
            // Leftover width is shared out equally, and only for full-width tables. For example, a
            // 760-point page holding 700 points of content gives 60 extra points, which is 15 more
            // per column when there are 4 columns. After scaling, the leftover is 0 and nothing
            // changes.
            double distributedExtraWidth = usableWidth - calculatedContentWidth;
            if (fullWidth && distributedExtraWidth > 0) {
                double extraPerColumn = distributedExtraWidth / columnCount;
                for (int i = 0; i < columnCount; i++) widths[i] = widths[i] + extraPerColumn;
            }

            for (int i = 0; i < columnCount; i++) {
                var column = table.AddColumn(widths[i]);
                column.Format.Alignment = rawTable.Columns[i].Alignment;             
            }
            // The row count tells AddRow whether this table has exactly one data row.
            AddRow(table, rawTable.Columns.Select(c => c.Header).ToArray(), true, rawTable.Rows.Count == 1);
            for (int i = 0; i < rawTable.Rows.Count; i++) {
                AddRow(table, rawTable.Rows[i].Cells.ToArray());
            }

            // The aggregate row is added only when at least one column asks for it. Columns
            // without aggregation show an empty cell.
            if (rawTable.Columns.Any(c => c.ShouldAggregate)) {
                var values = new string[columnCount];
                
                for (int i = 0; i < columnCount; i++) {
                    var column = rawTable.Columns[i];
                    if (column.ShouldAggregate) {
                        if (column.AggregationType == AggregationType.Sum) {
                            var dSum = 0.0;
                            var isDecimal = false;
                            foreach (var row in rawTable.Rows) {
                                // Cells are parsed with the current culture. Cells that are not
                                // numbers are skipped rather than counted as zero.
                                var isDouble = Double.TryParse(row.Cells[i], out double dRowValue);
                                if (isDouble) {
                                    dSum += dRowValue;
                                    // A single value with a fractional part switches the whole sum
                                    // to two decimals. For example, "2" and "3.5" give "5.50",
                                    // while "2" and "3" give "5".
                                    if (!isDecimal && dRowValue != Math.Floor(dRowValue)) {
                                        //dRowValue is a number with decimals
                                        isDecimal = true;
                                    }

                                }
                            }
                            values[i] = isDecimal? dSum.ToString("N2") : dSum.ToString("N0");
                        }
                        else if (column.AggregationType == AggregationType.Count) {
                            // Counts the rows whose cell in this column is not blank.
                            // Whitespace-only cells are not counted.
                            var iCount = rawTable.Rows.Count(r => !String.IsNullOrWhiteSpace(r.Cells[i]));
                            values[i] = iCount.ToString("N0");
                        }
                    }
                    else {
                        values[i] = "";
                    }
                }
                AddRow(table, values, true);
            }
            
        }

        /// <summary>
        /// Adds the tables in order, and only the first one counts as the first heading. Between
        /// tables the code adds a page break when newPageForEveryTable is set, or a blank line
        /// otherwise. The last table is always followed by a blank line, never a page break.
        /// </summary>
        protected void AddCompleteTables(MigraDoc.DocumentObjectModel.Document document, RawTable[] rawTables, bool fullWidth, bool newPageForEveryTable) {
            var iTable = 0;

            foreach (var rawTable in rawTables) {

                this.AddCompleteTable(document, rawTable, fullWidth, iTable == 0);
                
                if (rawTables.Length - 1 != iTable && newPageForEveryTable) {
                    document.LastSection.AddPageBreak();
                }
                else {
                    document.LastSection.AddParagraph().AddLineBreak();
                }
                iTable++;
            }
        }

        /// <summary>
        /// Adds a column chart to a table cell, with one series per inner array and seriesLabels as
        /// the categories. serieses must hold at least one value, because Max on an empty sequence
        /// throws.
        /// </summary>
        protected void AddBarChart(MigraDoc.DocumentObjectModel.Tables.Cell cell, string label, string[] seriesLabels, double[][] serieses)
        {
            var chart = cell.AddChart(MigraDoc.DocumentObjectModel.Shapes.Charts.ChartType.Column2D);

            foreach (var series in serieses) {
                chart.SeriesCollection.AddSeries().Add(series);
            }

            // Only one or two series get fixed colours. Three or more keep the chart's default
            // colours.
            if (chart.SeriesCollection.Count == 1) {
                // Only one series - use single orange color
                chart.SeriesCollection[0].FillFormat.Color = MigraDoc.DocumentObjectModel.Color.Parse("0x" + Consts.BAR_CHART_ORANGE.Substring(1));
            }
            if (chart.SeriesCollection.Count == 2) {
                chart.SeriesCollection[0].FillFormat.Color = MigraDoc.DocumentObjectModel.Color.Parse("0x" + Consts.BAR_CHART_LIGHT_BLUE.Substring(1));
                chart.SeriesCollection[1].FillFormat.Color = MigraDoc.DocumentObjectModel.Color.Parse("0x" + Consts.BAR_CHART_DARK_BLUE.Substring(1));
            }
            chart.XValues.AddXSeries().Add(seriesLabels);
            chart.XAxis.Title.Caption = label;
            // Tick spacing is 10 once any value exceeds 10, and 1 otherwise. For example, a
            // maximum of 12 gives ticks at 0, 10 and 20, while a maximum of 7 gives ticks at every
            // whole number.
            if (serieses.SelectMany(v => v).Max() > 10) {
                chart.YAxis.MajorTick = 10;
            }
            else {
                chart.YAxis.MajorTick = 1;
            }
            chart.YAxis.MinimumScale = 0;
            chart.YAxis.HasMajorGridlines = true;
            chart.YAxis.TickLabels.Format = "0";
            chart.Width = Unit.FromPoint(200);
            chart.Height = Unit.FromPoint(200);
        }

        /// <summary>
        /// Adds a pie chart with one series to a table cell. The first four slices get fixed
        /// colours and any further slices keep the chart defaults.
        /// </summary>
        protected void AddPieChart(MigraDoc.DocumentObjectModel.Tables.Cell cell, string[] seriesLabels, double[] series, string label) {
            var chart = cell.AddChart(MigraDoc.DocumentObjectModel.Shapes.Charts.ChartType.Pie2D);
            
            var s1 = chart.SeriesCollection.AddSeries();
            s1.Add(series);
            if (s1.Elements.Count > 0) ((MigraDoc.DocumentObjectModel.Shapes.Charts.Point)s1.Elements[0]!).FillFormat.Color = MigraDoc.DocumentObjectModel.Color.Parse("0x" + Consts.PIE_CHART_BLUE.Substring(1));
            if (s1.Elements.Count > 1) ((MigraDoc.DocumentObjectModel.Shapes.Charts.Point)s1.Elements[1]!).FillFormat.Color = MigraDoc.DocumentObjectModel.Color.Parse("0x"+ Consts.PIE_CHART_ORANGE.Substring(1));
            if (s1.Elements.Count > 2) ((MigraDoc.DocumentObjectModel.Shapes.Charts.Point)s1.Elements[2]!).FillFormat.Color = MigraDoc.DocumentObjectModel.Color.Parse("0x" + Consts.PIE_CHART_DARK_GREEN.Substring(1));
            if (s1.Elements.Count > 3) ((MigraDoc.DocumentObjectModel.Shapes.Charts.Point)s1.Elements[3]!).FillFormat.Color = MigraDoc.DocumentObjectModel.Color.Parse("0x" + Consts.PIE_CHART_LIGHT_GREEN.Substring(1));

            chart.XValues.AddXSeries().Add(seriesLabels);
            chart.RightArea.AddLegend();
            chart.XAxis.Title.Caption = label;          
            // Each slice is labelled outside the pie with its value as a whole number, followed by
            // the literal word "Kinder".
            chart.DataLabel.Type = DataLabelType.Value;
            chart.DataLabel.Position = DataLabelPosition.OutsideEnd;
            chart.DataLabel.Format = "0 Kinder";
            chart.Width = Unit.FromPoint(260);
            chart.Height = Unit.FromPoint(200);            
            // A non-empty label appears both as the axis caption and as a separate paragraph below
            // the chart in the same cell.
            if (!string.IsNullOrEmpty(label)) {
                cell.AddParagraph(label).AddLineBreak();
            }
        }

        /// <summary>
        /// Writes the message in the red hint font on a light red background with a red border,
        /// indented more on the right than on the left. A blank line follows the hint.
        /// </summary>
        protected void AddHint(MigraDoc.DocumentObjectModel.Document document, string message) {
            var hint = document.LastSection.AddParagraph();
            hint.Format.Shading.Color = new MigraDoc.DocumentObjectModel.Color(255, 229, 229);
            hint.Format.Borders.Color = Colors.Red;
            hint.Format.LeftIndent = 8;
            hint.Format.RightIndent = 24;
            hint.Format.Borders.Distance = 8;
            hint.AddFormattedText(message, _fontHint);
            document.LastSection.AddParagraph().AddLineBreak();
        }

        protected void AddBlankLine(MigraDoc.DocumentObjectModel.Document document, int count = 1) {
            for (int i = 0; i < count; i++)document.LastSection.AddParagraph().AddLineBreak();
        }

        /// <summary>
        /// Copies only red, green and blue, so any alpha in the configured colour is ignored.
        /// </summary>
        protected MigraDoc.DocumentObjectModel.Color ToMigraDocColor(System.Windows.Media.Color color) {
            return new MigraDoc.DocumentObjectModel.Color(color.R, color.G, color.B);
        }

        /// <summary>
        /// Stufenweise Schrift verkleinern, bis die Tabelle in die Seite passt (Minimum 6 Punkt).
        /// </summary>
        void ShrinkFontsToFitTable(RawTable rawTable, double[] widths, double fixedColumnPadding, double usablePageWidth, out double calculatedContentWidth) {
            // The widths are measured again first, because the fonts may already have been shrunk
            // by an earlier table. Each step lowers both fonts by half a point, never below 6. The
            // loop stops when the body font reaches 6, even if the header font is still larger.
            // For example, body 7 and header 8 become 6.5 and 7.5, then 6 and 7, and then the loop
            // stops.
            RecalculateColumnWidths(rawTable, widths, fixedColumnPadding, out calculatedContentWidth);
            while (calculatedContentWidth > usablePageWidth && _fontCells.Size.Point > 6) {
                var cellsPoint = Math.Max(6, _fontCells.Size.Point - 0.5);
                var headerPoint = Math.Max(6, _fontHeaderCells.Size.Point - 0.5);
                _fontCells = new MigraDoc.DocumentObjectModel.Font(_fontCells.Name, cellsPoint);
                _fontHeaderCells = new MigraDoc.DocumentObjectModel.Font(_fontHeaderCells.Name, headerPoint);
                RecalculateColumnWidths(rawTable, widths, fixedColumnPadding, out calculatedContentWidth);
            }
        }

        /// <summary>
        /// Overwrites the widths array in place using the current fonts and returns the new total.
        /// AddCompleteTable then uses that same array to create the columns.
        /// </summary>
        void RecalculateColumnWidths(RawTable rawTable, double[] widths, double fixedColumnPadding, out double calculatedContentWidth) {
            calculatedContentWidth = 0;
            for (int i = 0; i < widths.Length; i++) {
                widths[i] = rawTable.GetWidthOfColumn(i, _fontHeaderCells, _fontCells) + fixedColumnPadding;
                calculatedContentWidth += widths[i];
            }
        }

        static void ScaleColumnWidthsToFit(double[] widths, double usablePageWidth, ref double calculatedContentWidth) {
            // Does nothing if the table already fits or the total width is not positive. Otherwise
            // every column is scaled by the same factor, so the total equals the page width
            // exactly.
            if (calculatedContentWidth <= usablePageWidth || calculatedContentWidth <= 0) return;
            double scale = usablePageWidth / calculatedContentWidth;
            for (int i = 0; i < widths.Length; i++) widths[i] *= scale;
            calculatedContentWidth = usablePageWidth;
        }

        /// <summary>
        /// In landscape, the default page height is used as the paper width. The left and right
        /// margins of the section are subtracted in both orientations.
        /// </summary>
        protected static double GetPageWidth(Section section) {
            if (section.PageSetup.Orientation == Orientation.Landscape) {
                return section.Document.DefaultPageSetup.PageHeight.Point - section.PageSetup.LeftMargin.Point - section.PageSetup.RightMargin.Point;
            }
            else {
                return section.Document.DefaultPageSetup.PageWidth.Point - section.PageSetup.LeftMargin.Point - section.PageSetup.RightMargin.Point;
            }
        }

        public static double Measure(string str, MigraDoc.DocumentObjectModel.Font font) {

            // Text is always measured in bold, even when the font itself is regular. Header and
            // body widths are therefore measured the same way.
            XFont xfont = new XFont(font.Name, font.Size.Point, XFontStyle.Bold);
            XSize size = _measurementGraphics.MeasureString(str, xfont);
            return size.Width;
        }

        /// <summary>
        /// Mirrors GetPageWidth: in landscape the default page width serves as the paper height.
        /// The top and bottom margins are subtracted.
        /// </summary>
        protected static double GetPageHeight(Section section) {
            if (section.PageSetup.Orientation == Orientation.Landscape) {
                return section.Document.DefaultPageSetup.PageWidth.Point - section.PageSetup.TopMargin.Point - section.PageSetup.BottomMargin.Point;
            }
            else {
                return section.Document.DefaultPageSetup.PageHeight.Point - section.PageSetup.TopMargin.Point - section.PageSetup.BottomMargin.Point;
            }
        }

        /// <summary>
        /// Misst die Höhe eines Strings mit einem Font, berücksichtigt Zeilenumbrüche und maximale Breite
        /// </summary>
        public static double MeasureHeight(string str, MigraDoc.DocumentObjectModel.Font font, double maxWidth = double.MaxValue) {
            if (string.IsNullOrEmpty(str)) {
                // Empty text counts as one font size in points, without the 1.2 line spacing that
                // non-empty text gets.
                return font.Size.Point;
            }

            XFont xfont = new XFont(font.Name, font.Size.Point, XFontStyle.Bold);
            
            // Teile String nach Zeilenumbrüchen auf
            var lines = str.Split(new[] { '\n' }, StringSplitOptions.None);
            // Explicit line breaks alone set the starting line count. For example, "a\nb" counts
            // as two lines.
            int totalLines = lines.Length;
            
            // Wenn maxWidth gesetzt ist, berechne für jede Zeile auch Text-Umbruch basierend auf Breite
            if (maxWidth < double.MaxValue) {
                int additionalLines = 0;
                
                foreach (var line in lines) {
                    XSize lineSize = _measurementGraphics.MeasureString(line, xfont);
                    
                    // Wenn die Zeile breiter ist als maxWidth, teilt sie sich in mehrere Zeilen
                    if (lineSize.Width > maxWidth) {
                        // A line that is too wide adds ceil(width / maxWidth) − 1 extra lines. For
                        // example, a 250-point line with maxWidth 100 needs 3 lines, so it adds 2.
                        // This is an estimate, since it ignores where words actually break.
                        int linesNeeded = (int)Math.Ceiling(lineSize.Width / maxWidth);
                        additionalLines += linesNeeded - 1; // -1 weil wir schon eine Zeile gezählt haben
                    }
                }
                
                totalLines += additionalLines;
            }
            
            // Eine Zeile hat etwa font.Size.Point + Zeilenabstand
            double lineHeight = font.Size.Point * 1.2; // 20% zusätzlicher Zeilenabstand
            // For example, a font of 10 points with 4 lines gives 4 × 12 = 48 points.
            return totalLines * lineHeight;
        }

        /// <summary>
        /// Berechnet die erforderliche Höhe für eine Routenkarte
        /// </summary>
        protected double CalculateRouteCardHeight(string studentName, RawTable rawTable, double pageWidth) {
            // Adds up an estimated card height. This covers the name line plus 10 points, one
            // header row, each data row at the height of its tallest cell plus 2 points, and a
            // final 20 points. The result is the only output; nothing is drawn.
            double totalHeight = 0;

            // Header (Kindname)
            if (!string.IsNullOrEmpty(studentName)) {
                totalHeight += MeasureHeight(studentName, _fontHeaderCells) + 10; // +5 vor und +5 nach
            }

            // Table Header
            double headerRowHeight = MeasureHeight("", _fontHeaderCells) + 8; // Standard-Zeilenhöhe für Header
            totalHeight += headerRowHeight;

            // Table Rows - berechnet basierend auf Inhalten
            foreach (var row in rawTable.Rows) {
                double maxRowHeight = 0;
                // Each column is assumed to take an equal share of pageWidth, regardless of the
                // widths the real table would use. Extra cells beyond the column count are
                // ignored.
                for (int i = 0; i < row.Cells.Count && i < rawTable.Columns.Count; i++) {
                    // Schätze die verfügbare Breite für diese Spalte
                    double estimatedColumnWidth = pageWidth / rawTable.Columns.Count;
                    
                    // Messe die Höhe, wobei Text automatisch umbricht
                    double cellHeight = MeasureHeight(row.Cells[i], _fontCells, estimatedColumnWidth);
                    maxRowHeight = Math.Max(maxRowHeight, cellHeight);
                }
                totalHeight += maxRowHeight + 2; // +2 Padding pro Zeile
            }

            // Puffer für Chart und andere Elemente
            totalHeight += 20; // Padding

            return totalHeight;
        }
    }
}
