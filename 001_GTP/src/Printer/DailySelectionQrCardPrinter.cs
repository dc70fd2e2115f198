/*
 * Lays out printable cut-out cards, one per student, eight to an A4 page in a dashed-border table
 * of two columns by four rows. Each card shows the student's name, the class name and a QR code
 * for a URL built from the configured parent-app address, the student's online code and class id.
 * Print walks the students in page-sized slices and has FillCardCell fill each cell. A student
 * without a code is given one first. Each QR image is written as a PNG into a shared temporary
 * folder, and Cleanup deletes that folder afterwards.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.Logging;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using Document = MigraDoc.DocumentObjectModel.Document;

namespace GTP.Printer
{
    /// <summary>
    /// Erstellt QR-Code-Karten zum Drucken für den Tageswahl-Typ.
    /// Bis zu 8 Karten pro Seite (2 Spalten x 4 Zeilen).
    /// </summary>
    public class DailySelectionQrCardPrinter : AbstractPrinter
    {
        /// <summary>
        /// Enumerated once in Print to lay out the cards and again in FillCardCell for each student
        /// lacking a code, to check that a candidate code is unique.
        /// </summary>
        private readonly IEnumerable<Student> _students;
        private readonly Configuration _configuration;
        private readonly QRCodeService _qrCodeService;
        private readonly ILogger<DailySelectionQrCardPrinter> _logger;

        /// <summary>
        /// CardsPerPage must equal CardsPerRow times RowsPerPage (2 × 4 = 8), because Print slices
        /// pages by CardsPerPage and fills rows two cells at a time.
        /// </summary>
        private const int CardsPerRow = 2;
        private const int RowsPerPage = 4;
        private const int CardsPerPage = 8;

        private readonly string _tempImageFolder;

        public DailySelectionQrCardPrinter(
            Configuration configuration,
            IEnumerable<Student> students,
            string licenceOwner,
            QRCodeService qrCodeService,
            ILogger<DailySelectionQrCardPrinter> logger)
            : base(configuration, licenceOwner)
        {
            _students = students;
            _configuration = configuration;
            _qrCodeService = qrCodeService;
            _logger = logger;

            // The folder name is fixed, so every instance of this printer writes into and deletes
            // the same directory.
            _tempImageFolder = Path.Combine(Path.GetTempPath(), "GTP_TageswahlQRCodes");
            // CreateDirectory does nothing when the folder already exists, so constructing several
            // printers does not fail.
            Directory.CreateDirectory(_tempImageFolder);
        }

        public override Document Print(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);
            // Copied to a list so Skip/Take paging and the Count checks see one stable sequence.
            var studentsList = _students.ToList();
            var url = _configuration.OnlineParentAppUrl ?? "https://parentapp.example/online";
            // Guarantees exactly one slash before "tageswahl" is appended in FillCardCell.
            if (!url.EndsWith("/")) url += "/";

            // With 11 students the first page takes students 0–7 and the second takes students
            // 8–10; with no students the loop never runs and no table is added.
            for (int pageStart = 0; pageStart < studentsList.Count; pageStart += CardsPerPage)
            {
                // Every page after the first starts on a fresh sheet, so each page gets its own
                // table of at most eight cards.
                if (pageStart > 0)
                {
                    document.LastSection.AddPageBreak();
                }

                var pageStudents = studentsList.Skip(pageStart).Take(CardsPerPage).ToList();

                var table = document.LastSection.AddTable();
                table.Borders.Width = 0.5;
                table.Borders.Style = BorderStyle.DashSmallGap;
                table.Borders.Color = Colors.Gray;

                // 2 Spalten à 8,5cm bei A4 = 17cm Gesamtbreite.
                for (int col = 0; col < CardsPerRow; col++)
                {
                    table.AddColumn(Unit.FromCentimeter(8.5));
                }

                // A partial page gets only as many rows as it needs, so 3 students give ceil(1.5)
                // = 2 rows and the last cell stays empty.
                int rowsNeeded = (int)Math.Ceiling(pageStudents.Count / 2.0);
                for (int rowIndex = 0; rowIndex < rowsNeeded; rowIndex++)
                {
                    var row = table.AddRow();
                    row.Height = Unit.FromCentimeter(5.8);
                    // An exact height keeps every card the same size whatever the cell contains,
                    // so the dashed cut lines line up.
                    row.HeightRule = RowHeightRule.Exactly;
                    row.VerticalAlignment = VerticalAlignment.Center;

                    for (int col = 0; col < CardsPerRow; col++)
                    {
                        int studentIndex = rowIndex * 2 + col;
                        if (studentIndex < pageStudents.Count)
                        {
                            var student = pageStudents[studentIndex];
                            FillCardCell(row.Cells[col], student, url);
                        }
                    }
                }
            }

            return document;
        }

        /// <summary>
        /// Fills one card cell. If anything fails, the red error line is added after whatever
        /// paragraphs were already created, and the remaining cards are still printed.
        /// </summary>
        private void FillCardCell(Cell cell, Student student, string baseUrl)
        {
            try
            {
                if (string.IsNullOrEmpty(student.OnlineRegistrationCode))
                {
                    // The predicate returns true when any other student in the printed collection
                    // has a normalized code equal to the candidate, ignoring case. The URL below
                    // reads OnlineRegistrationCode right afterwards.
                    StudentCodeGenerator.EnsureUniqueCode(student, code =>
                        _students.Any(s => s != student &&
                            string.Equals(StudentCodeGenerator.NormalizeCode(s.OnlineRegistrationCode ?? string.Empty), code, StringComparison.OrdinalIgnoreCase)));
                    _logger.LogInformation("Sicherer Online-Code erzeugt für Student {StudentId}",
                        student.Id);
                }

                // The code and class id go into the query string as they stand.
                string qrUrl = $"{baseUrl}tageswahl?code={student.OnlineRegistrationCode}&classId={student.SchoolClassId}";

                var namePara = cell.AddParagraph(student.FirstName + " " + student.LastName);
                namePara.Format.Alignment = ParagraphAlignment.Center;
                namePara.Format.Font.Bold = true;
                namePara.Format.Font.Size = 12;
                namePara.Format.SpaceBefore = Unit.FromCentimeter(0.2);

                var classPara = cell.AddParagraph("Klasse " + (student.SchoolClass?.Name ?? "-"));
                classPara.Format.Alignment = ParagraphAlignment.Center;
                classPara.Format.Font.Size = 10;
                classPara.Format.SpaceAfter = Unit.FromCentimeter(0.15);

                // One file per student id, so printing the same student again overwrites the
                // earlier image.
                string imagePath = Path.Combine(_tempImageFolder, $"qr_daily_{student.Id}.png");
                _qrCodeService.GenerateQRCodeFile(qrUrl, imagePath, pixelsPerModule: 10);

                var qrPara = cell.AddParagraph();
                qrPara.Format.Alignment = ParagraphAlignment.Center;
                // The image is referenced by file path, so the PNG has to exist until the document
                // is rendered. Cleanup must therefore run only after rendering.
                var image = qrPara.AddImage(imagePath);
                image.Width = Unit.FromCentimeter(3.8);
                image.Height = Unit.FromCentimeter(3.8);
            }
            catch (Exception ex)
            {
                // The student's name is still printed, so the failed card can be found on the
                // sheet.
                _logger.LogError(ex, "Fehler beim Erstellen der Tageswahl-QR-Karte für Student {StudentId}", student.Id);
                var errorPara = cell.AddParagraph("Fehler: " + student.FirstName + " " + student.LastName);
                errorPara.Format.Alignment = ParagraphAlignment.Center;
                errorPara.Format.Font.Color = Colors.Red;
            }
        }

        /// <summary>
        /// Deletes the whole shared folder recursively. Failures are only logged, so a locked file
        /// never interrupts the caller.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                if (Directory.Exists(_tempImageFolder))
                {
                    Directory.Delete(_tempImageFolder, true);
                    _logger.LogInformation("Temporäre Tageswahl-QR-Code-Bilder gelöscht");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Fehler beim Löschen temporärer Tageswahl-QR-Code-Bilder");
            }
        }
    }
}
