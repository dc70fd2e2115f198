/*
 * Base for printable school letters, which builds a MigraDoc document from small layout helpers.
 * PrepareParentDocument comes first: it creates the document with one portrait section and the
 * licence and page footer. Every other helper appends to the document's last section, so the order
 * of the calls is the order on the page. Text goes in as runs that each carry a full font, built
 * from the inherited cell font name and an explicit size. The rich variants also split text at
 * double asterisks into bold and normal runs. The school name and address come from the template
 * service.
 */
using System;
using System.Collections.Generic;
using GTP.Common;
using GTP.Config;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.DocumentObjectModel.Shapes;

namespace GTP.Printer
{
    /// <summary>
    /// Base class for school-internal documents (letters to parents, reports, ...).
    /// </summary>
    public abstract class AbstractParentDocumentPrinter : AbstractPrinter
    {
        /// <summary>
        /// Supplies the school name and fills the bracketed placeholders in the header's address
        /// line.
        /// </summary>
        protected readonly SchoolInfoTemplateService _templateService;

        /// <summary>
        /// Sizes in points for body text, main headings and subheadings.
        /// </summary>
        protected const int BodyFontSize = 11;
        protected const int H1FontSize = 15;
        protected const int H2FontSize = 12;
        /// <summary>
        /// Printed as a blank line to write on, after labels and in place of empty table values.
        /// </summary>
        protected const string FillLine = "_______________________________________________";

        protected AbstractParentDocumentPrinter(Configuration configuration, string licenceOwner, SchoolInfoTemplateService templateService)
            : base(configuration, licenceOwner)
        {
            // When no template service is passed, one is built from the same configuration, so the
            // field is never null.
            _templateService = templateService ?? new SchoolInfoTemplateService(configuration);
        }

        /// <summary>
        /// Prepares a document with footer (licence, page x/y) for school-internal letters.
        /// </summary>
        protected Document PrepareParentDocument()
        {
            Document migraDocument = new Document();
            Section section = migraDocument.AddSection();
            section.PageSetup.Orientation = Orientation.Portrait;
            section.PageSetup.TopMargin = Unit.FromCentimeter(1.8);
            section.PageSetup.BottomMargin = Unit.FromCentimeter(1.8);
            section.PageSetup.LeftMargin = Unit.FromCentimeter(2);
            section.PageSetup.RightMargin = Unit.FromCentimeter(2);

            Paragraph footerParagraph = section.Footers.Primary.AddParagraph();
            // With 2 cm side margins, a 21 cm wide page leaves 17 cm of text width, so this
            // right-aligned tab puts the page counter flush with the right margin.
            footerParagraph.Format.TabStops.AddTabStop(Unit.FromCentimeter(17), TabAlignment.Right);
            footerParagraph.AddFormattedText($"{Consts.APP_TITLE}. Lizensiert für {licenceOwner}", _fontFooter);
            footerParagraph.AddTab();
            footerParagraph.AddText("Seite ");
            // The page and page-count fields are filled in when the document is rendered, giving
            // for example "Seite 2 / 3" on every page of a multi-page letter.
            footerParagraph.AddPageField();
            footerParagraph.AddText(" / ");
            footerParagraph.AddNumPagesField();

            return migraDocument;
        }

        /// <summary>
        /// Adds a small school header (name and address) at the top of each letter.
        /// </summary>
        protected void AddSchoolHeader(Document document)
        {
            // Writes into the last section, so it needs a document from PrepareParentDocument.
            // Call it before the body so the header stands at the top.
            Section section = document.LastSection;
            Paragraph name = section.AddParagraph();
            name.Format.SpaceAfter = Unit.FromPoint(2);
            AddBoldRun(name, _templateService.SchoolName, BodyFontSize);

            // The template service substitutes the bracketed placeholders before the line is
            // printed.
            string addressLine = _templateService.Replace("[ANSCHRIFT SCHULE] · Telefon: [TELEFON SCHULE] · E-Mail: [E-MAIL SCHULE]");
            Paragraph address = section.AddParagraph();
            address.Format.SpaceAfter = Unit.FromPoint(12);
            AddNormalRun(address, addressLine, BodyFontSize);

            // An empty paragraph whose bottom border draws a gray rule under the address, followed
            // by 12 points of space.
            Paragraph rule = section.AddParagraph();
            rule.Format.Borders.Bottom = new Border { Style = BorderStyle.Single, Width = Unit.FromPoint(0.5), Color = Colors.Gray };
            rule.Format.SpaceAfter = Unit.FromPoint(12);
        }

        protected void AddHeading1(Document document, string text)
        {
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.SpaceBefore = Unit.FromPoint(6);
            paragraph.Format.SpaceAfter = Unit.FromPoint(10);
            AddBoldRun(paragraph, text, H1FontSize);
        }

        protected void AddHeading2(Document document, string text)
        {
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.SpaceBefore = Unit.FromPoint(10);
            paragraph.Format.SpaceAfter = Unit.FromPoint(4);
            AddBoldRun(paragraph, text, H2FontSize);
        }

        protected void AddParagraph(Document document, string text)
        {
            // Empty text adds nothing, unlike AddParagraphWithBoldLead, which always adds a
            // paragraph.
            if (string.IsNullOrEmpty(text)) return;
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.SpaceAfter = Unit.FromPoint(6);
            paragraph.Format.Font.Size = BodyFontSize;
            AddNormalRun(paragraph, text, BodyFontSize);
        }

        /// <summary>
        /// Adds a paragraph with a bold lead-in text followed by a normal part (e.g. "Zeit: " + "07:30 - 08:15 Uhr").
        /// </summary>
        protected void AddParagraphWithBoldLead(Document document, string boldLead, string rest)
        {
            // The paragraph is created even when both parts are empty, which leaves 6 points of
            // blank space.
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.SpaceAfter = Unit.FromPoint(6);
            if (!string.IsNullOrEmpty(boldLead)) AddBoldRun(paragraph, boldLead, BodyFontSize);
            if (!string.IsNullOrEmpty(rest)) AddNormalRun(paragraph, rest, BodyFontSize);
        }

        protected void AddBullet(Document document, string text, string boldLead = null)
        {
            Paragraph paragraph = document.LastSection.AddParagraph();
            // Hanging indent: the first line starts 0.6 cm left of the others, so the bullet sits
            // at the margin and wrapped lines start at 0.6 cm.
            paragraph.Format.LeftIndent = Unit.FromCentimeter(0.6);
            paragraph.Format.FirstLineIndent = Unit.FromCentimeter(-0.6);
            paragraph.Format.SpaceAfter = Unit.FromPoint(4);
            paragraph.Format.Font.Size = BodyFontSize;
            AddNormalRun(paragraph, "•  ", BodyFontSize);
            if (!string.IsNullOrEmpty(boldLead)) AddBoldRun(paragraph, boldLead, BodyFontSize);
            // A null or empty text still leaves the bullet on its own, because only the runs skip
            // empty strings.
            AddNormalRun(paragraph, text, BodyFontSize);
        }

        protected void AddNumbered(Document document, string number, string text, string boldLead = null)
        {
            Paragraph paragraph = document.LastSection.AddParagraph();
            // Same hanging indent as a bullet but 0.8 cm wide, giving the number and its two
            // spaces more room.
            paragraph.Format.LeftIndent = Unit.FromCentimeter(0.8);
            paragraph.Format.FirstLineIndent = Unit.FromCentimeter(-0.8);
            paragraph.Format.SpaceAfter = Unit.FromPoint(4);
            paragraph.Format.Font.Size = BodyFontSize;
            AddNormalRun(paragraph, number + "  ", BodyFontSize);
            if (!string.IsNullOrEmpty(boldLead)) AddBoldRun(paragraph, boldLead, BodyFontSize);
            AddNormalRun(paragraph, text, BodyFontSize);
        }

        protected void AddCheckboxLine(Document document, string text)
        {
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.LeftIndent = Unit.FromCentimeter(0.6);
            paragraph.Format.FirstLineIndent = Unit.FromCentimeter(-0.6);
            paragraph.Format.SpaceAfter = Unit.FromPoint(4);
            paragraph.Format.Font.Size = BodyFontSize;
            AddNormalRun(paragraph, "☐  ", BodyFontSize);
            AddNormalRun(paragraph, text, BodyFontSize);
        }

        /// <summary>
        /// Adds a line with a label followed by a blank fill-in line.
        /// </summary>
        protected void AddFillLine(Document document, string label)
        {
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.SpaceAfter = Unit.FromPoint(8);
            paragraph.Format.Font.Size = BodyFontSize;
            // Without a label the paragraph holds only the underscore line.
            if (!string.IsNullOrEmpty(label)) AddNormalRun(paragraph, label + "  ", BodyFontSize);
            AddNormalRun(paragraph, FillLine, BodyFontSize);
        }

        /// <summary>
        /// Adds a two-column table with a label and its value (or a fill-in line if the value is empty) for each row.
        /// </summary>
        protected void AddKeyValueFillTable(Document document, params IEnumerable<(string label, string value)> rows)
        {
            Table table = document.LastSection.AddTable();
            table.Borders.Width = 0.5;
            table.Borders.Color = Colors.LightGray;
            table.Format.Font.Size = BodyFontSize;

            // The two columns add up to 17 cm, the same text width the footer tab uses.
            table.AddColumn(Unit.FromCentimeter(7.5));
            table.AddColumn(Unit.FromCentimeter(9.5));

            foreach (var row in rows)
            {
                Row tableRow = table.AddRow();
                // Padding values are in points.
                tableRow.TopPadding = 3;
                tableRow.BottomPadding = 3;
                Paragraph labelParagraph = tableRow.Cells[0].AddParagraph();
                AddNormalRun(labelParagraph, row.label ?? "", BodyFontSize);
                Paragraph valueParagraph = tableRow.Cells[1].AddParagraph();
                // A null label prints as empty, and a null, empty or whitespace value prints the
                // fill line so the reader can write it in.
                AddNormalRun(valueParagraph, string.IsNullOrWhiteSpace(row.value) ? FillLine : row.value, BodyFontSize);
            }
            // The empty paragraph after the table adds 4 points of space before whatever follows.
            document.LastSection.AddParagraph().Format.SpaceAfter = Unit.FromPoint(4);
        }

        protected void AddQuote(Document document, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.LeftIndent = Unit.FromCentimeter(0.6);
            paragraph.Format.SpaceAfter = Unit.FromPoint(6);
            // All the text is italic, and there is only a left indent, with no hanging first line.
            AddItalicRun(paragraph, text, BodyFontSize);
        }

        protected void AddHorizontalRule(Document document)
        {
            Paragraph paragraph = document.LastSection.AddParagraph();
            // Built the same way as the header rule, but in light gray.
            paragraph.Format.Borders.Bottom = new Border { Style = BorderStyle.Single, Width = Unit.FromPoint(0.5), Color = Colors.LightGray };
            paragraph.Format.SpaceBefore = Unit.FromPoint(6);
            paragraph.Format.SpaceAfter = Unit.FromPoint(6);
        }

        protected void AddBoldRun(Paragraph paragraph, string text, int fontSize)
        {
            // Empty text is skipped, so callers can pass optional parts without checking them
            // first.
            if (string.IsNullOrEmpty(text)) return;
            // Each run gets a new font with the cell font name and the size passed in, so its look
            // doesn't depend on the paragraph's own font size.
            Font font = new Font(_fontCells.Name, fontSize) { Bold = true };
            paragraph.AddFormattedText(text, font);
        }

        protected void AddNormalRun(Paragraph paragraph, string text, int fontSize)
        {
            if (string.IsNullOrEmpty(text)) return;
            Font font = new Font(_fontCells.Name, fontSize);
            paragraph.AddFormattedText(text, font);
        }

        protected void AddItalicRun(Paragraph paragraph, string text, int fontSize)
        {
            if (string.IsNullOrEmpty(text)) return;
            Font font = new Font(_fontCells.Name, fontSize) { Italic = true };
            paragraph.AddFormattedText(text, font);
        }

        /// <summary>
        /// Adds a paragraph that may contain inline markdown bold markers
        /// (text between double asterisks, e.g. "**Zeit:**").
        /// </summary>
        protected void AddRichParagraph(Document document, string text, int fontSize = BodyFontSize, bool italic = false)
        {
            // Empty text adds nothing. The rich bullet, numbered and checkbox variants below add
            // their marker even then.
            if (string.IsNullOrEmpty(text)) return;
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.SpaceAfter = Unit.FromPoint(6);
            AppendRich(paragraph, text, fontSize, italic);
        }

        protected void AddRichBullet(Document document, string text, int fontSize = BodyFontSize)
        {
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.LeftIndent = Unit.FromCentimeter(0.6);
            paragraph.Format.FirstLineIndent = Unit.FromCentimeter(-0.6);
            paragraph.Format.SpaceAfter = Unit.FromPoint(4);
            AddNormalRun(paragraph, "•  ", fontSize);
            AppendRich(paragraph, text, fontSize, false);
        }

        protected void AddRichNumbered(Document document, string number, string text, int fontSize = BodyFontSize)
        {
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.LeftIndent = Unit.FromCentimeter(0.8);
            paragraph.Format.FirstLineIndent = Unit.FromCentimeter(-0.8);
            paragraph.Format.SpaceAfter = Unit.FromPoint(4);
            AddNormalRun(paragraph, number + "  ", fontSize);
            AppendRich(paragraph, text, fontSize, false);
        }

        protected void AddRichCheckboxLine(Document document, string text, int fontSize = BodyFontSize)
        {
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.LeftIndent = Unit.FromCentimeter(0.6);
            paragraph.Format.FirstLineIndent = Unit.FromCentimeter(-0.6);
            paragraph.Format.SpaceAfter = Unit.FromPoint(4);
            AddNormalRun(paragraph, "☐  ", fontSize);
            AppendRich(paragraph, text, fontSize, false);
        }

        protected void AddRichQuote(Document document, string text, int fontSize = BodyFontSize)
        {
            if (string.IsNullOrEmpty(text)) return;
            Paragraph paragraph = document.LastSection.AddParagraph();
            paragraph.Format.LeftIndent = Unit.FromCentimeter(0.6);
            paragraph.Format.SpaceAfter = Unit.FromPoint(6);
            // Every run, bold or not, is italic.
            AppendRich(paragraph, text, fontSize, true);
        }

        /// <summary>
        /// Appends a text to a paragraph, rendering inline markdown bold markers
        /// (text between double asterisks) as bold runs. Other markdown syntax is kept as is.
        /// </summary>
        protected void AppendRich(Paragraph paragraph, string text, int fontSize, bool italic)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Example: for "**Zeit:** 07:30 Uhr" the markers are found at 0 and 7, bold "Zeit:" is
            // added and position moves to 9. No further marker follows, so " 07:30 Uhr" is added
            // as a normal run.
            int position = 0;
            while (position < text.Length)
            {
                int start = text.IndexOf("**", position, StringComparison.Ordinal);
                if (start < 0)
                {
                    AddRun(paragraph, text.Substring(position), fontSize, bold: false, italic: italic);
                    return;
                }
                // Text before the marker becomes a normal run. Nothing is added when the marker
                // starts right at position.
                if (start > position)
                    AddRun(paragraph, text.Substring(position, start - position), fontSize, bold: false, italic: italic);
                int end = text.IndexOf("**", start + 2, StringComparison.Ordinal);
                // An opening marker with no closing one makes the rest bold: "a **b" gives normal
                // "a " and bold "b".
                if (end < 0)
                {
                    AddRun(paragraph, text.Substring(start + 2), fontSize, bold: true, italic: italic);
                    return;
                }
                // An empty pair "****" produces a zero-length run, which AddRun skips.
                AddRun(paragraph, text.Substring(start + 2, end - start - 2), fontSize, bold: true, italic: italic);
                // Moves past the closing marker. Each pass uses up at least one marker pair, so
                // the loop always ends.
                position = end + 2;
            }
        }

        /// <summary>
        /// Bold and italic combine, so bold text inside a rich quote comes out bold italic.
        /// </summary>
        private void AddRun(Paragraph paragraph, string text, int fontSize, bool bold, bool italic)
        {
            if (string.IsNullOrEmpty(text)) return;
            Font font = new Font(_fontCells.Name, fontSize);
            if (bold) font.Bold = true;
            if (italic) font.Italic = true;
            paragraph.AddFormattedText(text, font);
        }
    }
}
