/*
 * Builds MigraDoc documents for printable lists. A subclass's Print calls PrepareDocument to get a
 * one-section page with margins and a licence footer, then adds headings, sub-headings, tables,
 * charts, hints and blank lines, all written into the document's last section. AddCompleteTable
 * turns a RawTable into a sized, striped table with an optional totals row, measuring text through
 * a static PDFsharp graphics object that the static constructor creates. Fonts and theme colours
 * are read from the configuration once in the constructor; the cell fonts can be shrunk in place
 * when a table is too wide, and that smaller size stays for later tables of the same printer. The
 * rowIndex field carries the stripe position from one AddRow call to the next.
 */
using GTP.Common;
using GTP.Config;
using GTP.Entities;
using GTP.Utils;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes.Charts;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace GTP.Printer
{
    /// <summary>
    /// Abstract base class for all PDF-printable list-outputs.
    /// </summary>
    public abstract class AbstractPrinter
    {
        /// <summary>
        /// Theme colours converted once from the configuration: headings, header rows and the
        /// alternating data rows each have a foreground and background pair.
        /// </summary>
        protected Color headingForegroundColor;
        protected Color headingBackgroundColor;
        protected Color headerRowForegroundColor;
        protected Color headerRowBackgroundColor;
        protected Color evenRowForegroundColor;
        protected Color evenRowBackgroundColor;
        protected Color oddRowForegroundColor;
        protected Color oddRowBackgroundColor;
        /// <summary>
        /// Printed after the licence phrase in the page footer built by PrepareDocument; set by the
        /// constructor.
        /// </summary>
        protected string licenceOwner = null;

        /// <summary>
        /// Not readonly because AddCompleteTable replaces the two cell fonts with smaller copies
        /// when a table must shrink to fit the page.
        /// </summary>
        protected Font _fontHeaderCells;
        protected Font _fontCells;
        private Font _fontHeading;
        private Font _fontFooter;
        private Font _fontHint;
        /// <summary>
        /// Stripe counter for data rows: AddRow resets it to zero on every header-style row and
        /// increments it after each data row, so striping restarts in every table.
        /// </summary>
        private int rowIndex;

        /// <summary>
        /// Runs once before the type is first used: it registers the code-page encodings so Latin-1
        /// and similar encodings are available, and creates the measurement graphics on a page of a
        /// throwaway PDF document so Measure and MeasureHeight work without rendering a document.
        /// </summary>
        static AbstractPrinter()
        {
            // Register code page encoding for ISO-8859-1 (Latin-1) encoding
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            _measurementGraphics = XGraphics.FromPdfPage(new PdfDocument().AddPage());
        }

        /// <summary>
        /// Print the document into a new MigraDoc document instance.
        /// </summary>
        public abstract Document Print(GTPOrientation orientation);

        /// <summary>
        /// Copies the theme colours and builds the five fonts from the configuration; a missing
        /// family falls back to ARIAL, while sizes are taken as configured. Footer text is always
        /// gray and hint text always red, whatever the theme.
        /// </summary>
        public AbstractPrinter(Configuration configuration, string licenceOwner)
        {
            // Current theme's colors
            this.headingForegroundColor = ToMigraDocColor(configuration.HeadingForegroundColor);
            this.headingBackgroundColor = ToMigraDocColor(configuration.HeadingBackgroundColor);
            this.headerRowForegroundColor = ToMigraDocColor(configuration.HeaderRowForegroundColor);
            this.headerRowBackgroundColor = ToMigraDocColor(configuration.HeaderRowBackgroundColor);
            this.evenRowForegroundColor = ToMigraDocColor(configuration.EvenRowForegroundColor);
            this.evenRowBackgroundColor = ToMigraDocColor(configuration.EvenRowBackgroundColor);
            this.oddRowForegroundColor = ToMigraDocColor(configuration.OddRowForegroundColor);
            this.oddRowBackgroundColor = ToMigraDocColor(configuration.OddRowBackgroundColor);
            this.licenceOwner = licenceOwner;

            _fontHeaderCells = new Font { Name = configuration.HeaderCellsFontFamily ?? "ARIAL", Size = configuration.HeaderCellsFontSize };
            _fontCells = new Font { Name = configuration.CellsFontFamily ?? "ARIAL", Size = configuration.CellsFontSize };
            _fontHeading = new Font { Name = configuration.HeadingFontFamily ?? "ARIAL", Size = configuration.HeadingFontSize };
            _fontFooter = new Font { Name = configuration.FooterFontFamily ?? "ARIAL", Size = configuration.FooterFontSize, Color = Colors.Gray };
            _fontHint = new Font { Name = configuration.HintFontFamily ?? "ARIAL", Size = configuration.HintFontSize, Color = Colors.Red };
        }

        /// <summary>
        /// Starting point for Print implementations: a document with one section whose orientation
        /// and margins later width calculations depend on, since GetPageWidth reads them back from
        /// the section.
        /// </summary>
        protected Document PrepareDocument(GTPOrientation orientation)
        {
            // Create a new MigraDoc document
            Document document = new Document();

            Section section = document.AddSection();
            section.PageSetup.Orientation = orientation == GTPOrientation.Landscape ? MigraDoc.DocumentObjectModel.Orientation.Landscape : MigraDoc.DocumentObjectModel.Orientation.Portrait;
            
            // Set page margins to fit more content horizontally
            section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
            section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);
            // Left and right margins together take 2.5 cm (about 70.9 pt), which GetPageWidth
            // subtracts from the usable width.
            section.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
            section.PageSetup.RightMargin = Unit.FromCentimeter(1.0);

            // The primary footer repeats on each page of the section, so the licence line appears
            // on every printed page.
            Paragraph paragraph = section.Footers.Primary.AddParagraph();
            paragraph.AddFormattedText($"{GTP.Common.Consts.APP_TITLE}. Lizensiert für {licenceOwner}", _fontFooter);
            return document;
        }

        /// <summary>
        /// Draws the heading as a one-cell table so it can carry the theme background colour. With
        /// fullWidth the cell spans the usable page width; otherwise it is the measured bold text
        /// width plus 20 pt, e.g. a heading measuring 120 pt gets a 140 pt cell.
        /// </summary>
        protected void AddHeading(Document document, Section section, string heading, bool firstHeading = true, bool fullWidth = true)
        {
            // Skip empty headings
            if (string.IsNullOrEmpty(heading)) return;

            // Later headings get a blank line above them so consecutive tables are separated; the
            // first one sits directly below the content before it.
            if (!firstHeading)
            {
                Paragraph paragraph = section.AddParagraph();
                paragraph.AddLineBreak();
            }

            // Create a table for the heading
            Table table = section.AddTable();

            double tableWidth;
            if (fullWidth)
            {
                tableWidth = GetPageWidth(section);
            }
            else
            {
                // Measure always uses the bold style; the 20 pt added leaves room beside the text
                // inside the cell.
                tableWidth = Measure(heading, _fontHeading);
                tableWidth += 20;
            }

            table.AddColumn(Unit.FromPoint(tableWidth));
            Row row = table.AddRow();
            row.Shading.Color = headingBackgroundColor;
            // The shared heading font is recoloured on each call, so the heading colour is set at
            // the moment the heading is added.
            _fontHeading.Color = headingForegroundColor;
            row.Cells[0].AddParagraph().AddFormattedText(heading, _fontHeading);
            // Add an empty line
            Paragraph paragraph2 = section.AddParagraph();
            paragraph2.AddLineBreak();
        }

        /// <summary>
        /// Writes a bold black line in the header-cell font family and size, as they are at call
        /// time, into the last section; skipNewLine drops the blank line that otherwise separates
        /// it from the next table.
        /// </summary>
        protected void AddSubHeading(Document document, string subHeading, bool skipNewLine = false)
        {
            // Skip empty sub-headings
            if (string.IsNullOrEmpty(subHeading)) return;

            Font fontSubHeading = new Font()
            {
                Name = _fontHeaderCells.Name,
                Size = _fontHeaderCells.Size,
                Color = Colors.Black,
                Bold = true,
            };

            document.LastSection.AddParagraph().AddFormattedText(subHeading, fontSubHeading);

            if (!skipNewLine)
            {
                Paragraph paragraph = document.LastSection.AddParagraph();
                paragraph.AddLineBreak();
            }
        }

        /// <summary>
        /// The table gets black borders; the caller adds the columns, and must do so before any
        /// rows.
        /// </summary>
        protected Table AddTable(Document document)
        {
            Table table = document.LastSection.AddTable();
            table.Borders.Color = new Color(0, 0, 0);
            return table;
        }

        /// <summary>
        /// Appends one row whose cell i receives values[i], so the table needs at least
        /// values.Length columns. Header-style rows use a bold header font on the header background
        /// and are marked as heading format, so MigraDoc repeats them at the top of each page the
        /// table spans; they also reset the stripe counter.
        /// </summary>
        protected void AddRow(Table table, string[] values, bool tableHeader = false, bool oneRowTable = false)
        {
            Row row = table.AddRow();
            Font font = null;
            if (tableHeader)
            {
                font = new Font()
                {
                    Name = _fontHeaderCells.Name,
                    Size = _fontHeaderCells.Size,
                    Color = headerRowForegroundColor,
                    Bold = true,
                };
                row.HeadingFormat = true;
                row.Format.Font.Bold = true;
                row.Shading.Color = headerRowBackgroundColor;
                row.BottomPadding = 4;
                row.TopPadding = 4;

                // Resetting here makes the first data row after any header-style row start the
                // stripe pattern again.
                this.rowIndex = 0;
                if (oneRowTable)
                {
                    // With a single data row, KeepWith = 1 keeps the header and that row together
                    // on one page.
                    row.KeepWith = 1;
                }
            }
            else
            {
                row.BottomPadding = 1;
                row.TopPadding = 1;
                // rowIndex counts from zero, so the first data row (index 0, row 1 when counted
                // from one) takes the odd-row colours, the second the even-row colours, and so on.
                if (rowIndex % 2 == 0)
                {
                    row.Shading.Color = oddRowBackgroundColor;
                    font = new Font()
                    {
                        Name = _fontCells.Name,
                        Size = _fontCells.Size,
                        Color = oddRowForegroundColor
                    };
                } else
                {
                    row.Shading.Color = evenRowBackgroundColor;
                    font = new Font()
                    {
                        Name = _fontCells.Name,
                        Size = _fontCells.Size,
                        Color = evenRowForegroundColor
                    };
                }
                rowIndex++;
            }


            for (int i = 0; i < values.Length; i++)
            {
                row[i].AddParagraph().AddFormattedText(values[i], font);
            }
        }

        /// <summary>
        /// Full path from RawTable to MigraDoc table: optional heading and sub-heading, column
        /// widths from measured content, an interactive shrink when the table is wider than the
        /// page, optional stretch to full width, then the header row, data rows and a totals row
        /// for aggregated columns. firstTable only decides whether the heading gets a blank line
        /// above it.
        /// </summary>
        protected void AddCompleteTable(
            Document document,
            RawTable rawTable,
            bool fullWidth,
            bool firstTable,
            string subHeading = null,
            bool skipNewLine = false)
        {
            if (!string.IsNullOrEmpty(rawTable.Heading))
            {
                AddHeading(document, document.LastSection, rawTable.Heading, firstTable, fullWidth);
            }

            AddSubHeading(document, subHeading, skipNewLine);

            Table table = AddTable(document);

            int columnsCount = rawTable.Columns.Count;
            double[] columnWidths = new double[columnsCount];
            double tableWidth = 0;
            // Five points are added to every measured column width as cell padding.
            double padding = 5;

            double pageWidth = GetPageWidth(document.LastSection);

            for (int i = 0; i < columnsCount; i++)
            {
                // GetWidthOfColumn receives both fonts, so both header text and cell text can
                // decide the width.
                columnWidths[i] = rawTable.GetWidthOfColumn(i, _fontHeaderCells, _fontCells) + padding;
                tableWidth += columnWidths[i];
            }

            double emptyWidth = pageWidth - tableWidth;

            // If table is too wide for the page, ask user if size should be decreased
            if (tableWidth > pageWidth)
            {
                string message = "Die Tabelle ist zu breit für die Seite.\n\nSoll die Schriftgröße automatisch verkleinert werden, damit die Tabelle auf die Seite passt?";
                // The question is owned by the currently active WPF window, or by the window from
                // WindowHelper.GetSafeOwner when none is active.
                var ownerWindow = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive) ?? GTP.Utils.WindowHelper.GetSafeOwner();
                var res = GTP.Services.DialogService.Confirm(
                    message,
                    ownerWindow,
                    "Tabelle zu breit",
                    primaryButtonText: "Ja",
                    secondaryButtonText: "Nein"
                );
                bool shouldDecrease = res;
                
                if (shouldDecrease)
                {
                    double minFontSize = 6.0; // Minimum font size for readability
                    double decreaseStep = 0.5; // Decrease by 0.5 points at a time
                    // The current fonts are kept so they can be put back if even the minimum size
                    // does not fit.
                    Font originalCellsFont = _fontCells;
                    Font originalHeaderFont = _fontHeaderCells;
                    
                    // Each pass lowers both fonts by 0.5 pt, never below 6 pt, and measures every
                    // column again; the loop stops once the table fits or the cell font reaches 6
                    // pt. Example: a 9 pt cell font takes at most six passes (8.5, 8 … 6). The
                    // header font is clamped on its own and may still be above 6 pt when the loop
                    // ends.
                    while (tableWidth > pageWidth && _fontCells.Size.Point > minFontSize)
                    {
                        // Decrease font sizes proportionally
                        double newCellsSize = Math.Max(minFontSize, _fontCells.Size.Point - decreaseStep);
                        double newHeaderSize = Math.Max(minFontSize, _fontHeaderCells.Size.Point - decreaseStep);
                        
                        // The new fonts carry only name and size; AddRow and AddSubHeading copy
                        // just these two properties and set colours themselves.
                        _fontCells = new Font { Name = _fontCells.Name, Size = newCellsSize };
                        _fontHeaderCells = new Font { Name = _fontHeaderCells.Name, Size = newHeaderSize };
                        
                        // Recalculate column widths with smaller fonts
                        tableWidth = 0;
                        for (int i = 0; i < columnsCount; i++)
                        {
                            columnWidths[i] = rawTable.GetWidthOfColumn(i, _fontHeaderCells, _fontCells) + padding;
                            tableWidth += columnWidths[i];
                        }
                    }
                    
                    // If still too wide, show warning
                    if (tableWidth > pageWidth)
                    {
                        // When 6 pt still does not fit, the user is told and the widths are
                        // measured again with the original fonts, so the table is printed at its
                        // original font size.
                        string warnMessage = $"Tabelle konnte nicht ausreichend verkleinert werden.\nMindest-Schriftgröße von {minFontSize} Punkten erreicht.";
                        GTP.Services.DialogService.ShowError(warnMessage, ownerWindow, "Anpassung nicht vollständig");
                        // Restore original fonts before continuing
                        _fontCells = originalCellsFont;
                        _fontHeaderCells = originalHeaderFont;
                        // Recalculate with original fonts
                        tableWidth = 0;
                        for (int i = 0; i < columnsCount; i++)
                        {
                            columnWidths[i] = rawTable.GetWidthOfColumn(i, _fontHeaderCells, _fontCells) + padding;
                            tableWidth += columnWidths[i];
                        }
                    }
                }
            }

            // Recalculate empty width after potential font size adjustments
            emptyWidth = pageWidth - tableWidth;

            // Spare width is shared equally among the columns only for full-width tables that fit;
            // e.g. a 450 pt table on a 520 pt page spreads 70 pt over 7 columns, 10 pt each.
            if (fullWidth && emptyWidth > 0)
            {
                // Fill available space
                double additionalWidth = emptyWidth / columnsCount;
                for (int i = 0; i < columnsCount; i++)
                {
                    columnWidths[i] += additionalWidth;
                }
            }

            // Columns must exist before the first row is added, because MigraDoc creates a row's
            // cells from the table's current columns.
            for (int i = 0; i < columnsCount; i++)
            {
                var column = table.AddColumn(Unit.FromPoint(columnWidths[i]));
                column.Format.Alignment = rawTable.Columns[i].Alignment;
            }

            AddRow(table, rawTable.Columns.Select(c => c.Header).ToArray(), true, rawTable.Rows.Count == 1);

            for (int i = 0; i < rawTable.Rows.Count; i++)
            {
                AddRow(table, rawTable.Rows[i].Cells.ToArray());
            }

            // Check if we have aggregated columns
            bool hasAggregation = rawTable.Columns.Any(c => c.ShouldAggregate);
            if (hasAggregation)
            {
                // Create aggregation row
                string[] aggregationValues = new string[columnsCount];
                for (int colIndex = 0; colIndex < columnsCount; colIndex++)
                {
                    var column = rawTable.Columns[colIndex];
                    if (column.ShouldAggregate)
                    {
                        if (column.AggregationType == AggregationType.Sum)
                        {
                            double sum = 0;
                            bool hasDecimals = false;
                            
                            // Sum all values in this column
                            foreach (var row in rawTable.Rows)
                            {
                                // Cells that do not parse as numbers under the current culture are
                                // skipped instead of failing the sum.
                                if (double.TryParse(row.Cells[colIndex], out double value))
                                {
                                    sum += value;
                                    // Check if this value has decimals
                                    if (!hasDecimals && value != Math.Floor(value))
                                    {
                                        hasDecimals = true;
                                    }
                                }
                            }
                            
                            // Format based on whether we have decimals
                            if (hasDecimals)
                            {
                                aggregationValues[colIndex] = sum.ToString("N2"); // Format with 2 decimal places
                            }
                            else
                            {
                                aggregationValues[colIndex] = sum.ToString("N0"); // Format as integer
                            }
                        }
                        else if (column.AggregationType == AggregationType.Count)
                        {
                            // Count non-empty values in this column
                            int count = rawTable.Rows.Count(r => !string.IsNullOrWhiteSpace(r.Cells[colIndex]));
                            // The cell's value plays no part in the count: a cell holding 0 is
                            // counted the same as any other non-blank cell.
                            aggregationValues[colIndex] = count.ToString("N0"); // Format as integer
                        }
                    }
                    else
                    {
                        aggregationValues[colIndex] = ""; // Empty for non-aggregated columns
                    }
                }
                // Passing true gives the totals row the header styling (bold, header colours); it
                // is also marked as heading format and resets rowIndex.
                AddRow(table, aggregationValues, true); // true = bold formatting
            }
        }

        /// <summary>
        /// Add multiple tables to the document as headering+table
        /// </summary>
        protected void AddCompleteTables(
            Document document,
            RawTable[] rawTables,
            bool fullWidth,
            bool newPageForEveryTable)
        {
            // i tells the first table, whose heading gets no blank line above it, apart from the
            // last, after which no page break is added.
            int i = 0;
            foreach (var rawTable in rawTables)
            {
                AddCompleteTable(
                    document,
                    rawTable,
                    fullWidth,
                    i == 0);

                // After the last table only a line break follows, so the document does not end
                // with a page break.
                if (rawTables.Length - 1 != i && newPageForEveryTable)
                {
                    // Every table on their own page -> add page break
                    document.LastSection.AddPageBreak();
                }
                else
                {
                    // New table gets a new paragraph (and so one blank row above)
                    document.LastSection.AddParagraph().AddLineBreak();
                }

                i++;
            }
        }

        /// <summary>
        /// Adds a 200 x 200 pt column chart to the cell, with one series per inner array of
        /// serieses; seriesLabels name the x-axis categories. Fixed colours are set only for one or
        /// two series; other counts keep the chart defaults.
        /// </summary>
        protected void AddBarChart(Cell cell, string label, string[] seriesLabels, double[][] serieses)
        {
            Chart chart = cell.AddChart(ChartType.Column2D);

            foreach (var series in serieses)
            {
                Series series1 = chart.SeriesCollection.AddSeries();
                series1.Add(series);
            }

            if (chart.SeriesCollection.Count == 1)
            {
                // Substring(1) drops the first character of the colour constant and 0x is put in
                // front, the hex form Color.Parse reads.
                chart.SeriesCollection[0].FillFormat.Color = Color.Parse("0x" + GTP.Common.Consts.BAR_CHART_ORANGE.Substring(1));
            }
            else if (chart.SeriesCollection.Count == 2)
            {
                // First series: Light blue
                chart.SeriesCollection[0].FillFormat.Color = Color.Parse("0x" + GTP.Common.Consts.BAR_CHART_LIGHT_BLUE.Substring(1));
                // Second series: Dark blue
                chart.SeriesCollection[1].FillFormat.Color = Color.Parse("0x" + GTP.Common.Consts.BAR_CHART_DARK_BLUE.Substring(1));
            }

            XSeries xSeries = chart.XValues.AddXSeries();
            xSeries.Add(seriesLabels);

            chart.XAxis.Title.Caption = label;

            // The y-axis tick step depends on the largest value across all series: above 10 the
            // ticks are 10 apart, otherwise 1 apart, e.g. a maximum of 8 gives ticks 0, 1 … 8. Max
            // throws on an empty sequence, so at least one value must be given.
            if (serieses.SelectMany(v => v).Max() > 10)
            {
                chart.YAxis.MajorTick = 10;
            }
            else
            {
                chart.YAxis.MajorTick = 1;
            }

            chart.YAxis.MinimumScale = 0;
            chart.YAxis.HasMajorGridlines = true;
            // The 0 format prints tick labels as whole numbers.
            chart.YAxis.TickLabels.Format = "0";
            chart.Width = Unit.FromPoint(200);
            chart.Height = Unit.FromPoint(200);
            
        }

        /// <summary>
        /// Adds a 260 x 200 pt pie chart with a single series. Only the first four slices get fixed
        /// colours; further slices keep the chart defaults. Data labels sit outside each slice and
        /// show the value as a whole number followed by the word Kinder.
        /// </summary>
        protected void AddPieChart(Cell cell, string[] seriesLabels, double[] series, string label)
        {
            Chart chart = cell.AddChart(ChartType.Pie2D);

            Series series1 = chart.SeriesCollection.AddSeries();
            series1.Add(series);

            if (series1.Elements.Count > 0)
                series1.Elements[0].FillFormat.Color = Color.Parse("0x" + GTP.Common.Consts.PIE_CHART_BLUE.Substring(1));
            if (series1.Elements.Count > 1)
                series1.Elements[1].FillFormat.Color = Color.Parse("0x" + GTP.Common.Consts.PIE_CHART_ORANGE.Substring(1));
            if (series1.Elements.Count > 2)
                series1.Elements[2].FillFormat.Color = Color.Parse("0x" + GTP.Common.Consts.PIE_CHART_DARK_GREEN.Substring(1));
            if (series1.Elements.Count > 3)
                series1.Elements[3].FillFormat.Color = Color.Parse("0x" + GTP.Common.Consts.PIE_CHART_LIGHT_GREEN.Substring(1));

            XSeries xSeries = chart.XValues.AddXSeries();
            xSeries.Add(seriesLabels);
            chart.RightArea.AddLegend();
            chart.XAxis.Title.Caption = label;
            chart.DataLabel.Type = DataLabelType.Value;
            chart.DataLabel.Position = DataLabelPosition.OutsideEnd;
            chart.DataLabel.Format = "0 Kinder";
            chart.Width = Unit.FromPoint(260);
            chart.Height = Unit.FromPoint(200);

            // The label is shown both as the x-axis title and as a paragraph after the chart in
            // the same cell.
            if (!string.IsNullOrEmpty(label))
            {
                Paragraph p = cell.AddParagraph(label);
                p.AddLineBreak();
            }
        }
        
        /// <summary>
        /// Add a hint/information box to the document for options.
        /// </summary>
        protected void AddHint(Document document, string message)
        {
            // The box is a single paragraph whose own shading and red border frame it, with red
            // text from the hint font.
            var paragraph = document.LastSection.AddParagraph();
            paragraph.Format.Shading.Color = new Color(255, 229, 229);
            paragraph.Format.Borders.Color = Colors.Red;
            // Add a tiny margin inside the box by adjusting left indent
            paragraph.Format.LeftIndent = 8;
            paragraph.Format.RightIndent = 24; // Increased margin to the right to avoid text too close to border

            // Borders.Distance puts 8 pt between the border and the text.
            paragraph.Format.Borders.Distance = 8; // more vertical padding inside box
            paragraph.AddFormattedText(message, _fontHint);
            // Add an empty line after the hint box
            document.LastSection.AddParagraph().AddLineBreak();
        }

        /// <summary>
        /// A count of zero or less adds nothing.
        /// </summary>
        protected void AddBlankLine(Document document, int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Paragraph paragraph = document.LastSection.AddParagraph();
                paragraph.AddLineBreak();
            }
        }

        /// <summary>
        /// The alpha channel of the WPF colour is dropped; only R, G and B are carried over.
        /// </summary>
        protected Color ToMigraDocColor(System.Windows.Media.Color color)
        {
            return new Color(color.R, color.G, color.B);
        }

        /// <summary>
        /// Usable width between the left and right margins, in points. For landscape the default
        /// page height serves as the width, because the page is turned.
        /// </summary>
        protected static double GetPageWidth(Section section)
        {
            if (section.PageSetup.Orientation == MigraDoc.DocumentObjectModel.Orientation.Landscape)
            {
                return section.Document.DefaultPageSetup.PageHeight.Point - section.PageSetup.LeftMargin.Point - section.PageSetup.RightMargin.Point;
            }
            else
            {
                return section.Document.DefaultPageSetup.PageWidth.Point - section.PageSetup.LeftMargin.Point - section.PageSetup.RightMargin.Point;
            }
        }

        // A shared static measurement graphics for width calculations outside of report generation time
        public static XGraphics _measurementGraphics;

        /// <summary>
        /// Width in points of str in the font's family and size, always measured in the bold style
        /// whatever the font's own Bold setting.
        /// </summary>
        public static double Measure(string str, Font font)
        {
            XFont xFont = new XFont(font.Name, font.Size.Point, XFontStyle.Bold);
            XSize size = _measurementGraphics.MeasureString(str, xFont);
            return size.Width;
        }

        /// <summary>
        /// Counterpart of GetPageWidth: usable height between the top and bottom margins, with the
        /// default page width taken as the height in landscape.
        /// </summary>
        protected static double GetPageHeight(Section section)
        {
            if (section.PageSetup.Orientation == MigraDoc.DocumentObjectModel.Orientation.Landscape)
            {
                return section.Document.DefaultPageSetup.PageWidth.Point - section.PageSetup.TopMargin.Point - section.PageSetup.BottomMargin.Point;
            }
            else
            {
                return section.Document.DefaultPageSetup.PageHeight.Point - section.PageSetup.TopMargin.Point - section.PageSetup.BottomMargin.Point;
            }
        }

        // Calculate the height of a text given the available width
        public static double MeasureHeight(string str, Font font, double maxWidth = double.MaxValue)
        {
            // An empty string counts as one font size, not the 1.2 line height used below;
            // CalculateRouteCardHeight calls it this way to estimate a header row.
            if (string.IsNullOrEmpty(str)) return font.Size.Point;

            // Example: two lines in a 10 pt font, one of them wrapping once, give 3 × 12 = 36 pt.
            XFont xFont = new XFont(font.Name, font.Size.Point, XFontStyle.Bold);

            string[] lines = str.Split('\n');

            // Each '\n' adds a line; a string ending in '\n' also counts the empty line after it.
            int heightMultiplier = lines.Count();

            // Wrapping is estimated only when a width is given: a line measuring 250 pt in a 100
            // pt column needs ceil(2.5) = 3 lines, so 2 are added. Word breaks are not simulated.
            if (maxWidth < double.MaxValue)
            {
                foreach (var line in lines)
                {
                    XSize size = _measurementGraphics.MeasureString(line, xFont);
                    if (size.Width > maxWidth)
                    {
                        // This line will need to wrap
                        int wrapCount = (int)Math.Ceiling(size.Width / maxWidth) - 1;
                        heightMultiplier += wrapCount;
                    }
                }
            }

            // Add one lines height
            double oneLinesHeight = font.Size.Point * 1.2;
            // Add the height multiplied by the number of lines
            return heightMultiplier * oneLinesHeight;
        }

        /// <summary>
        /// Calculate the estimated height of a route card for a student.
        /// </summary>
        protected double CalculateRouteCardHeight(string studentName, RawTable rawTable, double pageWidth)
        {
            // Sums estimated heights: the student name plus 10 pt, a header row of one font size
            // plus 8 pt, each data row as its tallest cell plus 2 pt, and 20 pt after the table.
            // With a 10 pt header font and no name, the header alone adds 18 pt.
            double height = 0;

            // Student name height
            if (!string.IsNullOrEmpty(studentName))
            {
                height += MeasureHeight(studentName, _fontHeaderCells) + 10;
            }

            // Header row height
            double headerRowHeight = MeasureHeight("", _fontHeaderCells) + 8;
            height += headerRowHeight;

            // Data rows height
            foreach (var row in rawTable.Rows)
            {
                double cellHeight = 0;
                for (int i = 0; i < row.Cells.Count && i < rawTable.Columns.Count; i++)
                {
                    // Columns are taken to share pageWidth equally; cells beyond the number of
                    // columns are left out by the loop condition.
                    double columnWidth = pageWidth / rawTable.Columns.Count;
                    double cellContentHeight = MeasureHeight(row.Cells[i], _fontCells, columnWidth);
                    cellHeight = Math.Max(cellHeight, cellContentHeight);
                }
                height += cellHeight + 2; // Add padding
            }

            // Extra padding after table
            height += 20;

            return height;
        }
    }
}
