using System.Collections.ObjectModel;
using GTP.Config;
using GTP.Entities;
using GTP.Helpers;
using GTP.Import;
using GTP.Models;
using GTP.Services;
using GTP.Types;
using GTP.Utils;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// The import, export, planning and help services of the program (GTP.dll), called as their view
/// models call them.
/// </summary>
public class ServicesProgramTests
{
    private static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    private sealed class NoProgress : IProgress<double>
    {
        public void Report(double value) { }
    }

    private static ImportResult Import(IImporter importer, string file)
        => importer.Import(DataFile(file), new ObservableCollection<Student>(), new ObservableCollection<SchoolClass>(), new NoProgress());

    [Fact]
    public void WinSchoolImport_ReadsTheDbfThroughParseDbf()
    {
        var result = Import(new DBFImporter(), "schueler.dbf");

        Assert.Equal(new[] { "Jörg Müller 3a", "Anna Özdemir 1" },
            result.ImportedStudents.Select(s => $"{s.FirstName} {s.LastName} {s.SchoolClassName}"));
        Assert.Equal(new[] { "3a", "1" }, result.ImportedSchoolClassNames.Select(c => c.Name));
    }

    [Fact]
    public void SibankImport_ReadsBirthDateAndBusData()
    {
        var result = Import(new SibankImporter(), "sibank.dbf");

        var jörg = result.ImportedStudents[0];
        Assert.Equal(("Jörg", "Müller", "3a"), (jörg.FirstName, jörg.LastName, jörg.SchoolClassName));
        Assert.Equal(new DateTime(2016, 3, 4), jörg.BirthDate);
        Assert.Equal(("12345", "Musterort"), (jörg.ZipCode, jörg.City));
        Assert.True(jörg.IsBusChild);
        Assert.Equal("Linie 5, Markt", jörg.BusInfo);
        Assert.False(result.ImportedStudents[1].IsBusChild);
        Assert.True(result.ImportedStudents[2].IsBusChild);
        Assert.Equal(new[] { "3a", "4b" }, result.ImportedSchoolClassNames.Select(c => c.Name));
    }

    [Fact]
    public void SchoolShImport_FindsColumnsByHeaderInAWindowsFile()
    {
        var result = Import(new SchoolShImporter(), "schoolsh.csv");

        Assert.Equal(2, result.ImportedStudents.Count);
        var jörg = result.ImportedStudents[0];
        Assert.Equal(("Jörg", "Müller", "3a"), (jörg.FirstName, jörg.LastName, jörg.SchoolClassName));
        Assert.Equal(new DateTime(2016, 3, 4), jörg.BirthDate);
        Assert.Equal("mama@x.de; papa@x.de", jörg.Email);
        Assert.Null(result.ImportedStudents[1].Email);
    }

    [Fact]
    public void DanisExport_IsReadBackByTheDanisImporter()
    {
        var file = Path.Combine(Path.GetTempPath(), $"danis_{Guid.NewGuid():N}.csv");
        try
        {
            File.WriteAllBytes(file, DanisExporter.BuildCsvBytes(new[]
            {
                new DanisExporter.Row { ForeignKey = "1", FirstName = "Jörg", LastName = "Müller", ClassName = "3a", Email = "mama@x.de; papa@x.de" },
                new DanisExporter.Row { ForeignKey = "2", FirstName = "Lea", LastName = "Schmidt", ClassName = "4b" }
            }));

            var result = new DanisImporter().Import(file, new ObservableCollection<Student>(), new ObservableCollection<SchoolClass>(), new NoProgress());

            Assert.Equal(new[] { "Jörg Müller 3a mama@x.de; papa@x.de", "Lea Schmidt 4b " },
                result.ImportedStudents.Select(s => $"{s.FirstName} {s.LastName} {s.SchoolClassName} {s.Email}"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void FlexibleCsvParser_DetectsTheFormatAndSuggestsTheMapping()
    {
        var mapping = new FlexibleCsvParserService().ParseCsvFile(DataFile("flexibel.csv"));

        Assert.Equal(",", mapping.Delimiter);
        Assert.Equal("UTF-8", mapping.EncodingName);
        Assert.Equal(new[] { CsvFieldType.LastName, CsvFieldType.FirstName, CsvFieldType.Ignore, CsvFieldType.Class, CsvFieldType.AdditionalInfo },
            mapping.ColumnMappings.Select(m => m.MappedField));
        Assert.Equal(2, mapping.AllRows.Count);
        Assert.Equal("Allergie: Nüsse, Milch", mapping.AllRows[0][4]);
        Assert.Equal(new[] { "Jörg", "Lea" }, mapping.ColumnMappings[1].SampleValues);
        Assert.True(mapping.IsValid(out _));
    }

    [Fact]
    public void FlexibleCsvParser_ReadsSemicolonWindowsFiles()
    {
        var mapping = new FlexibleCsvParserService().ParseCsvFile(DataFile("schoolsh.csv"));

        Assert.Equal(";", mapping.Delimiter);
        Assert.Equal("Windows-1252", mapping.EncodingName);
        Assert.Equal("Müller", mapping.AllRows[0][0]);
        Assert.Equal(CsvFieldType.Email, mapping.ColumnMappings[4].MappedField);
        Assert.Equal(CsvFieldType.Ignore, mapping.ColumnMappings[5].MappedField);
    }

    [Fact]
    public void HandbookSearch_FindsLinesWithTheirChapterAndSection()
    {
        var results = new HandbookSearchService().SearchHandbook("kinder", DataFile("Handbuch"));

        Assert.Equal(new[] { ("01", 1, "Kinder"), ("01", 3, "Kinder"), ("02", 5, "Sichern") },
            results.Select(r => (r.ChapterNumber, r.LineNumber, r.SectionHeading)));
        Assert.Equal("Sicherung", results[2].ChapterTitle);
        Assert.Equal("Der Reiter <<Kinder>> zeigt alle <<Kinder>>.", results[1].Context);

        var bold = new HandbookSearchService().SearchHandbook("Klassen", DataFile("Handbuch")).Single();
        Assert.Equal(("2 Drucken", "Laufzettel nach Klassen drucken"), (bold.SectionHeading, bold.ContextSnippet));
        Assert.Empty(new HandbookSearchService().SearchHandbook("kinder", DataFile("fehlt")));
    }

    [Fact]
    public void OfferingTimeResolver_PrefersOwnTimesOverTheTypeTimes()
    {
        var times = new Dictionary<OfferingType, OfferingTimeConfiguration>
        {
            { OfferingType.LUNCH, new OfferingTimeConfiguration { StartTime = "13:00", DurationMinutes = 45 } }
        };
        var typeOnly = new Offering { OfferingType = OfferingType.LUNCH };
        var ownStart = new Offering { OfferingType = OfferingType.LUNCH, StartTime = "12:30" };
        var ownBoth = new Offering { OfferingType = OfferingType.LUNCH, StartTime = "8:00", EndTime = "09:30" };
        var none = new Offering { OfferingType = OfferingType.AG, StartTime = "später" };

        Assert.Equal("13:00 - 13:45", OfferingTimeResolver.FormatEffectiveRange(typeOnly, times));
        Assert.Equal("12:30 - 13:15", OfferingTimeResolver.FormatEffectiveRange(ownStart, times));
        Assert.Equal(("08:00", "09:30"), (OfferingTimeResolver.EffectiveStart(ownBoth, times), OfferingTimeResolver.EffectiveEnd(ownBoth, times)));
        Assert.Equal("", OfferingTimeResolver.FormatEffectiveRange(none, times));
        Assert.Equal(TimeSpan.MaxValue, OfferingTimeResolver.EffectiveStartSortKey(none, times));
        Assert.Equal("", OfferingTimeResolver.FormatEffectiveRange(null, times));
    }

    [Fact]
    public void OfferingWishPlanner_ClassifiesWishesOfTheAgsWeekday()
    {
        var offerings = new Dictionary<int, OfferingWishInfo>
        {
            [1] = new(1, "FB", "Fußball", Day.MONDAY, OfferingType.AG, 2),
            [2] = new(2, "KU", "Kunst", Day.MONDAY, OfferingType.AG, null),
            [3] = new(3, "TH", "Theater", Day.MONDAY, OfferingType.AG, 10),
            [4] = new(4, "CH", "Chor", Day.TUESDAY, OfferingType.AG, 10),
            [5] = new(5, "ME", "", Day.MONDAY, OfferingType.LUNCH, null)
        };
        var first = new List<int> { 5, 1, 4 };
        var second = new List<int> { 2 };
        var third = new List<int> { 3 };

        var asFirst = OfferingWishPlanner.Classify(first, second, third, offerings, 1);
        Assert.Equal((OfferingWishRelation.FirstWish, 2, 3), (asFirst.Relation, asFirst.SecondOffering!.Id, asFirst.ThirdOffering!.Id));

        var asSecond = OfferingWishPlanner.Classify(first, second, third, offerings, 2);
        Assert.Equal((OfferingWishRelation.SecondWish, 1), (asSecond.Relation, asSecond.FirstOffering!.Id));
        Assert.Equal(OfferingWishRelation.ThirdWish, OfferingWishPlanner.Classify(first, second, third, offerings, 3).Relation);
        Assert.Equal(OfferingWishRelation.None, OfferingWishPlanner.Classify(first, null, null, offerings, 2).Relation);

        var week = OfferingWishPlanner.BuildWeek(first, second, third, offerings);
        Assert.Equal(new[] { "Montag: Fußball (FB) / Kunst (KU) / Theater (TH)", "Dienstag: Chor (CH) / - / -" },
            week.Select(d => $"{d.DayName}: {d.FirstWish?.Display ?? "-"} / {d.SecondWish?.Display ?? "-"} / {d.ThirdWish?.Display ?? "-"}"));
    }

    [Fact]
    public void OfferingWishPlanner_WarnsWhenAMoveFillsOrOverbooksTheAg()
    {
        Assert.True(OfferingWishPlanner.IsAtOrOverCapacity(2, 2));
        Assert.False(OfferingWishPlanner.IsAtOrOverCapacity(50, null));
        Assert.Equal("3/2 belegt", OfferingWishPlanner.FormatOccupancy(3, 2));

        var full = OfferingWishPlanner.BuildMoveMessage("Lea Schmidt", "Montag", "Fußball (FB)", 2, null, 2, 2, true);
        Assert.Contains("Lea Schmidt am Montag in „Fußball (FB)“ einteilen (2. Wunsch)?", full);
        Assert.Contains("noch keine AG", full);
        Assert.EndsWith("Die AG ist danach voll.", full);

        var over = OfferingWishPlanner.BuildMoveMessage("Lea Schmidt", "Montag", "Fußball (FB)", 3, "Kunst (KU)", 3, 2, false);
        Assert.Contains("Bisher: Kunst (KU)", over);
        Assert.Contains("wird ersetzt", over);
        Assert.EndsWith("Die AG ist danach überbelegt.", over);
    }

    [Fact]
    public void LicenceTester_NeverCountsAMissingOrMalformedKeyAsLicensed()
    {
        Assert.Null(LicenceTester.ReadLicence(null, null));
        Assert.Null(LicenceTester.ReadLicence("ABCDE-12345-XYZ", null));
        Assert.Null(LicenceTester.ReadLicence("00112233445566778899AABBCCDDEEFF", null));
        Assert.Null(LicenceTester.ReadLicence(LicenceTester.EvaluationLicenceKey, null));
    }
}
