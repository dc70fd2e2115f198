/*
 * Tests the data layer against a temporary SQLite file. Each StartAsync opens a new service
 * provider on the same file and loads its data, acting as a separate workstation, so a value that
 * a second StartAsync reads back must have been written to the file and not only held in memory.
 * Most tests follow the same order: write through one proxy, start another, then assert on both.
 * The three classes each own a PersistenceTestDatabase field, and Dispose removes its providers,
 * pools and folder after every test.
 */
using GTP.Entities;
using GTP.Types;
using GTPPersistence.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GTP.Tests
{
    /// <summary>
    /// The data jobs over a temp SQLite file: what one workstation writes, a second one started
    /// on the same file reads back.
    /// </summary>
    public class PersistenceTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own temp
        /// folder and database file and no rows leak between tests.
        /// </summary>
        private readonly PersistenceTestDatabase _db = new();

        /// <summary>
        /// Disposes every provider the test started, clears the SQLite connection pools so the file
        /// is released, then deletes the folder.
        /// </summary>
        public void Dispose() => _db.Dispose();

        [Fact]
        public async Task NewDatabase_HasEveryTableWithTheColumnsTheProgramsSqlUses()
        {
            // On a new file, StartAsync creates the tables through the schema upgrade, so this
            // checks what the upgrade path produces.
            var data = await _db.StartAsync();

            var tables = await data.GetDatabaseTablesAsync();
            // The first set is the expected superset: every listed name must exist, and extra
            // tables in the database do not fail the test.
            Assert.Subset(tables.ToHashSet(), new HashSet<string>
            {
                "Students", "SchoolClasses", "Teachers", "Offerings", "Participations", "OfferingSchoolClasses",
                "AdHocOfferings", "AdHocOfferingSchoolClasses", "AttendanceEntries", "CourseRecords", "AppSettings",
                "ContactInformations", "Backups", "Documents", "TeacherDocuments", "OfferingTypeLabels"
            });
            // Column lists as the program's own SQL names them (imports, AI tools, attendance).
            await data.ExecuteQueryAsync("SELECT Id, FirstName, LastName, SchoolClassId, NeedsSpecialEducation, AddInfo, IsBusChild, BusInfo FROM Students");
            // None of these results is inspected. A query passes only if SQLite accepts every
            // table and column name, because an unknown name is an error. Renaming a column that
            // the program's SQL still uses therefore fails here, as the Students query above
            // would.
            await data.ExecuteQueryAsync("SELECT Id, Name, TeacherId, Absent, AdditionalInformation FROM SchoolClasses");
            await data.ExecuteQueryAsync("SELECT Id, Name, FullName, AdditionalInformation FROM Teachers");
            await data.ExecuteQueryAsync("SELECT Id, Acronym, Name, Day, OfferingType, TeacherId, FullDay, Room, AdditionalInformation FROM Offerings");
            await data.ExecuteQueryAsync("SELECT Id, OfferingId, Student_Id FROM Participations");
            await data.ExecuteQueryAsync("SELECT Id, OfferingId, SchoolClassId FROM OfferingSchoolClasses");
            // AttendanceEntries is queried without an Id column; its rows are addressed by
            // StudentId and Date, as the upsert in the raw SQL test relies on.
            await data.ExecuteQueryAsync("SELECT StudentId, Date, Status, EventTime, Reason, RecordedBy, RecordedAt, RowVersion FROM AttendanceEntries");
            await data.ExecuteQueryAsync("SELECT Id, StudentId, OfferingId, Date, Participation, Engagement, Note, RecordedBy, RecordedAt, RowVersion FROM CourseRecords");
        }

        [Fact]
        public async Task Teacher_AddEditDelete()
        {
            var data = await _db.StartAsync();
            // AddTeacherAsync returns the stored teacher, whose Id the delete below needs.
            var teacher = await data.AddTeacherAsync(new Teacher { Name = "Frau Berg", FullName = "Anna Berg" });

            teacher.Name = "Frau Berg-Lind";
            await data.UpdateTeacherAsync(teacher);
            // A fresh workstation reads from the file. Assert.Single also proves that the update
            // changed the row rather than inserting a second one.
            Assert.Equal("Frau Berg-Lind", Assert.Single((await _db.StartAsync()).TeachersCollection).Name);

            await data.DeleteTeacherAsync(teacher.Id);
            // The delete empties this workstation's collection without a reload; the next line
            // checks the file.
            Assert.Empty(data.TeachersCollection);
            Assert.Empty((await _db.StartAsync()).TeachersCollection);
        }

        [Fact]
        public async Task SchoolClass_AddEditDelete_ChildrenStayWithoutClass()
        {
            var data = await _db.StartAsync();
            var teacher = await data.AddTeacherAsync(new Teacher { Name = "Herr Kern" });
            // Both the navigation and TeacherId are set, so the link is stored whichever one the
            // data layer reads.
            var schoolClass = await data.AddSchoolClassAsync(new SchoolClass { Name = "1a", Teacher = teacher, TeacherId = teacher.Id });
            var child = await data.AddStudentAsync(new Student { FirstName = "Mia", LastName = "Roth", SchoolClass = schoolClass, SchoolClassId = schoolClass.Id });

            schoolClass.Name = "1b";
            schoolClass.Absent = true;
            await data.UpdateSchoolClassAsync(schoolClass);
            var read = Assert.Single((await _db.StartAsync()).SchoolClassesCollection);
            // Reading Teacher.Name back shows that the teacher link survives an update that
            // changes only the class's own fields.
            Assert.Equal(("1b", true, "Herr Kern"), (read.Name, read.Absent, read.Teacher.Name));

            await data.DeleteSchoolClassAsync(schoolClass.Id);
            Assert.Empty(data.SchoolClassesCollection);
            var other = await _db.StartAsync();
            Assert.Empty(other.SchoolClassesCollection);
            // Deleting the class keeps the child, whose SchoolClassId becomes null, rather than
            // deleting the child with it.
            Assert.Null(Assert.Single(other.StudentsCollection).SchoolClassId);
        }

        [Fact]
        public async Task Student_AddEditDelete()
        {
            var data = await _db.StartAsync();
            var schoolClass = await data.AddSchoolClassAsync(new SchoolClass { Name = "2a" });
            // Only the SchoolClass navigation is set, not SchoolClassId; the "2a" read back below
            // shows the link is saved from the navigation alone.
            var child = await data.AddStudentAsync(new Student { FirstName = "Ben", LastName = "Ott", SchoolClass = schoolClass, IsBusChild = true, BusInfo = "Linie 4" });

            child.FirstName = "Benno";
            child.NeedsSpecialEducation = true;
            // The pickup authorization is not added through a call of its own; it is saved as part
            // of the child's update.
            child.PickupAuthorizations.Add(new PickupAuthorization { Name = "Oma Ott", Relationship = "Großmutter" });
            await data.UpdateStudentAsync(child);
            var read = Assert.Single((await _db.StartAsync()).StudentsCollection);
            // All six fields are compared as one tuple, so a mismatch shows every value at once.
            Assert.Equal(("Benno", "Ott", "2a", true, "Linie 4", true), (read.FirstName, read.LastName, read.SchoolClass.Name, read.IsBusChild, read.BusInfo, read.NeedsSpecialEducation));
            Assert.Equal("Großmutter", Assert.Single(read.PickupAuthorizations).Relationship);

            await data.DeleteStudentAsync(child.Id);
            Assert.Empty(data.StudentsCollection);
            Assert.Empty((await _db.StartAsync()).StudentsCollection);
        }

        [Fact]
        public async Task WeeklyOffering_AddEditDelete_WithClassesAndParticipants()
        {
            var data = await _db.StartAsync();
            var teacher = await data.AddTeacherAsync(new Teacher { Name = "Frau Sand" });
            var class1 = await data.AddSchoolClassAsync(new SchoolClass { Name = "3a" });
            var class2 = await data.AddSchoolClassAsync(new SchoolClass { Name = "3b" });
            // As with the child above, only the Teacher navigation is given; "Frau Sand" is read
            // back at the assertion below.
            var offering = new Offering { Acronym = "FB", Name = "Fußball", Day = Day.TUESDAY, OfferingType = OfferingType.AG, Teacher = teacher, Room = "Halle" };
            offering.OfferingSchoolClasses.Add(new OfferingSchoolClass { Offering = offering, SchoolClass = class1 });
            offering = await data.AddOfferingAsync(offering);

            // The edit dialog replaces the class links wholesale.
            offering.Name = "Fußball-AG";
            offering.Day = Day.THURSDAY;
            // Clearing and re-adding replaces the link set. The update has to delete the old link
            // row, or Assert.Single on OfferingSchoolClasses fails with two links.
            offering.OfferingSchoolClasses.Clear();
            offering.OfferingSchoolClasses.Add(new OfferingSchoolClass { OfferingId = offering.Id, Offering = offering, SchoolClassId = class2.Id, SchoolClass = class2 });
            await data.UpdateOfferingAsync(offering);
            var read = Assert.Single((await _db.StartAsync()).OfferingsCollection);
            Assert.Equal(("Fußball-AG", Day.THURSDAY, OfferingType.AG, "Frau Sand"), (read.Name, read.Day, read.OfferingType, read.Teacher.Name));
            Assert.Equal("3b", Assert.Single(read.OfferingSchoolClasses).SchoolClass.Name);

            var child = new Student { FirstName = "Lea", LastName = "Kurz", SchoolClass = class2 };
            // The participation is saved together with the new child by AddStudentAsync.
            child.AddParticipation(new Participation { Offering = offering, OfferingId = offering.Id });
            await data.AddStudentAsync(child);

            await data.DeleteOfferingAsync(offering.Id);
            Assert.Empty(data.OfferingsCollection);
            // Deleting the offering also removes the participation from the child object already
            // in memory, not only from the file.
            Assert.Empty(child.Participations);
            var other = await _db.StartAsync();
            Assert.Empty(other.OfferingsCollection);
            // The other workstation sees the child still stored but with no participations left.
            Assert.Empty(Assert.Single(other.StudentsCollection).Participations);
        }

        [Fact]
        public async Task DayOffering_AddEditDelete()
        {
            var data = await _db.StartAsync();
            var schoolClass = await data.AddSchoolClassAsync(new SchoolClass { Name = "4a" });
            // Start and end times are plain strings, and they are read back unchanged.
            var adHoc = new AdHocOffering { Acronym = "SF", Name = "Sommerfest", Emoji = "🎉", Day = Day.FRIDAY, StartTime = "14:00", EndTime = "16:00", MaxParticipants = 20 };
            adHoc.AdHocOfferingSchoolClasses.Add(new AdHocOfferingSchoolClass { AdHocOffering = adHoc, SchoolClass = schoolClass });
            adHoc = await data.AddAdHocOfferingAsync(adHoc);

            adHoc.Name = "Sommerfest im Hof";
            adHoc.IsPublic = true;
            // IsPublic was not set when the day offering was added and is switched on here, so
            // reading true back shows the update stores it.
            await data.UpdateAdHocOfferingAsync(adHoc);
            var read = Assert.Single((await _db.StartAsync()).AdHocOfferingsCollection);
            Assert.Equal(("Sommerfest im Hof", true, "14:00", 20), (read.Name, read.IsPublic, read.StartTime, read.MaxParticipants));
            Assert.Equal("4a", Assert.Single(read.AdHocOfferingSchoolClasses).SchoolClass.Name);

            await data.DeleteAdHocOfferingAsync(adHoc.Id);
            Assert.Empty(data.AdHocOfferingsCollection);
            Assert.Empty((await _db.StartAsync()).AdHocOfferingsCollection);
        }

        [Fact]
        public async Task Participations_SavedWithTheChild_AndReadBack()
        {
            var data = await _db.StartAsync();
            var lunch = await data.AddOfferingAsync(new Offering { Acronym = "M", Name = "Mittagessen", Day = Day.MONDAY, OfferingType = OfferingType.LUNCH });
            // FullDay is set on the care offering; both it and the lunch fall on Monday and feed
            // the Monday string below.
            var care = await data.AddOfferingAsync(new Offering { Acronym = "B", Name = "Betreuung", Day = Day.MONDAY, OfferingType = OfferingType.GROUP_UNTIL_13, FullDay = true });
            var study = await data.AddOfferingAsync(new Offering { Acronym = "LZ", Name = "Lernzeit", Day = Day.WEDNESDAY, OfferingType = OfferingType.LEARN_TIME });
            var child = await data.AddStudentAsync(new Student { FirstName = "Tom", LastName = "Weiß" });

            // As the grid does it: change the child's list, then save the child.
            child.AddParticipation(new Participation { Offering = lunch, OfferingId = lunch.Id });
            child.AddParticipation(new Participation { Offering = care, OfferingId = care.Id });
            child.AddParticipation(new Participation { Offering = study, OfferingId = study.Id });
            // One update of the child saves all three new participations.
            await data.UpdateStudentAsync(child);

            var read = Assert.Single((await _db.StartAsync()).StudentsCollection);
            // Monday's acronyms are joined with "/". The expected value lists B before M although
            // the lunch was added first, so the string does not follow the order in which
            // participations were added.
            Assert.Equal("B/M", read.OfferingsMondayString);
            Assert.Equal("LZ", read.OfferingsWednesdayString);

            // Removes both Monday participations from the in-memory list; the update must delete
            // their rows and keep the Wednesday one.
            child.Participations.RemoveAll(p => p.Offering.Day == Day.MONDAY);
            await data.UpdateStudentAsync(child);

            var other = await _db.StartAsync();
            read = Assert.Single(other.StudentsCollection);
            // With no Monday offerings left, the string is empty rather than null.
            Assert.Equal("", read.OfferingsMondayString);
            Assert.Equal(study.Id, Assert.Single(read.Participations).OfferingId);
        }

        [Fact]
        public async Task RawSql_AttendanceAndCourseRecords_BindParameters()
        {
            var data = await _db.StartAsync();
            var child = await data.AddStudentAsync(new Student { FirstName = "Ida", LastName = "Klein" });
            var offering = await data.AddOfferingAsync(new Offering { Acronym = "KU", Name = "Kunst", Day = Day.MONDAY, OfferingType = OfferingType.AG });
            // Today at midnight in this text format. The same string is both the conflict key of
            // the upsert and the filter of the queries below, so every statement must use exactly
            // this value.
            var today = DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss");

            // AttendanceViewModel's upsert: a second save of the same child and day updates the row.
            const string upsert = "INSERT INTO AttendanceEntries (StudentId, Date, Status, EventTime, Reason, RecordedBy, RecordedAt, RowVersion) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, 1) ON CONFLICT(StudentId, Date) DO UPDATE SET Status = excluded.Status, EventTime = excluded.EventTime, Reason = excluded.Reason, RecordedBy = excluded.RecordedBy, RecordedAt = excluded.RecordedAt, RowVersion = RowVersion + 1";
            // Arguments bind positionally to @p0 to @p6; the reason is bound as null, and
            // RowVersion starts at 1.
            await data.ExecuteCommandAsync(upsert, child.Id, today, 0, "08:00", null, "Frau A", "2025-01-01 08:00:00");
            // Same StudentId and Date, so ON CONFLICT updates the existing row: status 2, the
            // later time, a reason, and RowVersion goes from 1 to 2.
            await data.ExecuteCommandAsync(upsert, child.Id, today, 2, "15:30", "Arzt", "Frau A", "2025-01-01 15:30:00");

            var entries = await data.ExecuteQueryAsync("SELECT StudentId, Status, EventTime, Reason, RecordedBy, RecordedAt, RowVersion FROM AttendanceEntries WHERE Date = @p0", today);
            // Exactly one row proves that the second call updated the row and did not insert
            // another.
            Assert.Equal(1, entries.RowCount);
            Assert.Equal((child.Id, 2, "15:30", "Arzt", 2), (entries.GetValue<int>(0, "StudentId"), entries.GetValue<int>(0, "Status"),
                entries.GetValue<string>(0, "EventTime"), entries.GetValue<string>(0, "Reason"), entries.GetValue<int>(0, "RowVersion")));
            // ExecuteCommandAsync returns the number of affected rows, here the single upserted
            // entry.
            Assert.Equal(1, await data.ExecuteCommandAsync("DELETE FROM AttendanceEntries WHERE StudentId = @p0 AND Date = @p1", child.Id, today));

            // CourseDocumentationDialogViewModel's insert and list query.
            await data.ExecuteCommandAsync(
                "INSERT INTO CourseRecords (StudentId, OfferingId, Date, Participation, Engagement, Note, RecordedBy, RecordedAt, RowVersion) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, 1)",
                child.Id, offering.Id, today, 1, null, "malt gern", "Herr B", today);
            // Newest date first, then the higher Id, so records on the same day list the latest
            // insert first.
            var records = await data.ExecuteQueryAsync(
                "SELECT Id, Date, Participation, Engagement, Note, RecordedBy, RecordedAt FROM CourseRecords WHERE OfferingId = @p0 AND StudentId = @p1 ORDER BY Date DESC, Id DESC",
                offering.Id, child.Id);
            Assert.Equal(1, records.RowCount);
            // Engagement was bound as null and comes back as null through the untyped GetValue;
            // the cast gives the tuple element a type it can compare.
            Assert.Equal((1, (object?)null, "malt gern"), (records.GetValue<int>(0, "Participation"), records.GetValue(0, "Engagement"), records.GetValue<string>(0, "Note")));
        }

        [Fact]
        public async Task ConcurrentEditOfTheSameChild_IsDetected_AndTheLoserSeesTheStoredValues()
        {
            var first = await _db.StartAsync();
            await first.AddStudentAsync(new Student { FirstName = "Noah", LastName = "Brandt" });
            // The second workstation loads the child after it exists but before the first one
            // edits it, so it holds the older row version.
            var second = await _db.StartAsync();

            var mine = Assert.Single(first.StudentsCollection);
            var theirs = Assert.Single(second.StudentsCollection);
            mine.FirstName = "Noa";
            // This save changes the stored row version, which makes the second workstation's copy
            // stale.
            await first.UpdateStudentAsync(mine);

            theirs.LastName = "Brand";
            // Saving the stale copy is rejected with a concurrency exception instead of silently
            // overwriting the first edit.
            await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => second.UpdateStudentAsync(theirs));
            // After the conflict, the loser's object holds the stored values: the winner's first
            // name, and its own pending last-name change replaced by the stored one. The edit is
            // lost and has to be made again, as the next lines do.
            Assert.Equal(("Noa", "Brandt"), (theirs.FirstName, theirs.LastName));

            // After the conflict the second workstation saves on top of the stored row.
            theirs.LastName = "Brand";
            // This save succeeds because the refreshed object now carries the current row version.
            await second.UpdateStudentAsync(theirs);
            // A third workstation confirms that both edits ended up in the file.
            var read = Assert.Single((await _db.StartAsync()).StudentsCollection);
            Assert.Equal(("Noa", "Brand"), (read.FirstName, read.LastName));
        }
    }
}

namespace GTP.Tests
{
    /// <summary>
    /// Rules of the data layer beyond single edits: schema upgrade of older files, the sample
    /// school, the school year's class change, backup and restore.
    /// </summary>
    public class PersistenceRuleTests : IDisposable
    {
        private readonly PersistenceTestDatabase _db = new();

        public void Dispose() => _db.Dispose();

        [Fact]
        public async Task OlderFile_GetsMissingTablesAndColumns_KeepsItsRows_AndIsLockedOptimistically()
        {
            // Pooling=False releases the file when the connection is disposed, before the program
            // opens it.
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_db.FilePath};Pooling=False"))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // An older file: a Students table with only four columns and one row, and no other
                // tables.
                command.CommandText = "CREATE TABLE Students (Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, FirstName TEXT NULL, LastName TEXT NULL, SchoolClassId INTEGER NULL); " +
                                      "INSERT INTO Students (FirstName, LastName) VALUES ('Alt', 'Bestand');";
                command.ExecuteNonQuery();
            }

            // StartAsync runs the schema upgrade, which must add the missing tables and columns to
            // this file.
            var data = await _db.StartAsync();

            Assert.Contains("AttendanceEntries", await data.GetDatabaseTablesAsync());
            var child = Assert.Single(data.StudentsCollection);
            // IsBusChild, a column added by the upgrade, reads back as false for the existing row.
            Assert.Equal(("Alt", "Bestand", false), (child.FirstName, child.LastName, child.IsBusChild));
            // A year above 2000 shows the upgrade gave the existing row a real timestamp rather
            // than the default DateTime, whose year is 1.
            Assert.True(child.LastModified.Year > 2000);

            // Started before the save below, so this workstation holds the pre-edit version of the
            // upgraded row.
            var other = await _db.StartAsync();
            child.IsBusChild = true;
            await data.UpdateStudentAsync(child);
            var theirs = Assert.Single(other.StudentsCollection);
            theirs.AddInfo = "x";
            // The stale save is rejected, which shows optimistic locking also applies to a file
            // created before it existed.
            await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => other.UpdateStudentAsync(theirs));
        }

        [Fact]
        public async Task SampleSchoolScript_LoadsClassesTeachersOfferingsChildrenAndParticipations()
        {
            var data = await _db.StartAsync();
            // Added before the script runs; the assertion below shows the script replaces existing
            // data rather than adding to it.
            await data.AddTeacherAsync(new Teacher { Name = "wird ersetzt" });

            // As WelcomeService runs it: the whole script in one command, then the schema check and a reload.
            await data.ExecuteCommandAsync(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "musterschule.sql")));
            // Each type is reloaded into the collections, which still hold the state from before
            // the script until this runs.
            foreach (var load in new Func<Task>[] { data.LoadEntityTypeAsync<AdHocOffering>, data.LoadEntityTypeAsync<Teacher>,
                data.LoadEntityTypeAsync<SchoolClass>, data.LoadEntityTypeAsync<Student>, data.LoadEntityTypeAsync<Offering> })
                await load();

            Assert.DoesNotContain(data.TeachersCollection, t => t.Name == "wird ersetzt");
            // These counts are tied to the script's contents; a change to the script means
            // changing them too.
            Assert.Equal(8, data.SchoolClassesCollection.Count);
            Assert.All(data.SchoolClassesCollection, c => Assert.NotNull(c.Teacher));
            Assert.Equal(4, data.OfferingsCollection.Count(o => o.Day == Day.MONDAY));
            Assert.Equal(2, data.AdHocOfferingsCollection.Count);
            Assert.Equal(24, data.StudentsCollection.Count);
            Assert.All(data.StudentsCollection, s => Assert.NotNull(s.SchoolClass));
            // A substring check: every child's Monday string must contain "M", which any acronym
            // containing that letter also satisfies.
            Assert.All(data.StudentsCollection, s => Assert.Contains("M", s.OfferingsMondayString));
            // At least one AG has to be linked to four classes.
            Assert.Contains(data.OfferingsCollection, o => o.OfferingType == OfferingType.AG && o.OfferingSchoolClasses.Count == 4);
        }

        [Fact]
        public async Task ClassChange_MovesChildrenUpOneGrade_WhereTheClassExists()
        {
            var data = await _db.StartAsync();
            var classes = new Dictionary<string, SchoolClass>();
            // Only 1a has a next-grade class of the same letter, 2a; the other classes have none.
            foreach (var name in new[] { "1a", "2a", "2b", "4a" })
                classes[name] = await data.AddSchoolClassAsync(new SchoolClass { Name = name });
            foreach (var (child, className) in new[] { ("Anna", "1a"), ("Ben", "2a"), ("Cem", "2b"), ("Dana", "4a") })
                await data.AddStudentAsync(new Student { FirstName = child, SchoolClass = classes[className] });

            await data.PerformClassChangeAsync();

            // SchoolClass?.Name keeps the lookup from throwing if a child was left without a
            // class; such a child would show as null.
            var read = (await _db.StartAsync()).StudentsCollection.ToDictionary(s => s.FirstName, s => s.SchoolClass?.Name);
            // 1a -> 2a; 2a -> 3a and 2b -> 3b do not exist, 4a is the last grade: they stay.
            Assert.Equal(new Dictionary<string, string?> { ["Anna"] = "2a", ["Ben"] = "2a", ["Cem"] = "2b", ["Dana"] = "4a" }, read);
        }

        [Fact]
        public async Task Backup_ThenRestore_BringsBackTheSavedState()
        {
            var data = await _db.StartAsync();
            await data.AddTeacherAsync(new Teacher { Name = "Frau Ast" });
            // Placed in a Backups folder inside the test folder, so Dispose deletes the backup as
            // well.
            var backup = Path.Combine(_db.Folder, "Backups", "manual_backup.gtp");
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);

            // The backup holds one teacher; the second teacher is added after it and must be gone
            // after the restore.
            await data.CreateSqliteBackupAsync(backup);
            await data.AddTeacherAsync(new Teacher { Name = "Herr Zweig" });
            await data.RestoreSqliteBackupAsync(backup, _db.FilePath);

            // The running workstation's own collection shows only the backed-up teacher, so the
            // restore also reloads it in memory; the next line checks the file.
            Assert.Equal("Frau Ast", Assert.Single(data.TeachersCollection).Name);
            Assert.Equal("Frau Ast", Assert.Single((await _db.StartAsync()).TeachersCollection).Name);
        }
    }
}

namespace GTP.Tests
{
    /// <summary>
    /// The stores beside the planning data: shared settings row, school documents, teacher documents.
    /// </summary>
    public class PersistenceStoreTests : IDisposable
    {
        private readonly PersistenceTestDatabase _db = new();

        public void Dispose() => _db.Dispose();

        [Fact]
        public async Task SharedSettings_AreOneRowThatEachSaveOverwrites()
        {
            // Only the provider is started, without loading data, because the repositories are
            // used directly and are resolved from a scope.
            var provider = await _db.StartProviderAsync();
            using (var scope = provider.CreateScope())
            {
                var repo = scope.ServiceProvider.GetRequiredService<AppSettingsRepository>();
                // A new database has no settings row.
                Assert.Null(await repo.GetSingletonAsync());
                await repo.SaveAsync(new AppSettings { Id = 1, SmtpServer = "127.0.0.1", SmtpPort = 2525, ImportedAt = DateTime.Now });
                // Saving again with the same Id 1 overwrites the row instead of adding a second
                // one, so the port read back is 2526.
                await repo.SaveAsync(new AppSettings { Id = 1, SmtpServer = "127.0.0.1", SmtpPort = 2526, ImportedAt = DateTime.Now });
            }

            var other = await _db.StartProviderAsync();
            using var otherScope = other.CreateScope();
            var read = await otherScope.ServiceProvider.GetRequiredService<AppSettingsRepository>().GetSingletonAsync();
            // The null-forgiving operator is needed because GetSingletonAsync can return null; a
            // missing row would throw here.
            Assert.Equal((1, 2526), (read!.Id, read.SmtpPort));
            Assert.NotNull(read.ImportedAt);
        }

        [Fact]
        public async Task SchoolDocuments_ListWithoutContent_ContentOnRequest_MetadataAndPublication()
        {
            var provider = await _db.StartProviderAsync();
            using var scope = provider.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<DocumentRepository>();
            var document = new Document
            {
                Title = "Elternbrief", FileName = "brief.pdf", ContentType = "application/pdf", FileSize = 3, Content = new byte[] { 1, 2, 3 },
                Scope = (int)DocumentScope.WholeSchool, CreatedBy = "Frau A", CreatedAt = DateTime.Now
            };
            await repo.AddAsync(document);

            // GetAllInfosAsync lists documents without their bytes; GetContentAsync fetches the
            // content by Id.
            var info = Assert.Single(await repo.GetAllInfosAsync());
            Assert.Null(info.Content);
            Assert.Equal(new byte[] { 1, 2, 3 }, await repo.GetContentAsync(info.Id));

            // The title, scope, class Id 7, internal flag and a new file are set in one call. The
            // FileSize of 2 read back below matches the two new bytes, so replacing the content
            // also updates the size from 3.
            await repo.UpdateMetadataAsync(info.Id, "Elternbrief Mai", (int)DocumentScope.SchoolClass, 7, null, null, "neu", "Frau B", true,
                fileName: "mai.pdf", contentType: "application/pdf", content: new byte[] { 9, 9 });
            // Records the online document Id; it is read back below as OnlineDocumentId.
            await repo.SetOnlinePublicationAsync(info.Id, "doc-42", new DateTime(2025, 5, 1));
            info = Assert.Single(await repo.GetAllInfosAsync());
            // Scope 1 is the int value of DocumentScope.SchoolClass given above, and FileSize is a
            // long, hence 2L.
            Assert.Equal(("Elternbrief Mai", 1, 7, "mai.pdf", 2L, true, "doc-42"),
                (info.Title, info.Scope, info.SchoolClassId, info.FileName, info.FileSize, info.IsInternal, info.OnlineDocumentId));

            await repo.DeleteAsync(info.Id);
            Assert.Empty(await repo.GetAllInfosAsync());
        }

        [Fact]
        public async Task TeacherDocuments_KeepTheirContentInTheDatabase()
        {
            var data = await _db.StartAsync();
            var teacher = await data.AddTeacherAsync(new Teacher { Name = "Herr Lind" });
            var saved = await data.AddTeacherDocumentAsync(new TeacherDocument
            {
                TeacherId = teacher.Id, Title = "Vertrag", FileName = "vertrag.pdf", ContentType = "application/pdf",
                FileSize = 4, Content = new byte[] { 4, 3, 2, 1 }, UploadedAt = DateTime.Now
            });

            // Changes only the title; the content stays as it was.
            await data.UpdateTeacherDocumentTitleAsync(saved.Id, "Arbeitsvertrag");
            // Started after the rename, so this workstation reads the new title from the file.
            var other = await _db.StartAsync();
            Assert.Equal("Arbeitsvertrag", Assert.Single(await other.GetTeacherDocumentsAsync(teacher.Id)).Title);
            // The content bytes come back from the database by the document's Id.
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, await other.GetTeacherDocumentContentAsync(saved.Id));

            await data.DeleteTeacherDocumentAsync(saved.Id);
            // The other workstation was started before the delete and still sees the list empty,
            // so GetTeacherDocumentsAsync reads the database at call time.
            Assert.Empty(await other.GetTeacherDocumentsAsync(teacher.Id));
        }
    }
}
