/*
 * Renders the report, course-documentation, day-offering, attendance and grouped-table printers to
 * PDF through PrintedPdf, then checks page counts and the text on each page. The report tests
 * first compute a Report with ReportService from a few classes, offerings and students built by
 * PrintData. The other tests hand the printers ready-made print rows. Two nested AbstractPrinter
 * subclasses call protected helpers (AddTable, AddPieChart, AddBarChart, AddCompleteTables)
 * directly, so that layout is covered without a grid. Text checks ignore white space, so the
 * expected strings simply list cell contents separated by single spaces.
 */
using System.Collections.ObjectModel;
using GTP.Config;
using GTP.Entities;
using GTP.Printer;
using GTP.Services;
using GTP.Types;
using GTP.ViewModels;
using MigraDoc.DocumentObjectModel;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static GTP.Tests.PrintData;

namespace GTP.Tests;

/// <summary>
/// Berichte (ReportView's print keys through PrintService), course documentation, day-offering
/// participant lists, the attendance list, and the table path below the grid prints.
/// </summary>
public class PrintReportTests
{
    /// <summary>
    /// Shared teacher, set only on M1 in the report test, which is why the Overview line starts
    /// with its name just before M1.
    /// </summary>
    private static readonly Teacher Mueller = new() { Id = 7, Name = "Mül" };

    /// <summary>
    /// Pairs each print key with the strings its page must show. Class 1a has one child in M1 and
    /// M2 and one child in M1 alone. Class 4a has a single child in both offerings. Yet the
    /// expected 4. Klasse row and the Gesamt row add up to 2 and 4. That single 4a child is the one
    /// marked NeedsSpecialEducation below.
    /// </summary>
    public static TheoryData<string, string[]> ReportPrints => new()
    {
        { "Overview", new[] { "Ganztagsübersicht", "Montag Dienstag Mittwoch Donnerstag", "Mül M1 3 Kinder M2 2 Kinder" } },
        { "FulltimeClassOverview", new[] { "Ganztagsverteilung nach Jahrgängen", "1. Klasse 1 1 0 0 0 2", "4. Klasse 0 2 0 0 0 2", "Gesamt 1 3 0 0 0 4" } },
        { "FulltimeClassOverviewDetailed", new[] { "Ganztagsverteilung nach Klassen", "1a 1 1 0 0 0 2", "4a 0 2 0 0 0 2", "Gesamt 1 3 0 0 0 4" } },
    };

    [Theory]
    [MemberData(nameof(ReportPrints))]
    public async Task ReportPrints_ShowTheCalculatedFigures(string key, string[] expected)
    {
        // ReportViewModel raises the key; ReportView hands the view model's report, students and
        // offerings to PrintService, which builds these printers (landscape).
        var c1a = new SchoolClass { Id = 1, Name = "1a" };
        var c4a = new SchoolClass { Id = 2, Name = "4a" };
        // A class marked Absent, so the two class-overview printers must print
        // ABSENT_HINT_MESSAGE, which is checked at the end.
        var absent = new SchoolClass { Id = 3, Name = "2b", Absent = true };
        // Both lunch offerings are full-day, so they count toward the full-time figures.
        var m1 = Offering("M1", Day.MONDAY, OfferingType.LUNCH, "Mittag", fullDay: true, teacher: Mueller);
        var m2 = Offering("M2", Day.TUESDAY, OfferingType.LUNCH, "Mittag", fullDay: true);
        var cem = Student("Cem", "Demir", c4a, m1, m2);
        cem.NeedsSpecialEducation = true;
        // M1 gets three participants and M2 two, matching the "3 Kinder" and "2 Kinder" that the
        // Overview expects.
        var students = new ObservableCollection<Student> { Student("Anna", "Becker", c1a, m1, m2), Student("Ben", "Schulz", c1a, m1), cem };
        // FB is a Tuesday AG with no participants. No offering falls on Friday, so no printer may
        // show Freitag.
        var offerings = new ObservableCollection<Offering> { m1, m2, Offering("FB", Day.TUESDAY, OfferingType.AG) };
        var config = new Configuration();
        // The report is computed once and used by both class-overview printers. The Overview
        // printer takes the raw student and offering lists instead.
        var report = await new ReportService(NullLogger<ReportService>.Instance)
            .CalculateReportAsync(students, offerings, new ObservableCollection<SchoolClass> { c1a, c4a, absent }, config);

        // The default arm serves FulltimeClassOverviewDetailed, so any new key in ReportPrints
        // needs its own arm here.
        AbstractPrinter printer = key switch
        {
            "Overview" => new OverviewPrinter(config, students.ToList(), offerings.ToList(), "Testschule"),
            "FulltimeClassOverview" => new FulltimeClassOverviewPrinter(config, report, "Testschule"),
            _ => new FulltimeClassOverviewDetailedPrinter(config, report, "Testschule"),
        };
        var pdf = PrintedPdf.Render(printer.Print(GTPOrientation.LANDSCAPE));

        Assert.Equal(1, pdf.Pages.Count);
        pdf.Shows(expected);
        pdf.ShowsNot("Freitag");
        // Only the two class overviews are required to carry the hint for the absent class.
        if (key != "Overview")
            pdf.Shows(GTP.Common.Consts.ABSENT_HINT_MESSAGE);
    }

    [Fact]
    public void CourseOverviewAndCertificate_ShowTheEntries()
    {
        // CourseDocumentationDialogViewModel: the latest entry per participant (landscape) and
        // one child's courses over a period (portrait).
        var overview = new CourseRecordOverviewPrinter(new Configuration(), "Fussball (Dienstag)", "Leitung: Mül | Stand: 18.12.2026", new[]
        {
            new CourseRecordOverviewRow { LastName = "Schulz", FirstName = "Ben", SchoolClass = "4a", EntryCount = 0, LastParticipationLabel = "", LastEngagementLabel = "", LastNote = "" },
            new CourseRecordOverviewRow { LastName = "Becker", FirstName = "Anna", SchoolClass = "4a", EntryCount = 2,
                LastParticipationLabel = CourseRecord.ParticipationLabel(1), LastEngagementLabel = CourseRecord.EngagementLabel(3), LastNote = "01.12.2026: hilft beim Aufbau" },
        }, "Testschule");
        // One child's courses over a period, given as ready-made lines with labels already as
        // text.
        var certificate = new CourseCertificatePrinter(new Configuration(), "Anna Becker", "4a", new DateTime(2026, 8, 1), new DateTime(2026, 12, 18), new[]
        {
            new CourseCertificateCourseLine { CourseName = "Fussball (Dienstag)", TeacherName = "Mül", EntryCount = 2, ParticipationLabel = "regelmäßig", EngagementLabel = "zurückhaltend" },
        }, "Testschule");

        var overviewPdf = PrintedPdf.Render(overview.Print(GTPOrientation.LANDSCAPE));
        var certificatePdf = PrintedPdf.Render(certificate.Print(GTPOrientation.PORTRAIT));

        Assert.Equal(1, overviewPdf.Pages.Count);
        // The row passed second is printed as number 1, so the printer orders the rows itself. The
        // row with no entries has empty labels, so only "4a 0" follows its name.
        overviewPdf.Shows("Kursleistungsübersicht – Fussball (Dienstag)", "Leitung: Mül", "1 Becker Anna 4a 2 regelmäßig zurückhaltend 01.12.2026: hilft beim Aufbau", "2 Schulz Ben 4a 0");
        Assert.Equal(1, certificatePdf.Pages.Count);
        // Both period dates print as dd.MM.yyyy inside the sentence.
        certificatePdf.Shows("Teilnahmebescheinigung", "Anna Becker (Klasse 4a) hat im Zeitraum vom 01.08.2026 bis zum 18.12.2026",
            "Fussball (Dienstag) Mül 2 regelmäßig zurückhaltend", "Ganztagsleitung");
    }

    [Fact]
    public void CourseCertificate_WithoutEntries_SaysSo()
    {
        // Passes an empty class string and no course lines.
        var pdf = PrintedPdf.Render(new CourseCertificatePrinter(new Configuration(), "Ben Schulz", "", DateTime.Today, DateTime.Today,
            Array.Empty<CourseCertificateCourseLine>(), "Testschule").Print(GTPOrientation.PORTRAIT));

        pdf.Shows("Für den gewählten Zeitraum liegen keine Kursdokumentations-Einträge vor.");
        // With an empty class the "(Klasse ...)" part is dropped, and with no lines the course
        // table header is not printed either.
        pdf.ShowsNot("(Klasse", "Leitung Einträge");
    }

    [Fact]
    public void DayOfferingLists_OnePagePerOffering_ThenTheChildrenWithoutAChoice()
    {
        // ViewDailySelections: today's offerings with their participants and today's missing list.
        var groups = new List<AdHocOfferingPrintGroup>
        {
            new() { Acronym = "KR", Name = "Kreativ", TimeRange = "14:00 - 15:00", Room = "A12", TeacherName = "Mül",
                Participants = { new AdHocOfferingPrintParticipant { FirstName = "Anna", LastName = "Becker", ClassName = "4a", SelectedAt = new DateTime(2026, 12, 18, 8, 5, 0) } } },
            new() { Acronym = "SP", Name = "Sport" },
        };
        // Children who have not chosen yet; they get a page of their own after the offering pages.
        var missing = new List<AdHocMissingSelectionPrintParticipant> { new() { FirstName = "Ben", LastName = "Schulz", ClassName = "4a" } };

        var pdf = PrintedPdf.Render(new AdHocOfferingListPrinter(new Configuration(), groups, "Testschule", missing).Print(GTPOrientation.PORTRAIT));

        // Two groups plus the missing-selection page make three pages, in list order.
        Assert.Equal(3, pdf.Pages.Count);
        // SelectedAt prints as date and time with "Uhr", the time range gets " Uhr" appended, and
        // the room gets a "Raum:" label.
        pdf.Page(0).Shows("Tagesangebot: KR", "Kreativ | 14:00 - 15:00 Uhr | Raum: A12", "Lehrkraft: Mül", "Anmeldungen: 1", "1 Becker, Anna 4a 18.12.2026 08:05 Uhr");
        // A group with only acronym and name still gets its own page, showing the no-registrations
        // line.
        pdf.Page(1).Shows("Tagesangebot: SP", "Keine Anmeldungen vorhanden.");
        pdf.Page(2).Shows("Noch nicht gewählt", "Die folgenden 1 Kinder", "1 Schulz, Ben 4a");
    }

    [Fact]
    public void AttendanceList_OnePagePerClass_WithTotals()
    {
        // AttendanceViewModel.Print: the visible rows grouped by class, with the counts.
        var groups = new List<AttendanceClassPrintGroup>
        {
            new() { ClassName = "-", Children = { new AttendanceChildPrintRow { FirstName = "Cem", LastName = "Demir", StatusLabel = "Nicht erfasst" } } },
            new() { ClassName = "4a", Children =
            {
                new AttendanceChildPrintRow { FirstName = "Ben", LastName = "Schulz", StatusLabel = "Abwesend", Reason = "krank", RecordedBy = "Frau A", RecordedAtLabel = "07:40" },
                new AttendanceChildPrintRow { FirstName = "Anna", LastName = "Becker", StatusLabel = "Anwesend", EventTime = "07:55", RecordedBy = "Frau A", RecordedAtLabel = "07:56" },
            } },
        };
        // The picked-up count is left at its default and prints as "0 abgeholt".
        var summary = new AttendancePrintSummary { Total = 3, Present = 1, Absent = 1, Unrecorded = 1 };

        var pdf = PrintedPdf.Render(new AttendanceListPrinter(new Configuration(), groups, summary, "Testschule").Print(GTPOrientation.PORTRAIT));

        // One page per class group, with the summary line checked on the first page.
        Assert.Equal(2, pdf.Pages.Count);
        pdf.Page(0).Shows("Anwesenheitsliste", "3 Kinder | 1 anwesend | 1 abwesend | 0 abgeholt | 1 nicht erfasst", "Klasse: -", "1 Kinder, davon 1 ohne erfassten Status");
        // The 4a rows were passed with the absent child first but print in alphabetical order. An
        // event time gets " Uhr", and recorder and recording time combine as "Name (hh:mm)".
        pdf.Page(1).Shows("Klasse: 4a", "2 Kinder, davon 0 ohne erfassten Status",
            "1 Becker, Anna Anwesend 07:55 Uhr Frau A (07:56)", "2 Schulz, Ben Abwesend krank Frau A (07:40)");
    }

    [Fact]
    public void AttendanceList_NoChildren_SaysSo()
    {
        // No groups and a null summary give one page with the empty-selection text, and no summary
        // line, since "anwesend" never appears.
        var pdf = PrintedPdf.Render(new AttendanceListPrinter(new Configuration(), new List<AttendanceClassPrintGroup>(), null, "Testschule").Print(GTPOrientation.PORTRAIT));

        Assert.Equal(1, pdf.Pages.Count);
        pdf.Shows("Keine Kinder in der aktuellen Auswahl.");
        pdf.ShowsNot("anwesend");
    }

    [Fact]
    public void GridPrints_TableBelowTheGrid_ClassListSplitsByClass_WithSumRow()
    {
        // The grid prints (Kinder "Ausdrucken"/"Kursliste", Lehrkräfte, Klassen, Angebote,
        // Tagesangebote, Berichte) read a RadGridView, which needs WPF; below it lies the RawTable
        // a grid turns into, laid out as ClassListPrinter does (grouped by "Kl.", a page per class).
        var table = new RawTable(new List<RawColumn>
        {
            new() { Header = "Name", Alignment = ParagraphAlignment.Left },
            new() { Header = RawTable.ToPrintColumnHeader("Klasse"), Alignment = ParagraphAlignment.Left },
            new() { Header = "Tage", Alignment = ParagraphAlignment.Right, ShouldAggregate = true, AggregationType = AggregationType.Sum },
        });
        // Rows hold their cells as strings in column order. The two 4a rows hold 3 and 2 days.
        foreach (var (name, cls, days) in new[] { ("Becker, Anna", "4a", "3"), ("Schulz, Ben", "1a", "1"), ("Demir, Cem", "4a", "2") })
        {
            var row = new RawRow();
            row.Cells.AddRange(new[] { name, cls, days });
            table.AddRow(row);
        }

        // ToPrintColumnHeader has turned "Klasse" into the printed header "Kl.", so Group must be
        // given "Kl." and the page heading is filled in from the format string.
        var pdf = PrintedPdf.Render(new TablesPrinter(table.Group("Kl.", "Klasse {0}")).Print(GTPOrientation.LANDSCAPE));

        // One page per class. 4a comes first although "1a" sorts before it, matching the order in
        // which the classes first occur in the rows. The Sum column on the 4a page totals 3 + 2 =
        // 5.
        Assert.Equal(2, pdf.Pages.Count);
        pdf.Page(0).Shows("Klasse 4a", "Name Kl. Tage", "Becker, Anna 4a 3", "Demir, Cem 4a 2", "5");
        pdf.Page(1).Shows("Klasse 1a", "Schulz, Ben 1a 1");
        // Grouping by the unconverted header "Klasse" throws ArgumentException, because the table
        // knows only the printed header.
        Assert.Throws<ArgumentException>(() => table.Group("Klasse", "Klasse {0}"));
    }

    [Fact]
    public async Task ReportCharts_BelowTheGrids_DrawTheReportFigures()
    {
        // With PrintCharts the grid reports add charts of the report's figures under each grid:
        // pies of the full-time days (FulltimeStudentCountPrinter), bars per weekday (FullTimeOverviewPrinter).
        var c1a = new SchoolClass { Id = 1, Name = "1a" };
        var m1 = Offering("M1", Day.MONDAY, OfferingType.LUNCH, fullDay: true);
        var m2 = Offering("M2", Day.TUESDAY, OfferingType.LUNCH, fullDay: true);
        // Two children on full-day lunch: one on two days, one on one day.
        var students = new ObservableCollection<Student> { Student("Anna", "Becker", c1a, m1, m2), Student("Ben", "Schulz", c1a, m1) };
        var report = await new ReportService(NullLogger<ReportService>.Instance)
            .CalculateReportAsync(students, new ObservableCollection<Offering> { m1, m2 }, new ObservableCollection<SchoolClass> { c1a }, new Configuration());

        var pdf = PrintedPdf.Render(new ChartsPrinter(report).Print(GTPOrientation.PORTRAIT));

        Assert.Equal(1, pdf.Pages.Count);
        // Pie labels, pie title, weekday axis labels and bar title are the parts of the charts the
        // text reader can see.
        pdf.Shows("5 Tage", "1 Tag", "1 Kinder", "Kinder (angemeldet)", "Mo Di Mi Do Fr", "Gruppen");
    }

    /// <summary>The chart part of the grid reports, as they call it with the report.</summary>
    private sealed class ChartsPrinter(Report report) : AbstractPrinter(new Configuration(), "Testschule")
    {
        /// <summary>
        /// Lays out two half-page-width cells side by side. The left cell holds a pie of children
        /// per number of full-time days, the right a bar chart of lunch group counts per weekday.
        /// </summary>
        public override Document Print(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);
            var row = AddTable(document);
            row.AddColumn(GetPageWidth(document.LastSection) / 2);
            row.AddColumn(GetPageWidth(document.LastSection) / 2);
            var cells = row.AddRow();
            // Single requires exactly one FulltimeStudentCount entry for each of 5 down to 1 days
            // and throws otherwise. The order matches the labels on the next line.
            var days = new[] { 5, 4, 3, 2, 1 }.Select(d => report.FulltimeStudentCount.Single(o => o.DaysInFulltime == d).ActualStudentCount).ToArray();
            AddPieChart(cells.Cells[0], new[] { "5 Tage", "4 Tage", "3 Tage", "2 Tage", "1 Tag" }, days, "Kinder (angemeldet)");
            // GROUP_COUNT selects the lunch-time row holding the group counts, used as one series
            // of five weekday values.
            var lunch = report.LunchTime[Report.GROUP_COUNT];
            AddBarChart(cells.Cells[1], "Gruppen", new[] { "Mo", "Di", "Mi", "Do", "Fr" }, new[] { new[] { lunch.Mon, lunch.Tue, lunch.Wed, lunch.Thu, lunch.Fri } });
            return document;
        }
    }

    /// <summary>ClassListPrinter's document without its grid: the tables on pages of their own.</summary>
    private sealed class TablesPrinter(List<RawTable> tables) : AbstractPrinter(new Configuration(), "Testschule")
    {
        public override Document Print(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);
            // Each grouped table goes through AddCompleteTables with both flags set, as in the
            // class list print.
            AddCompleteTables(document, tables.ToArray(), true, true);
            return document;
        }
    }
}
