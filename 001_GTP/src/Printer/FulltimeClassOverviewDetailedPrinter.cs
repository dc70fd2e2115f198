/*
 * Produces a per-class table of how many children take one to five full-time days, with a total
 * column per class and a closing sum row. Class rows come from the report's detailed overview
 * after grade-level rows and total rows are dropped. The sum row is printed only if the report
 * holds a total row, but its values are recomputed from the kept class rows rather than taken from
 * that row. The layout matches the per-grade printer; the differences are the source rows and how
 * totals are produced.
 */
using System.Linq;
using GTP.Common;
using GTP.Config;
using GTP.Entities;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using GTP.Types;
using GTP.Extensions;

namespace GTP.Printer
{
    public class FulltimeClassOverviewDetailedPrinter : AbstractPrinter
    {
        /// <summary>
        /// Read only for the absence flag and the detailed rows.
        /// </summary>
        private Report report;

        public FulltimeClassOverviewDetailedPrinter(Configuration configuration, Report report, string licenceOwner) : base(configuration, licenceOwner)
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
            AddHeading(document, document.LastSection, "Ganztagsverteilung nach Klassen");

            // Add info about detailed view
            Paragraph infoPara = document.LastSection.AddParagraph("Detaillierte Ansicht nach einzelnen Klassen");
            // A small italic subtitle with half a centimetre of space below it, separating it from
            // the table.
            infoPara.Format.Font.Size = 10;
            infoPara.Format.Font.Italic = true;
            infoPara.Format.SpaceAfter = Unit.FromCentimeter(0.5);

            // Get detailed data
            var detailedData = report.FulltimeClassOverviewDetailed.Where(x => !x.IsGradeLevel && !x.IsTotalRow).ToList();

            // Create table
            Table table = AddTable(document);
            // Thin dark-grey borders and no left indent. The widths below add up to 3 + 5 × 2.5 +
            // 3 = 18.5 cm: one class column, five day columns and a total column, filled as cells
            // 0 to 6 in every row.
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
            // HeadingFormat makes MigraDoc repeat this row at the top of each page the table
            // spans.
            headerRow.HeadingFormat = true;
            headerRow.Format.Alignment = ParagraphAlignment.Center;
            headerRow.Format.Font.Bold = true;
            headerRow.Shading.Color = Colors.LightGray;
            headerRow.Cells[0].AddParagraph("Klasse");
            headerRow.Cells[0].Format.Alignment = ParagraphAlignment.Left; // Left-align Klasse column
            headerRow.Cells[1].AddParagraph("1 Tag");
            headerRow.Cells[2].AddParagraph("2 Tage");
            headerRow.Cells[3].AddParagraph("3 Tage");
            headerRow.Cells[4].AddParagraph("4 Tage");
            headerRow.Cells[5].AddParagraph("5 Tage");
            headerRow.Cells[6].AddParagraph("Summe");

            // Add data rows
            foreach (var row in detailedData)
            {
                // One row per kept class, in the order of the report's collection. If no class
                // rows remain, only the header and possibly the sum row are printed.
                Row dataRow = table.AddRow();
                dataRow.Cells[0].AddParagraph(row.ClassName);
                dataRow.Cells[0].Format.Alignment = ParagraphAlignment.Left; // Left-align class names
                // "0.##" prints at most two decimals and drops trailing zeros, using the current
                // culture's decimal separator: 3 prints as "3", 2.5 as "2.5" and 1.234 as "1.23".
                dataRow.Cells[1].AddParagraph(row.OneDay.ToString("0.##"));
                dataRow.Cells[2].AddParagraph(row.TwoDays.ToString("0.##"));
                dataRow.Cells[3].AddParagraph(row.ThreeDays.ToString("0.##"));
                dataRow.Cells[4].AddParagraph(row.FourDays.ToString("0.##"));
                dataRow.Cells[5].AddParagraph(row.FiveDays.ToString("0.##"));
                dataRow.Cells[6].AddParagraph(row.Total.ToString("0.##"));
                
                // Make total column bold
                dataRow.Cells[6].Format.Font.Bold = true;
                // Light grey (240,240,240) marks each class's total cell; the sum row uses its own
                // blue-grey row shading instead.
                dataRow.Cells[6].Shading.Color = new Color(240, 240, 240);
            }

            // Add total row
            var totalRow = report.FulltimeClassOverviewDetailed.FirstOrDefault(x => x.IsTotalRow);
            // The report's total row acts only as a switch: without it no sum row is printed, and
            // with it its figures are still not used.
            if (totalRow != null)
            {
                // Calculate calculated totals from detailed data to ensure correctness
                var calculatedTotal = new FullTimeClassOverviewReportLine
                {
                    ClassName = "Gesamt",
                    OneDay = detailedData.Sum(x => x.OneDay),
                    TwoDays = detailedData.Sum(x => x.TwoDays),
                    ThreeDays = detailedData.Sum(x => x.ThreeDays),
                    FourDays = detailedData.Sum(x => x.FourDays),
                    FiveDays = detailedData.Sum(x => x.FiveDays)
                };
                
                // Calculate the actual total from calculated data
                calculatedTotal.Total = calculatedTotal.OneDay + calculatedTotal.TwoDays + 
                                      calculatedTotal.ThreeDays + calculatedTotal.FourDays + 
                                      calculatedTotal.FiveDays;

                // Add total row with correct values
                Row totalDataRow = table.AddRow();
                // Worked example: two classes with OneDay 3 and 2 and TwoDays 1 and 4 give OneDay
                // 5 and TwoDays 5. Total adds the five day sums rather than the classes' own Total
                // values, so it always matches the day columns shown in this row.
                totalDataRow.Format.Font.Bold = true;
                // Bold text and blue-grey (220,230,241) shading on the whole row set the sum row
                // apart; the per-grade printer marks its total row the same way.
                totalDataRow.Shading.Color = new Color(220, 230, 241);
                    
                // The label is the fixed text "Gesamt" set above, not the ClassName of the
                // report's total row.
                totalDataRow.Cells[0].AddParagraph(calculatedTotal.ClassName);
                totalDataRow.Cells[0].Format.Alignment = ParagraphAlignment.Left; // Left-align total label
                totalDataRow.Cells[1].AddParagraph(calculatedTotal.OneDay.ToString("0.##"));
                totalDataRow.Cells[2].AddParagraph(calculatedTotal.TwoDays.ToString("0.##"));
                totalDataRow.Cells[3].AddParagraph(calculatedTotal.ThreeDays.ToString("0.##"));
                totalDataRow.Cells[4].AddParagraph(calculatedTotal.FourDays.ToString("0.##"));
                totalDataRow.Cells[5].AddParagraph(calculatedTotal.FiveDays.ToString("0.##"));
                totalDataRow.Cells[6].AddParagraph(calculatedTotal.Total.ToString("0.##"));
            }

            return document;
        }
    }
}
