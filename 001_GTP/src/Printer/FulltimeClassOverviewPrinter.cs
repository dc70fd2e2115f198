/*
 * Prints the per-grade full-time distribution: a heading, a short italic subtitle and one table
 * whose rows come in order from the report's aggregated overview. Every row is printed exactly as
 * supplied, including the report's own total row, which differs only in styling. Nothing is
 * recomputed here, so the figures shown are exactly those in the report.
 */
using GTP.Common;
using GTP.Config;
using GTP.Entities;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using GTP.Types;
using GTP.Extensions;

namespace GTP.Printer
{
    public class FulltimeClassOverviewPrinter : AbstractPrinter
    {
        /// <summary>
        /// Read only for the absence flag and the aggregated rows.
        /// </summary>
        private Report report;

        public FulltimeClassOverviewPrinter(Configuration configuration, Report report, string licenceOwner) : base(configuration, licenceOwner)
        {
            this.report = report;
        }

        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(orientation);
        }

        private Document GenerateDocument(GTPOrientation orientation)
        {
            Document document = PrepareDocument(orientation);

            // Add absent hint if necessary
            if (report.HasAbsentSchoolClasses)
            {
                AddHint(document, Common.Consts.ABSENT_HINT_MESSAGE);
            }

            // Add title
            AddHeading(document, document.LastSection, "Ganztagsverteilung nach Jahrgängen");

            // Add info about aggregated view
            Paragraph infoPara = document.LastSection.AddParagraph("Aggregierte Ansicht nach Klassenstufen");
            // Same subtitle format as the detailed class printer: 10 pt italic with 0.5 cm of
            // space after.
            infoPara.Format.Font.Size = 10;
            infoPara.Format.Font.Italic = true;
            infoPara.Format.SpaceAfter = Unit.FromCentimeter(0.5);

            // Get aggregated data
            var aggregatedData = report.FulltimeClassOverview;

            // Create table
            Table table = AddTable(document);
            // Seven columns totalling 18.5 cm (a 3 cm label, five 2.5 cm day columns and a 3 cm
            // total); each row fills cells 0 to 6 in that order.
            table.Style = "Table";
            table.Borders.Color = Colors.DarkGray;
            table.Borders.Width = 0.25;
            table.Rows.LeftIndent = 0;

            // Add columns
            table.AddColumn(Unit.FromCentimeter(3.0)).Format.Alignment = ParagraphAlignment.Left;  // Class name
            table.AddColumn(Unit.FromCentimeter(2.5)).Format.Alignment = ParagraphAlignment.Center; // 1 day
            table.AddColumn(Unit.FromCentimeter(2.5)).Format.Alignment = ParagraphAlignment.Center; // 2 days
            table.AddColumn(Unit.FromCentimeter(2.5)).Format.Alignment = ParagraphAlignment.Center; // 3 days
            table.AddColumn(Unit.FromCentimeter(2.5)).Format.Alignment = ParagraphAlignment.Center; // 4 days
            table.AddColumn(Unit.FromCentimeter(2.5)).Format.Alignment = ParagraphAlignment.Center; // 5 days
            table.AddColumn(Unit.FromCentimeter(3.0)).Format.Alignment = ParagraphAlignment.Center; // Total

            // Add header
            Row headerRow = table.AddRow();
            // Marked as a heading so it repeats on every page of a long table.
            headerRow.HeadingFormat = true;
            headerRow.Format.Alignment = ParagraphAlignment.Center;
            headerRow.Format.Font.Bold = true;
            headerRow.Shading.Color = Colors.LightGray;
            headerRow.Cells[0].AddParagraph("Jahrgang");
            headerRow.Cells[0].Format.Alignment = ParagraphAlignment.Left; // Left-align Jahrgang column
            headerRow.Cells[1].AddParagraph("1 Tag");
            headerRow.Cells[2].AddParagraph("2 Tage");
            headerRow.Cells[3].AddParagraph("3 Tage");
            headerRow.Cells[4].AddParagraph("4 Tage");
            headerRow.Cells[5].AddParagraph("5 Tage");
            headerRow.Cells[6].AddParagraph("Summe");

            // Add data rows
            foreach (var row in aggregatedData)
            {
                // Rows appear in the collection's order, so the report's total row prints wherever
                // the report places it. An empty collection leaves only the header.
                Row dataRow = table.AddRow();
                
                // Bold text and blue-grey shading are set on the row before its cells are filled,
                // so they apply to all seven cells of the total row.
                if (row.IsTotalRow)
                {
                    dataRow.Format.Font.Bold = true;
                    dataRow.Shading.Color = new Color(220, 230, 241);
                }

                dataRow.Cells[0].AddParagraph(row.ClassName);
                dataRow.Cells[0].Format.Alignment = ParagraphAlignment.Left; // Left-align class names
                // "0.##" shows up to two decimals without trailing zeros: 4 prints as "4" and 4.5
                // as "4.5".
                dataRow.Cells[1].AddParagraph(row.OneDay.ToString("0.##"));
                dataRow.Cells[2].AddParagraph(row.TwoDays.ToString("0.##"));
                dataRow.Cells[3].AddParagraph(row.ThreeDays.ToString("0.##"));
                dataRow.Cells[4].AddParagraph(row.FourDays.ToString("0.##"));
                dataRow.Cells[5].AddParagraph(row.FiveDays.ToString("0.##"));
                dataRow.Cells[6].AddParagraph(row.Total.ToString("0.##"));
                
                // Shade total column for non-total rows
                if (!row.IsTotalRow)
                {
                    // Non-total rows get a light grey total cell; the total row keeps its
                    // blue-grey row shading, so the grey does not break it.
                    dataRow.Cells[6].Shading.Color = new Color(240, 240, 240);
                }
            }

            return document;
        }
    }
}
