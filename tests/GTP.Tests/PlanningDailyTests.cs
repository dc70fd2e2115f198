/*
 * Checks daily-planning jobs against a temporary seeded database: moving a child to another AG,
 * attendance, course records, report figures and clearing data. Where a view model or dialog would
 * send calls or SQL, the test sends the same ones itself, then reads the rows back through a
 * second StartAsync so only stored data counts. SaveStatusAsync builds one multi-row upsert for
 * attendance. The report tests compare ReportService output for the seeded school, under a default
 * Configuration, with fixed figures.
 */
using System.Text;
using GTP.Config;
using GTP.Entities;
using GTP.Helpers;
using GTP.Models;
using GTP.Services;
using GTP.Types;
using GTPPersistence.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Wish-planner moves, attendance, course records, report figures and
/// clearing data over a temp database, with the calls and SQL their view models and dialogs
/// send.
/// </summary>
public class PlanningDailyTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test case, so each test gets a fresh database.
    /// </summary>
    private readonly PersistenceTestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// What OfferingWishPlannerDialogViewModel.ApplyAsync asks, and what it writes once the
    /// question is answered with "Zuweisen": the child's other AG that weekday goes, the target
    /// comes in.
    /// </summary>
    [Fact]
    public async Task MoveChildToAnotherAg_ReplacesTheDaysAg()
    {
        // Here the data service comes from the service provider, and InitialLoadAsync is awaited
        // before the seed writes through a connection from the same provider.
        var provider = await _db.StartProviderAsync();
        var dataService = provider.GetRequiredService<IDataService>();
        await dataService.InitialLoadAsync();
        var s = await PlanningSchool.SeedAsync(PersistenceTestDatabase.Connect(provider));

        // The arguments are child name, German day name, target AG, wish rank 2, no current AG,
        // occupancy afterwards 2, and AG1's maximum 1. The final true adds the overbooking line.
        var question = OfferingWishPlanner.BuildMoveMessage("Ben Ott", OfferingWishPlanner.DayName(Day.MONDAY), "AG1", 2, null, 2, s.MonAg1.MaxParticipants, true);
        // Only Mia's Monday participations of type AG are taken, so her Monday BT stays.
        var existing = (await dataService.GetParticipationsByStudentIdAsync(s.Mia.Id))
            .Where(p => p.Offering != null && p.Offering.Day == Day.MONDAY && p.Offering.OfferingType == OfferingType.AG).ToList();
        // Deleting before adding leaves at most one AG on that weekday.
        await dataService.DeleteParticipationsAsync(existing.Select(p => p.Id));
        await dataService.AddParticipationAsync(new Participation { StudentId = s.Mia.Id, OfferingId = s.MonAg2.Id });

        Assert.Equal("Ben Ott am Montag in „AG1“ einteilen (2. Wunsch)?\n\nDas Kind hat an diesem Tag noch keine AG.\nBelegung danach: 2/1 belegt\n\n⚠ Die AG ist danach überbelegt.", question);
        Assert.Equal("AG1", Assert.Single(existing).Offering.Acronym);
        // Mia's string in memory already shows AG2, and so does the stored row.
        Assert.Equal("BT/AG2", s.Mia.OfferingsMondayString);
        Assert.Equal("BT/AG2", PlanningSchool.Read(await _db.StartAsync(), s.Mia).OfferingsMondayString);
    }

    /// <summary>
    /// A null maximum never warns, 11 of 12 is below the limit, and 12 of 12 reaches it and warns.
    /// </summary>
    [Theory]
    [InlineData(0, null, false)]
    [InlineData(11, 12, false)]
    [InlineData(12, 12, true)]
    public void CapacityWarning_AtOrOverTheMaximum(int count, int? max, bool warn) =>
        Assert.Equal(warn, OfferingWishPlanner.IsAtOrOverCapacity(count, max));

    /// <summary>
    /// Today's date at midnight, in the text form that the Date column is matched against.
    /// </summary>
    private static string Today => DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// AttendanceViewModel.SaveStatusAsync: one upsert for all rows, keyed on (StudentId, Date).
    /// </summary>
    private static Task SaveStatusAsync(PlanningSchool s, AttendanceStatus status, string? reason, string? time, params Student[] rows)
    {
        var sb = new StringBuilder("INSERT INTO AttendanceEntries (StudentId, Date, Status, EventTime, Reason, RecordedBy, RecordedAt, RowVersion) VALUES ");
        var parameters = new List<object?>();
        foreach (var row in rows)
        {
            // i is the index of this row's first parameter, so the second row's placeholders start
            // at @p7.
            var i = parameters.Count;
            // RowVersion is the literal 1 for a new row; the conflict branch below counts it up
            // instead.
            sb.Append(i > 0 ? ", " : "").Append($"(@p{i}, @p{i + 1}, @p{i + 2}, @p{i + 3}, @p{i + 4}, @p{i + 5}, @p{i + 6}, 1)");
            parameters.AddRange(new object?[] { row.Id, Today, (int)status, time, reason, "Frau Berg", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
        }
        // Saving the same child twice on one day updates that row rather than adding a second one.
        sb.Append(" ON CONFLICT(StudentId, Date) DO UPDATE SET Status = excluded.Status, EventTime = excluded.EventTime, Reason = excluded.Reason, RecordedBy = excluded.RecordedBy, RecordedAt = excluded.RecordedAt, RowVersion = RowVersion + 1");
        return s.Data.ExecuteCommandAsync(sb.ToString(), parameters.ToArray()!);
    }

    [Fact]
    public async Task Attendance_PresentAbsentPickedUpAndReset()
    {
        var s = await PlanningSchool.SeedAsync(await _db.StartAsync());
        // A row for Lea dated yesterday, which the delete of older entries below removes.
        await s.Data.ExecuteCommandAsync("INSERT INTO AttendanceEntries (StudentId, Date, Status, RecordedBy, RecordedAt, RowVersion) VALUES (@p0, @p1, 0, 'x', 'x', 1)",
            s.Lea.Id, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"));

        await SaveStatusAsync(s, AttendanceStatus.Present, null, "07:45", s.Mia, s.Ben);
        // Ben's present row is updated to absent: EventTime becomes null because excluded carries
        // the new values, and RowVersion goes to 2.
        await SaveStatusAsync(s, AttendanceStatus.Absent, "krank", null, s.Ben);
        await SaveStatusAsync(s, AttendanceStatus.PickedUp, null, "15:10", s.Mia);
        // Resetting Lea for today removes nothing, since she has only yesterday's row; the next
        // statement drops every row before today.
        await s.Data.ExecuteCommandAsync("DELETE FROM AttendanceEntries WHERE StudentId = @p0 AND Date = @p1", s.Lea.Id, Today);
        await s.Data.ExecuteCommandAsync("DELETE FROM AttendanceEntries WHERE Date < @p0", Today);
        var today = await (await _db.StartAsync()).ExecuteQueryAsync(
            "SELECT StudentId, Status, EventTime, Reason, RecordedBy, RecordedAt FROM AttendanceEntries WHERE Date = @p0", Today);
        var rows = Enumerable.Range(0, today.RowCount).ToDictionary(i => today.GetValue<int>(i, "StudentId"),
            i => ((AttendanceStatus)today.GetValue<int>(i, "Status"), today.GetValue<string>(i, "EventTime"), today.GetValue<string>(i, "Reason")));

        Assert.Equal(2, rows.Count);
        Assert.Equal((AttendanceStatus.PickedUp, "15:10", (string?)null), rows[s.Mia.Id]);
        Assert.Equal((AttendanceStatus.Absent, (string?)null, "krank"), rows[s.Ben.Id]);
        // The value is read untyped and compared as a long.
        Assert.Equal(2L, (await s.Data.ExecuteQueryAsync("SELECT RowVersion FROM AttendanceEntries WHERE StudentId = @p0", s.Ben.Id)).GetValue(0, "RowVersion"));

        // Resetting everything empties the table, as the IsEmpty check shows.
        await s.Data.ExecuteCommandAsync("DELETE FROM AttendanceEntries");
        Assert.True((await s.Data.ExecuteQueryAsync("SELECT StudentId FROM AttendanceEntries")).IsEmpty);
    }

    /// <summary>
    /// CourseDocumentationDialogViewModel's statements on CourseRecords (the view model's load and
    /// save paths report errors in a window, so the test sends its SQL with its arguments): an
    /// entry for the child, the entry changed, the list for the child, the entry deleted.
    /// </summary>
    [Fact]
    public async Task CourseRecords_AddChangeListDelete()
    {
        var s = await PlanningSchool.SeedAsync(await _db.StartAsync());
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // Engagement starts as null; the update below sets it to 2 and counts RowVersion up.
        await s.Data.ExecuteCommandAsync(
            "INSERT INTO CourseRecords (StudentId, OfferingId, Date, Participation, Engagement, Note, RecordedBy, RecordedAt, RowVersion) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, 1)",
            s.Mia.Id, s.MonAg1.Id, Today, 1, null!, "baut eine Brücke", "Frau Berg", now);
        // Only one record exists, so row 0 is the new one.
        var id = (await s.Data.ExecuteQueryAsync("SELECT Id FROM CourseRecords")).GetValue<int>(0, "Id");
        await s.Data.ExecuteCommandAsync(
            "UPDATE CourseRecords SET Date = @p0, Participation = @p1, Engagement = @p2, Note = @p3, RecordedBy = @p4, RecordedAt = @p5, RowVersion = RowVersion + 1 WHERE Id = @p6",
            Today, 1, 2, "baut eine Brücke", "Frau Berg", now, id);
        // Read through a second connection, newest date first, then highest Id.
        var list = await (await _db.StartAsync()).ExecuteQueryAsync(
            "SELECT Id, Date, Participation, Engagement, Note, RecordedBy, RecordedAt FROM CourseRecords WHERE OfferingId = @p0 AND StudentId = @p1 ORDER BY Date DESC, Id DESC",
            s.MonAg1.Id, s.Mia.Id);

        Assert.Equal(1, list.RowCount);
        Assert.Equal((Today, 1, 2, "baut eine Brücke"), (list.GetValue<string>(0, "Date"), list.GetValue<int>(0, "Participation"), list.GetValue<int>(0, "Engagement"), list.GetValue<string>(0, "Note")));
        await s.Data.ExecuteCommandAsync("DELETE FROM CourseRecords WHERE Id = @p0", id);
        Assert.True((await s.Data.ExecuteQueryAsync("SELECT Id FROM CourseRecords")).IsEmpty);
    }

    /// <summary>
    /// ReportViewModel.RefreshReportDataSafe: the report over the loaded collections with the
    /// configured keys, and one occupancy row per offering.
    /// </summary>
    [Fact]
    public async Task ReportFigures_FromTheLoadedCollections()
    {
        var s = await PlanningSchool.SeedAsync(await _db.StartAsync());
        // Lea's special-education flag is saved before the report is built from a second
        // connection.
        s.Lea.NeedsSpecialEducation = true;
        await s.Data.UpdateStudentAsync(s.Lea);
        var other = await _db.StartAsync();

        var report = await new ReportService(NullLogger<ReportService>.Instance).CalculateReportAsync(
            other.StudentsCollection, other.OfferingsCollection, other.SchoolClassesCollection, new Configuration());
        // AG1's row is built from its counted occupancy; one child against a maximum of 1 gives
        // the level "Full" and the label "1 / 1".
        var ag1 = OccupancyReportItem.From("AG1", "AG", "Montag", 0, "AG-Angebot", "Frau Berg",
            OfferingCapacityService.CountOccupancy(other.StudentsCollection, s.MonAg1.Id), s.MonAg1.MaxParticipants);

        Assert.False(report.HasAbsentSchoolClasses);
        // Fixed figures for the seed under a default Configuration; a change to either changes
        // them.
        Assert.Equal(new double[] { 1, 0.05, 1, 1 }, report.Groups.Select(l => l.Mon));
        Assert.Equal(new double[] { 1, 0.17, 2, 1 }, report.LearnTime.Select(l => l.Wed));
        Assert.Equal((1d, 1, 0.1, 0.08), (report.FulltimeStudentCount[0].StudentCount, report.FulltimeStudentCount[0].FirstClassFulltime,
            report.FulltimeStudentCount[0].TeacherFactorCount, report.FulltimeStudentCount[0].TeacherFactorCountRes));
        // Rows per grade, then per class, then a total; only class 1a has a full-time child.
        Assert.Equal(new[] { ("1. Klasse", 1d), ("1a", 1), ("4. Klasse", 0), ("4a", 0), ("Gesamt", 1) },
            report.FulltimeClassOverviewDetailed.Select(l => (l.ClassName, l.Total)));
        Assert.Equal(("Full", "1 / 1"), (ag1.Level, ag1.Label));
    }

    [Fact]
    public async Task ChildrenOfAnAbsentClass_AreLeftOut()
    {
        var s = await PlanningSchool.SeedAsync(await _db.StartAsync());
        // The stored absent flag on 4a takes its children out of the report, so Wednesday's
        // learning time is zero on every line.
        s.Class4a.Absent = true;
        await s.Data.UpdateSchoolClassAsync(s.Class4a);

        var report = await new ReportService(NullLogger<ReportService>.Instance).CalculateReportAsync(
            s.Data.StudentsCollection, s.Data.OfferingsCollection, s.Data.SchoolClassesCollection, new Configuration());

        Assert.True(report.HasAbsentSchoolClasses);
        Assert.All(report.LearnTime, l => Assert.Equal(0, l.Wed));
    }

    /// <summary>
    /// ClearDataDialog: the ticked categories are cleared in a fixed order (children, offerings,
    /// classes, teachers), then reloaded.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, false, 0, 5, 3, 1)]
    [InlineData(false, true, false, true, 3, 0, 3, 0)]
    [InlineData(true, true, true, true, 0, 0, 0, 0)]
    public async Task ClearData_OnlyTheTickedCategories(bool students, bool offerings, bool classes, bool teachers,
        int studentsLeft, int offeringsLeft, int classesLeft, int teachersLeft)
    {
        // Expected counts start from the seed's 3 children, 5 offerings, 3 classes and 1 teacher.
        var data = (await PlanningSchool.SeedAsync(await _db.StartAsync())).Data;

        // Clearing runs in the dialog's order: children, offerings, classes, then teachers.
        if (students) await data.ClearAllStudentsAsync();
        if (offerings) await data.ClearAllOfferingsAsync();
        if (classes) await data.ClearAllSchoolClassesAsync();
        if (teachers) await data.ClearAllTeachersAsync();
        // Only the cleared types are reloaded, so the in-memory children match the database.
        if (students) await data.LoadEntityTypeAsync<Student>();
        if (offerings) await data.LoadEntityTypeAsync<Offering>();
        if (classes) await data.LoadEntityTypeAsync<SchoolClass>();
        if (teachers) await data.LoadEntityTypeAsync<Teacher>();

        var other = await _db.StartAsync();
        Assert.Equal((studentsLeft, offeringsLeft, classesLeft, teachersLeft),
            (other.StudentsCollection.Count, other.OfferingsCollection.Count, other.SchoolClassesCollection.Count, other.TeachersCollection.Count));
        Assert.Equal(studentsLeft, data.StudentsCollection.Count);
        // Clearing offerings while keeping the children leaves each child with no participations.
        if (offerings && !students)
            Assert.All(other.StudentsCollection, c => Assert.Empty(c.Participations));
    }

    /// <summary>
    /// A class stored without a name: its children (Mia full-time on Monday) stop no report.
    /// </summary>
    [Fact]
    public async Task ChildrenOfAClassWithoutName_DoNotStopTheReport()
    {
        var s = await PlanningSchool.SeedAsync(await _db.StartAsync());
        // The class is stored with a null name and read back through a second connection.
        s.Class1a.Name = null;
        await s.Data.UpdateSchoolClassAsync(s.Class1a);
        var other = await _db.StartAsync();

        var report = await new ReportService(NullLogger<ReportService>.Instance).CalculateReportAsync(
            other.StudentsCollection, other.OfferingsCollection, other.SchoolClassesCollection, new Configuration());

        // The report still finishes, but without the rows for class 1a and its grade; only 4th
        // grade, 4a and the total remain.
        Assert.Equal(new[] { "4. Klasse", "4a", "Gesamt" }, report.FulltimeClassOverviewDetailed.Select(l => l.ClassName));
    }
}
