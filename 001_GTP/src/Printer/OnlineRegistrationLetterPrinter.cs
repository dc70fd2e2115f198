/*
 * Builds one MigraDoc document holding an online-registration letter for each student, each letter
 * after the first starting on a new page. Print walks the students in order: it makes sure each
 * student has a registration code, builds the registration URL from it, and fills the student's
 * name and class into the configured heading, intro, main and closing texts. Those texts are
 * rendered through AddMarkdownParagraph and ProcessMarkdownLine, which turn `**bold**` and
 * `*italic*` into formatted runs. A QR code image is written for each student into one temp
 * folder, and Cleanup deletes that folder. Because a MigraDoc image refers to its file by path,
 * Cleanup belongs after the document has been rendered.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.Logging;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using System.Text.RegularExpressions;

namespace GTP.Printer
{
    /// <summary>
    /// Extends AbstractPrinter, whose PrepareDocument, AddHeading and AddBlankLine lay out the
    /// shared parts of each letter.
    /// </summary>
    public class OnlineRegistrationLetterPrinter : AbstractPrinter
    {
        /// <summary>
        /// Read by index in Print and searched again for code collisions, so one Print call
        /// enumerates this sequence many times.
        /// </summary>
        private readonly IEnumerable<Student> _students;
        private readonly Configuration _configuration;
        private readonly QRCodeService _qrCodeService;
        private readonly ILogger<OnlineRegistrationLetterPrinter> _logger;
        /// <summary>
        /// A fixed folder name under the system temp path, so every instance writes to and cleans
        /// up the same folder.
        /// </summary>
        private readonly string _tempImageFolder;
        
        public OnlineRegistrationLetterPrinter(
            Configuration configuration, 
            IEnumerable<Student> students, 
            string licenceOwner, 
            QRCodeService qrCodeService,
            ILogger<OnlineRegistrationLetterPrinter> logger) 
            : base(configuration, licenceOwner)
        {
            _students = students;
            _configuration = configuration;
            _qrCodeService = qrCodeService;
            _logger = logger;
            
            // Temporäres Verzeichnis für QR-Code-Bilder
            _tempImageFolder = Path.Combine(Path.GetTempPath(), "GTP_QRCodes");
            // Directory.CreateDirectory does nothing if the folder already exists, so a folder
            // left from an earlier run is reused.
            Directory.CreateDirectory(_tempImageFolder);
        }
        
        public override Document Print(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);
            
            // An index loop is used so that i can decide whether a page break follows; the last
            // letter gets none, which avoids a trailing blank page.
            for (var i = 0; i < _students.Count(); i++)
            {
                var s = _students.ElementAt(i);
                
                // A failure for one student is caught below, so the remaining letters are still
                // produced.
                try
                {
                    // Wenn kein Code vorhanden, einen generieren
                    if (string.IsNullOrEmpty(s.OnlineRegistrationCode))
                    {
                        // A secure random code that no other printed student has. It is set on
                        // the student before the URL is built, so the QR code and the printed code
                        // always carry the same value.
                        StudentCodeGenerator.EnsureUniqueCode(s, code =>
                            _students.Any(other => other != s &&
                                string.Equals(StudentCodeGenerator.NormalizeCode(other.OnlineRegistrationCode ?? string.Empty), code, StringComparison.OrdinalIgnoreCase)));
                        // The logged code is the one EnsureUniqueCode has just stored on the
                        // student.
                        _logger.LogInformation("Neuer Code generiert für Student {StudentId}: {Code}", 
                            s.Id, s.OnlineRegistrationCode);
                    }
                    
                    // Online-Eltern-App-URL aus der Konfiguration holen
                    var baseUrl = _configuration.OnlineParentAppUrl ?? "https://parentportal.example/online";
                    
                    // URL sicherstellen, dass sie mit / endet
                    if (!baseUrl.EndsWith("/"))
                    {
                        // With the fallback base, ".../online" becomes ".../online/", so the URL
                        // below reads ".../online/angebote?code=" followed by the code.
                        baseUrl += "/";
                    }
                    
                    // Vollständige URL für den Link und QR-Code erstellen
                    var registrationUrl = $"{baseUrl}angebote?code={s.OnlineRegistrationCode}";

                    // If no heading is configured, the default German heading is used;
                    // placeholders are replaced either way.
                    var schreiben = ReplacePlaceholders(_configuration.OnlineRegistrationLetterHeading ?? "Online-Anmeldung Ganztagsangebot", s);
                    
                    // Briefkopf
                    AddHeading(document, document.LastSection, schreiben, true, true);

                    // The date is the current date at print time in day.month.four-digit-year
                    // form, right-aligned below the heading.
                    var datumParagraph = document.LastSection.AddParagraph();
                    datumParagraph.Format.Alignment = ParagraphAlignment.Right;
                    datumParagraph.Format.Font.Name = _configuration.OnlineRegistrationLetterFontFamily;
                    datumParagraph.Format.Font.Size = _configuration.OnlineRegistrationLetterContentFontSize;
                    datumParagraph.AddText(DateTime.Now.ToString("dd.MM.yyyy"));
                    AddBlankLine(document, 1);
                    
                    // Einleitungstext
                    if (!string.IsNullOrEmpty(_configuration.OnlineRegistrationLetterIntroText))
                    {
                        var introText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterIntroText, s);
                        // Multi-line configured text becomes one paragraph per line, with inline
                        // markdown applied.
                        AddMarkdownParagraph(document, introText, _configuration.OnlineRegistrationLetterContentFontSize);
                        AddBlankLine(document, 1);
                    }
                    
                    // Haupttext
                    if (!string.IsNullOrEmpty(_configuration.OnlineRegistrationLetterMainText))
                    {
                        var mainText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterMainText, s);
                        AddMarkdownParagraph(document, mainText, _configuration.OnlineRegistrationLetterContentFontSize);
                    }
                    
                    // Added whether or not a main text exists, so the table is always separated
                    // from the text above it.
                    AddBlankLine(document, 1);
                    
                    // A borderless two-column row: 5 cm for the QR code and 12 cm for the
                    // instructions, 17 cm in total.
                    var table = document.LastSection.AddTable();
                    table.Borders.Width = 0;

                    table.AddColumn(Unit.FromCentimeter(5));  // Für QR-Code
                    table.AddColumn(Unit.FromCentimeter(12)); // Für Text

                    var row = table.AddRow();
                    row.VerticalAlignment = VerticalAlignment.Top;

                    // A nested try means a failing QR code only replaces the image with a message;
                    // the rest of the letter is still built. The image file is named after the
                    // student's Id, so printing the same student again overwrites it.
                    try
                    {
                        // Temporären Dateinamen für QR-Code generieren
                        var qrImagePath = Path.Combine(_tempImageFolder, $"qr_{s.Id}.png");
                        
                        // QR-Code als Datei generieren
                        _qrCodeService.GenerateQRCodeFile(registrationUrl, qrImagePath, 10);
                        
                        // Bild zur Zelle hinzufügen
                        var qrImage = row.Cells[0].AddImage(qrImagePath);
                        // At 4.5 cm the image stays inside the 5 cm column and leaves a small gap
                        // before the text column.
                        qrImage.Width = Unit.FromCentimeter(4.5);
                        qrImage.Height = Unit.FromCentimeter(4.5);
                    }
                    catch (Exception qrEx)
                    {
                        _logger.LogError(qrEx, "Fehler beim Hinzufügen des QR-Codes für Student {StudentId}", s.Id);
                        // The failure is logged and replaced by a visible note in the image cell,
                        // so the parent can still use the manual code below.
                        row.Cells[0].AddParagraph("QR-Code konnte nicht erstellt werden");
                    }

                    // Textspalte formatieren
                    var textCell = row.Cells[1];
                    // Top alignment keeps the instructions level with the top of the QR image.
                    textCell.VerticalAlignment = VerticalAlignment.Top;

                    // QR-Code Erläuterung
                    var qrCodeLabelParagraph = textCell.AddParagraph("Option 1: QR-Code scannen");
                    qrCodeLabelParagraph.Format.Font.Name = _configuration.OnlineRegistrationLetterFontFamily;
                    qrCodeLabelParagraph.Format.Font.Bold = true;
                    qrCodeLabelParagraph.Format.Font.Size = _configuration.OnlineRegistrationLetterContentFontSize;
                    qrCodeLabelParagraph.Format.SpaceAfter = Unit.FromCentimeter(0.3);

                    var qrCodeTextParagraph = textCell.AddParagraph("Scannen Sie den QR-Code mit Ihrem Smartphone.");
                    qrCodeTextParagraph.Format.Font.Name = _configuration.OnlineRegistrationLetterFontFamily;
                    // The explanatory lines use one point less than the content size; the headings
                    // keep the full size and are bold.
                    qrCodeTextParagraph.Format.Font.Size = _configuration.OnlineRegistrationLetterContentFontSize - 1;
                    qrCodeTextParagraph.Format.SpaceAfter = Unit.FromCentimeter(0.5);
                    
                    // Link-Erläuterung
                    var linkTextParagraph = textCell.AddParagraph("Option 2: Code manuell eingeben");
                    linkTextParagraph.Format.Font.Name = _configuration.OnlineRegistrationLetterFontFamily;
                    linkTextParagraph.Format.Font.Bold = true;
                    linkTextParagraph.Format.Font.Size = _configuration.OnlineRegistrationLetterContentFontSize;
                    linkTextParagraph.Format.SpaceAfter = Unit.FromCentimeter(0.2);
                    
                    // Only the base URL is printed as the link; the code is shown separately
                    // below, while the QR code carries the full URL including the code.
                    var linkParagraph = textCell.AddParagraph(baseUrl);
                    linkParagraph.Format.Font.Name = _configuration.OnlineRegistrationLetterFontFamily;
                    linkParagraph.Format.Font.Size = _configuration.OnlineRegistrationLetterContentFontSize - 1;
                    linkParagraph.Format.Font.Color = Colors.Blue;
                    linkParagraph.Format.Font.Underline = Underline.Single;
                    linkParagraph.Format.SpaceAfter = Unit.FromCentimeter(0.3);

                    // Code vergrößert und hervorgehoben
                    var codeTextParagraph = textCell.AddParagraph("Ihr persönlicher Code:");
                    codeTextParagraph.Format.Font.Name = _configuration.OnlineRegistrationLetterFontFamily;
                    codeTextParagraph.Format.Font.Size = _configuration.OnlineRegistrationLetterContentFontSize - 1;
                    codeTextParagraph.Format.SpaceAfter = Unit.FromCentimeter(0.1);
                    
                    // Prints the same value that went into the registration URL, so scanning the
                    // QR code and typing the code lead to the same registration.
                    var codeParagraph = textCell.AddParagraph(s.OnlineRegistrationCode);
                    codeParagraph.Format.Font.Name = _configuration.OnlineRegistrationLetterFontFamily;
                    codeParagraph.Format.Font.Bold = true;
                    // The code is printed two points larger than the content text;
                    // Borders.Distance adds padding between the text and the gray shading.
                    codeParagraph.Format.Font.Size = _configuration.OnlineRegistrationLetterContentFontSize + 2;
                    codeParagraph.Format.Font.Color = Colors.DarkBlue;
                    codeParagraph.Format.Shading.Color = Colors.LightGray;
                    codeParagraph.Format.Borders.Distance = Unit.FromMillimeter(2);
                    
                    // The security note goes into the section after the table rather than into the
                    // text column.
                    AddBlankLine(document, 2);
                    
                    // Sicherheitshinweis
                    var securityParagraph = document.LastSection.AddParagraph();
                    securityParagraph.Format.Font.Name = _configuration.OnlineRegistrationLetterFontFamily;
                    securityParagraph.Format.Font.Size = _configuration.OnlineRegistrationLetterContentFontSize - 1;
                    securityParagraph.Format.Font.Italic = true;
                    securityParagraph.AddText("Hinweis: Der Code ist nur für Ihr Kind gültig und sollte nicht weitergegeben werden.");
                    
                    AddBlankLine(document, 2);
                    
                    // Abschlusstext
                    if (!string.IsNullOrEmpty(_configuration.OnlineRegistrationLetterClosingText))
                    {
                        var closingText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterClosingText, s);
                        // The closing text uses its own configured font size instead of the
                        // content size.
                        AddMarkdownParagraph(document, closingText, _configuration.OnlineRegistrationLetterClosingFontSize);
                    }
                    
                    // A page break is added only between letters.
                    if (i < _students.Count() - 1)
                        document.LastSection.AddPageBreak();
                }
                catch (Exception ex)
                {
                    // Anything already added for this student stays in the document, and the red
                    // message with the exception text follows it. A page break is still added, so
                    // the next student's letter begins on a fresh page.
                    _logger.LogError(ex, "Fehler beim Erstellen des Briefs für Student {StudentId}", s.Id);
                    document.LastSection.AddParagraph($"Fehler beim Erstellen des Briefs für {s.FirstName} {s.LastName}: {ex.Message}")
                        .Format.Font.Color = Colors.Red;
                    
                    if (i < _students.Count() - 1)
                        document.LastSection.AddPageBreak();
                }
            }

            // The document is returned unrendered; the QR image files it points to are still in
            // the temp folder.
            return document;
        }
        
        /// <summary>
        /// Löscht temporäre Dateien nach Abschluss
        /// </summary>
        public void Cleanup()
        {
            // Deleting the folder can fail, for example if a file is still in use; that is only
            // logged as a warning and never thrown.
            try
            {
                if (Directory.Exists(_tempImageFolder))
                {
                    // The recursive delete removes the whole shared folder, including images
                    // written by any other instance.
                    Directory.Delete(_tempImageFolder, true);
                    _logger.LogInformation("Temporäre QR-Code-Bilder gelöscht");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Fehler beim Löschen temporärer QR-Code-Bilder");
            }
        }

        /// <summary>
        /// Replaces each placeholder constant with the student's first name, last name or class
        /// name. Null values, or a missing class, become an empty string rather than leaving the
        /// placeholder in the text. Null or empty input is returned unchanged.
        /// </summary>
        private string ReplacePlaceholders(string text, Student student)
        {
            if (string.IsNullOrEmpty(text)) return text;
            
            return text
                .Replace(GTP.Common.Consts.PLACEHOLDER_FIRSTNAME, student.FirstName ?? "")
                .Replace(GTP.Common.Consts.PLACEHOLDER_LASTNAME, student.LastName ?? "")
                .Replace(GTP.Common.Consts.PLACEHOLDER_SCHOOLCLASS, student.SchoolClass?.Name ?? "");
        }

        /// <summary>
        /// Each line of the text becomes its own paragraph in the last section. Empty lines still
        /// produce an empty paragraph, which keeps blank lines in the configured text as vertical
        /// space. Only the font name is set on the paragraph; the font size is applied to the text
        /// runs by ProcessMarkdownLine.
        /// </summary>
        private void AddMarkdownParagraph(Document document, string text, int fontSize)
        {
            if (string.IsNullOrEmpty(text)) return;
            
            // "\r\n" is listed first so that a Windows line break counts as one separator and does
            // not yield an extra empty line.
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                var paragraph = document.LastSection.AddParagraph();
                paragraph.Format.Font.Name = _configuration.OnlineRegistrationLetterFontFamily;

                if (!string.IsNullOrEmpty(line))
                {
                    ProcessMarkdownLine(paragraph, line, fontSize);
                }
            }
        }
        
        /// <summary>
        /// Splits one line into runs at `**bold**` and `*italic*` markers. For "Hallo **Max**,
        /// *bitte* lesen" it adds "Hallo " normal, "Max" bold, ", " normal, "bitte" italic and "
        /// lesen" normal. Marked text cannot contain an asterisk, so unmatched asterisks stay in
        /// the text as they are. AddMarkdownParagraph never passes defaultBold, so there it is
        /// false.
        /// </summary>
        private void ProcessMarkdownLine(Paragraph paragraph, string line, int fontSize, bool defaultBold = false)
        {
            // The bold alternative comes first: for "**x**" it matches the whole token at index 0.
            // With italic first, index 0 would fail and index 1 would match "*x*", leaving stray
            // asterisks on both sides.
            var markdownRegex = @"(\*\*([^*]+)\*\*)|(\*([^*]+)\*)";
            var matches = Regex.Matches(line, markdownRegex);
            
            // A line without markers becomes a single run.
            if (matches.Count == 0)
            {
                var font = new Font(_configuration.OnlineRegistrationLetterFontFamily, fontSize) { Bold = defaultBold };
                paragraph.AddFormattedText(line, font);
                return;
            }
            
            var lastIndex = 0;
            
            foreach (Match match in matches)
            {
                // Adds the plain text between the previous match and this one.
                if (match.Index > lastIndex)
                {
                    var normalText = line.Substring(lastIndex, match.Index - lastIndex);
                    if (!string.IsNullOrEmpty(normalText))
                    {
                        var font = new Font(_configuration.OnlineRegistrationLetterFontFamily, fontSize) { Bold = defaultBold };
                        paragraph.AddFormattedText(normalText, font);
                    }
                }
                
                // Group 1 is the bold alternative with its inner text in group 2. Group 3 is the
                // italic one with its inner text in group 4. Bold runs are always bold, while
                // italic runs keep defaultBold.
                if (match.Groups[1].Success)
                {
                    var boldText = match.Groups[2].Value;
                    var font = new Font(_configuration.OnlineRegistrationLetterFontFamily, fontSize) { Bold = true };
                    paragraph.AddFormattedText(boldText, font);
                }
                else if (match.Groups[3].Success)
                {
                    var italicText = match.Groups[4].Value;
                    var font = new Font(_configuration.OnlineRegistrationLetterFontFamily, fontSize) 
                    { 
                        Italic = true, 
                        Bold = defaultBold
                    };
                    paragraph.AddFormattedText(italicText, font);
                }
                
                // Moves past the whole match, markers included, so the asterisks themselves never
                // appear in the output.
                lastIndex = match.Index + match.Length;
            }
            
            // Adds any text after the last match, for example " lesen" in the line above.
            if (lastIndex < line.Length)
            {
                var remainingText = line.Substring(lastIndex);
                if (!string.IsNullOrEmpty(remainingText))
                {
                    var font = new Font(_configuration.OnlineRegistrationLetterFontFamily, fontSize) { Bold = defaultBold };
                    paragraph.AddFormattedText(remainingText, font);
                }
            }
        }
    }
}
