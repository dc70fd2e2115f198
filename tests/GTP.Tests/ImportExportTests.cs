/*
 * Fills a database through PersistenceTestDatabase with four children in three classes and checks
 * the exports built from it. The CSV from DanisExporter is read back by DanisImporter into a
 * second database. BackupViewModel's private static cell and CSV escape helpers are called by
 * reflection. ReportService writes the class distribution to Excel. SchoolAsync reopens the
 * database before returning, so each check reads what was saved, not the objects it created.
 */
using System.Collections.ObjectModel;
using ClosedXML.Excel;
using GTP.Config;
using GTP.Entities;
using GTP.Helpers;
using GTP.Import;
using GTP.Services;
using GTP.Types;
using GTP.UI.Services.Proxy;
using GTP.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static GTP.Tests.ImportTestSupport;

namespace GTP.Tests;

/// <summary>
/// Exports (children to DaNiS, Excel and CSV, BackupViewModel's export commands) and the class
/// distribution to Excel (ReportService), from a database made with the program's persistence.
/// </summary>
public class ImportExportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own database, disposed
    /// afterwards.
    /// </summary>
    private readonly PersistenceTestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// 1a: Anna (football Monday, care Tuesday, both full day) and Jörg (football, bus, e-mail,
    /// class teacher Frau Weiß); 1b: Lea (football); 2a: Tom (football, SPU).
    /// </summary>
    private async Task<IDataServiceProxy> SchoolAsync()
    {
        var data = await _db.StartAsync();
        var teacher = await data.AddTeacherAsync(new Teacher { Name = "WEI", FullName = "Eva Weiß" });
        var football = await data.AddOfferingAsync(new Offering { Acronym = "FU", Name = "Fußball", Day = Day.MONDAY, OfferingType = OfferingType.AG, FullDay = true });
        var care = await data.AddOfferingAsync(new Offering { Acronym = "BE", Name = "Betreuung", Day = Day.TUESDAY, OfferingType = OfferingType.GROUP_UNTIL_13, FullDay = true });
        async Task Child(string first, string last, string className, bool spu = false, string? email = null, params Offering[] offerings)
        {
            var schoolClass = data.SchoolClassesCollection.FirstOrDefault(c => c.Name == className)
                ?? await data.AddSchoolClassAsync(new SchoolClass { Name = className, TeacherId = className == "1a" ? teacher.Id : null });
            // IsBusChild is set exactly when an email is given, so the child with the two
            // addresses is the only bus child.
            var child = await data.AddStudentAsync(new Student { FirstName = first, LastName = last, SchoolClassId = schoolClass.Id, NeedsSpecialEducation = spu, Email = email, IsBusChild = email != null });
            foreach (var o in offerings)
                child.AddParticipation(new Participation { Offering = o, OfferingId = o.Id });
            // Participations are added in memory and then saved with UpdateStudentAsync.
            await data.UpdateStudentAsync(child);
        }
        await Child("Anna", "Özdemir", "1a", offerings: new[] { football, care });
        await Child("Jörg", "Müller", "1a", email: "mama@x.de; papa@x.de", offerings: football);
        await Child("Lea", "Schmidt", "1b", offerings: football);
        await Child("Tom", "Weiß", "2a", spu: true, offerings: football);
        return await _db.StartAsync();
    }

    [Fact]
    public async Task DanisExport_IsReadBackIntoAnotherDatabase()
    {
        var data = await SchoolAsync();
        var file = Path.Combine(_db.Folder, "DaNiS_Export.csv");

        // ExportDaNiSAsync: one row per child, the class teacher of the child's class.
        File.WriteAllBytes(file, DanisExporter.BuildCsvBytes(data.StudentsCollection.Select(s =>
        {
            // ForeignKey carries the student id; null names, class and email become empty strings.
            var row = new DanisExporter.Row { ForeignKey = s.Id.ToString(), FirstName = s.FirstName ?? "", LastName = s.LastName ?? "", ClassName = s.SchoolClass?.Name ?? "", Email = s.Email ?? "" };
            if (s.SchoolClass?.Teacher is { } t)
            {
                row.ClassTeacher1Acronym = t.Name ?? "";
                // The row ends with the teacher's acronym, first name and last name, as the
                // assertion below expects.
                DanisExporter.SplitTeacherName(t.FullName, t.Name, out var first, out var last);
                (row.ClassTeacher1FirstName, row.ClassTeacher1LastName) = (first, last);
            }
            return row;
        })));
        // Only the two 1a rows end with the class teacher; one has an empty email column, and the
        // other has its two addresses joined by a comma instead of a semicolon.
        Assert.Equal(2, File.ReadAllLines(file).Count(l => l.EndsWith(";1a;;WEI;Eva;Weiß") || l.EndsWith(";1a;mama@x.de, papa@x.de;WEI;Eva;Weiß")));

        using var other = new PersistenceTestDatabase();
        var target = await other.StartAsync();
        // Empty existing collections are passed, so every row counts as new; the preview is then
        // applied to the target database.
        await ApplyPreviewAsync(target, new DanisImporter().Import(file, new ObservableCollection<Student>(), new ObservableCollection<SchoolClass>(), new NoProgress()));

        var reopened = await other.StartAsync();
        Assert.Equal(new[] { "Anna Özdemir 1a", "Jörg Müller 1a mama@x.de; papa@x.de", "Lea Schmidt 1b", "Tom Weiß 2a" },
            reopened.StudentsCollection.Select(s => $"{s.FirstName} {s.LastName} {s.SchoolClass?.Name}" + (string.IsNullOrEmpty(s.Email) ? "" : $" {s.Email}")).OrderBy(d => d));
        Assert.Equal(new[] { "1a", "1b", "2a" }, Classes(reopened));
    }

    [Fact]
    public async Task ExcelAndCsvExport_WriteOneCellPerColumn()
    {
        var data = await SchoolAsync();
        // Both helpers are private static, so they are fetched with these flags and invoked with a
        // null target.
        var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
        var cells = typeof(BackupViewModel).GetMethod("StudentExportCells", flags)!;
        var escape = typeof(BackupViewModel).GetMethod("EscapeCsv", flags)!;

        var jörg = data.StudentsCollection.Single(s => s.FirstName == "Jörg");
        var row = (string[])cells.Invoke(null, new object[] { jörg })!;

        // Index 4 is ja only for the SPU child checked next, index 5 is ja for this bus child,
        // index 6 holds the Monday acronym, index 11 reads 1 and index 13 the email.
        Assert.Equal(new[] { "1a", "Müller", "Jörg", "", "", "ja", "FU", "", "", "", "", "1", "", "mama@x.de; papa@x.de" }, row);
        Assert.Equal("ja", ((string[])cells.Invoke(null, new object[] { data.StudentsCollection.Single(s => s.FirstName == "Tom") })!)[4]);
        // A value containing a semicolon is quoted; plain text passes unchanged.
        Assert.Equal("\"mama@x.de; papa@x.de\"", escape.Invoke(null, new object[] { row[13] }));
        Assert.Equal("Müller", escape.Invoke(null, new object[] { row[1] }));
    }

    [Fact]
    public async Task ClassDistribution_IsExportedPerGradeWithAnOverviewFirst()
    {
        var data = await SchoolAsync();
        var reportService = new ReportService(NullLogger<ReportService>.Instance);
        var report = await reportService.CalculateReportAsync(data.StudentsCollection, data.OfferingsCollection, data.SchoolClassesCollection, new Configuration());
        var file = Path.Combine(_db.Folder, "Ganztagsverteilung_Klassen.xlsx");

        await reportService.ExportFulltimeClassOverviewToExcelAsync(report, file);

        using var workbook = new XLWorkbook(file);
        // The overview sheet comes first, then one sheet per grade.
        Assert.Equal(new[] { "Übersicht", "1. Klasse", "2. Klasse" }, workbook.Worksheets.Select(w => w.Name));
        // Joins the first seven cells of each used row after the header with spaces, and the rows
        // with a bar.
        string Rows(string sheet) => string.Join("|", workbook.Worksheet(sheet).RowsUsed().Skip(1)
            .Select(r => string.Join(" ", Enumerable.Range(1, 7).Select(c => r.Cell(c).GetString()))));
        // Class rows add up to their grade: 1a reads 1 1 with total 2 and 1b reads 1 0 with total
        // 1, so grade 1 reads 2 1 with total 3, and Gesamt adds both grades to 4 1 with total 5.
        Assert.Equal("1. Klasse 2 1 0 0 0 3|1a 1 1 0 0 0 2|1b 1 0 0 0 0 1|2. Klasse 2 0 0 0 0 2|2a 2 0 0 0 0 2|Gesamt 4 1 0 0 0 5", Rows("Übersicht"));
        // A grade sheet lists only its own classes and ends with a total row named after the
        // grade.
        Assert.Equal("1a 1 1 0 0 0 2|1b 1 0 0 0 0 1|Gesamt 1. Klasse 2 1 0 0 0 3", Rows("1. Klasse"));
    }
}
