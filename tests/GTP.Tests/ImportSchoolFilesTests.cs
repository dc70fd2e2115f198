/*
 * Reads the school-administration exports and stores what they contain. Each file is read by the
 * importer that ImportService picks for the ImportType, and the result is stored as the preview
 * dialog would store it. ImportService is created without running its constructor, and its private
 * GetFileFilterForImportType and GetImporter are invoked by reflection. Read also checks that the
 * type's dialog filter offers the file's extension. Further tests cover re-import with duplicate
 * marking, birth dates, files given to the wrong importer, and hand-written CSV files read by the
 * Excel importer.
 */
using System.Collections.ObjectModel;
using GTP.Entities;
using GTP.Import;
using GTP.Services;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static GTP.Tests.ImportTestSupport;

namespace GTP.Tests;

/// <summary>
/// Children and classes from the school-admin exports, read by the importer ImportService
/// picks for the ribbon command, stored as the preview dialog stores them.
/// </summary>
public class ImportSchoolFilesTests : IDisposable
{
    private readonly PersistenceTestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// ImportService's choice of file filter and importer needs none of its fields; its constructor
    /// takes the WPF main window, which tests cannot name.
    /// </summary>
    private static object Service() => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(ImportService));

    /// <summary>
    /// The file the dialog offers, read by the importer ImportService chooses for the type.
    /// </summary>
    private static ImportResult Read(ImportType type, string file)
    {
        // The pattern list is the part after the first '|': for a filter "Text|*.xlsx;*.csv", [1]
        // is "*.xlsx;*.csv", split into "*.xlsx" and "*.csv".
        var (filter, _) = Call<(string, string)>(Service(), "GetFileFilterForImportType", type);
        Assert.Contains("*" + Path.GetExtension(file), filter.Split('|')[1].Split(';'));
        var importer = Call<IImporter>(Service(), "GetImporter", type);
        // Empty student and class collections are passed, so the importer has no existing data to
        // compare with.
        return importer.Import(DataFile(file), new ObservableCollection<Student>(), new ObservableCollection<SchoolClass>(), new NoProgress());
    }

    /// <summary>
    /// Expected children are Describe lines and expected classes are names, each joined with '|'
    /// and listed in ordinal order, because Children and Classes sort ordinally.
    /// </summary>
    [Theory]
    [InlineData(ImportType.DaNiS, "danis_xml.zip", "Jörg Müller 3a mama@x.de|Tom Weiß 4b", "3a|4b")]
    [InlineData(ImportType.DaNiS, "danis_csv.zip", "Jörg Müller 3a Bus:Linie 5 mama@x.de|Tom Weiß 4b", "3a|4b")]
    [InlineData(ImportType.SibankPlus, "sibank.dbf", "Jörg Müller 3a Bus:Linie 5, Markt|Lea Schmidt 3a|Tom Weiß 4b Bus:Sibank-Import", "3a|4b")]
    [InlineData(ImportType.Magellan, "magellan.txt", "Jörg Müller 3a|Tom Weiß 4b", "3a|4b")]
    [InlineData(ImportType.LuSD, "lusd.xlsx", "Anna Özdemir XXX|Jörg Müller 3a|Tom Weiß 4b", "3a|4b|XXX")]
    [InlineData(ImportType.WinSchool, "schueler.dbf", "Anna Özdemir 1|Jörg Müller 3a", "1|3a")]
    [InlineData(ImportType.Excel, "schueler.xlsx", "Jörg Müller 3a Bus:Excel-Import mama@x.de|Tom Weiß 4b SPU", "3a|4b")]
    [InlineData(ImportType.Excel, "schueler.csv", "Jörg Müller 3a Bus:CSV-Import mama@x.de|Tom Weiß 4b SPU", "3a|4b")]
    [InlineData(ImportType.AsvBw, "asvbw.xlsx", "Jörg Müller 3a SPU|Tom Weiß 4b", "3a|4b")]
    [InlineData(ImportType.SchoolSh, "schoolsh.csv", "Jörg Müller 3a mama@x.de; papa@x.de|Lea Schmidt 4b", "3a|4b")]
    public async Task SchoolExport_ArrivesAsChildrenAndClasses(ImportType type, string file, string children, string classes)
    {
        var data = await _db.StartAsync();

        // ApplyPreviewAsync creates the missing classes first and then adds each child to the
        // class of its name.
        await ApplyPreviewAsync(data, Read(type, file));

        var reopened = await _db.StartAsync();
        Assert.Equal(children.Split('|'), Children(reopened));
        Assert.Equal(classes.Split('|'), Classes(reopened));
    }

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 4)]
    public async Task ReImport_MarksStoredChildrenAsDuplicates(bool deselectDuplicates, int childrenAfter)
    {
        var data = await _db.StartAsync();
        // The first import stores the two children of the export.
        await ApplyPreviewAsync(data, Read(ImportType.Magellan, "magellan.txt"));

        var again = Read(ImportType.Magellan, "magellan.txt");
        // Both re-read children match stored ones and are flagged; with deselectDuplicates they
        // are skipped (2 children), without it they are added again (2 + 2 = 4).
        await new DuplicateDetectionService(data, NullLogger.Instance).MarkDuplicatesAsync(again);
        await ApplyPreviewAsync(data, again, deselectDuplicates);

        Assert.Equal((2, 2), (again.DuplicateCount, again.TotalCount));
        Assert.Equal(childrenAfter, (await _db.StartAsync()).StudentsCollection.Count);
    }

    [Theory]
    [InlineData("sibank.dbf", ImportType.SibankPlus)]
    [InlineData("schoolsh.csv", ImportType.SchoolSh)]
    public void Importers_ReadTheBirthDateOfTheirFormat(string file, ImportType type)
    {
        // Both formats give the first child the same birth date.
        Assert.Equal(new DateTime(2016, 3, 4), Read(type, file).ImportedStudents[0].BirthDate);
    }

    [Theory]
    [InlineData(ImportType.Magellan, "schueler.dbf", "falsches Datenformat")]
    [InlineData(ImportType.WinSchool, "magellan.txt", "falsches Datenformat")]
    [InlineData(ImportType.LuSD, "schueler.csv", "falsches Datenformat")]
    [InlineData(ImportType.DaNiS, "flexibel.csv", "'SchuelerNachname'")]
    [InlineData(ImportType.SchoolSh, "flexibel.csv", "'Vorname' bzw. 'Rufname' nicht gefunden")]
    [InlineData(ImportType.AsvBw, "lusd.xlsx", "'Nachname' oder 'Name' nicht gefunden")]
    public void WrongFile_IsRefusedWithAMessage(ImportType type, string file, string message)
    {
        // GetImporter is called directly, not through Read, because the file deliberately has the
        // wrong extension for the type.
        var importer = Call<IImporter>(Service(), "GetImporter", type);
        // The exception type differs from importer to importer, so only the message text is
        // checked.
        var ex = Assert.ThrowsAny<Exception>(() => importer.Import(DataFile(file), new(), new(), new NoProgress()));
        Assert.Contains(message, ex.Message);
    }

    /// <summary>
    /// "Excel-Datei" with a CSV written by hand: the file's bytes as given, read by the Excel importer.
    /// </summary>
    private string[] ReadCsv(byte[] bytes)
    {
        // The file is named .csv, so Read's filter check for the Excel type must accept that
        // extension.
        var file = Path.Combine(_db.Folder, "eigene.csv");
        File.WriteAllBytes(file, bytes);
        return Read(ImportType.Excel, file).ImportedStudents
            .Select(s => $"{s.FirstName} {s.LastName} {s.SchoolClassName}").ToArray();
    }

    [Fact]
    public void ExcelCsv_TabSeparatedRowWithoutClass_KeepsItsColumns()
    {
        // The first data row starts with a tab, leaving its class empty; the names must stay in
        // their own columns.
        var csv = "Klasse\tNachname\tVorname\r\n\tMüller\tJörg\r\n4b\tWeiß\tTom\r\n";

        // Encoding.UTF8.GetBytes writes no byte-order mark, so the importer must recognise UTF-8
        // from the content alone.
        Assert.Equal(new[] { "Jörg Müller ", "Tom Weiß 4b" }, ReadCsv(System.Text.Encoding.UTF8.GetBytes(csv)));
    }

    [Fact]
    public void ExcelCsv_SmallLatin1File_IsReadAsLatin1()
    {
        // In Latin-1 the umlaut is a single byte that is not valid UTF-8, and the file is only two
        // lines long.
        var csv = "Klasse;Nachname;Vorname\r\n3a;Müller;Jonas\r\n";

        Assert.Equal(new[] { "Jonas Müller 3a" }, ReadCsv(System.Text.Encoding.Latin1.GetBytes(csv)));
    }
}
