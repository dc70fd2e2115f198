/*
 * Copies a GTP database file into another one. BuildSourceAsync fills a second
 * PersistenceTestDatabase through the ordinary data service. SqliteImportService reads that file
 * back into lists. The test then stores the lists in the order the previews use: teachers before
 * offerings, so that an offering's teacher can be found by name, and classes and children before
 * the assignments. The service is built with WithoutWindow, and its private
 * LoadDataFromSqliteAsync and ImportParticipationsIfPossible are invoked by reflection. A file
 * that is not a GTP database gives empty lists rather than an exception.
 */
using GTP.Entities;
using GTP.Import;
using GTP.Services;
using GTP.Types;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static GTP.Tests.ImportTestSupport;

namespace GTP.Tests;

/// <summary>
/// Teachers, offerings, children and their assignments from another GTP database file (made
/// with the program's own persistence), read by SqliteImportService and stored as its previews
/// store them; the assignments are matched by SqliteImportService itself.
/// </summary>
public class ImportGtpDatabaseTests : IDisposable
{
    /// <summary>
    /// _source is the file that is read from and _db is the one that receives the data; Dispose
    /// releases both.
    /// </summary>
    private readonly PersistenceTestDatabase _source = new();
    private readonly PersistenceTestDatabase _db = new();

    public void Dispose()
    {
        _source.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// Call looks the method up by name, so the name and argument types must match the service's
    /// private method or the lookup yields null and the call throws.
    /// </summary>
    private static Task<SqliteImportResult> LoadAsync(SqliteImportService service, string file) =>
        Call<Task<SqliteImportResult>>(service, "LoadDataFromSqliteAsync", file);

    /// <summary>
    /// The other school's file: Jörg in 3a with football and lunch; Anna without a class.
    /// </summary>
    private async Task BuildSourceAsync()
    {
        var source = await _source.StartAsync();
        var teacher = await source.AddTeacherAsync(new Teacher { Name = "Frau Weiß", AdditionalInformation = "Sport" });
        var schoolClass = await source.AddSchoolClassAsync(new SchoolClass { Name = "3a", TeacherId = teacher.Id });
        var football = await source.AddOfferingAsync(new Offering { Acronym = "FU", Name = "Fußball", Day = Day.MONDAY, OfferingType = OfferingType.AG, FullDay = true, TeacherId = teacher.Id });
        var lunch = await source.AddOfferingAsync(new Offering { Acronym = "ME", Name = "Mittagessen", Day = Day.TUESDAY, OfferingType = OfferingType.LUNCH });
        var jörg = await source.AddStudentAsync(new Student { FirstName = "Jörg", LastName = "Müller", SchoolClassId = schoolClass.Id, AddInfo = "Brille" });
        await source.AddStudentAsync(new Student { FirstName = "Anna", LastName = "Özdemir" });
        // The participations are added to the student object returned by AddStudentAsync and are
        // written by the update that follows.
        jörg.AddParticipation(new Participation { Offering = football, OfferingId = football.Id });
        jörg.AddParticipation(new Participation { Offering = lunch, OfferingId = lunch.Id });
        await source.UpdateStudentAsync(jörg);
    }

    [Fact]
    public async Task GtpDatabase_TeachersOfferingsChildrenAndAssignmentsArrive()
    {
        await BuildSourceAsync();
        var data = await _db.StartAsync();
        var service = WithoutWindow<SqliteImportService>(data, NullLogger<SqliteImportService>.Instance);

        var file = await LoadAsync(service, _source.FilePath);

        Assert.Equal(new[] { "Frau Weiß" }, file.Teachers.Select(t => t.Name));
        // The lunch offering has no teacher, so its TeacherName is empty and its line ends in a
        // space.
        Assert.Equal(new[] { "FU Frau Weiß", "ME " }, file.Offerings.Select(o => $"{o.Acronym} {o.TeacherName}"));
        // The child without a class also ends in a space, and it comes first in the list the
        // service returns.
        Assert.Equal(new[] { "Anna Özdemir ", "Jörg Müller 3a" }, file.Students.Select(s => $"{s.FirstName} {s.LastName} {s.SchoolClassName}"));
        Assert.Equal(2, file.Participations.Count);

        // "Lehrkräfte", then "Angebote" (teacher found by name), then "Kinder" with their classes.
        await ApplyMasterdataPreviewAsync(data, new MasterdataImportResult
        {
            ImportedTeachers = file.Teachers.Select(t => new ImportedMasterdataTeacher { Name = t.Name, AdditionalInformation = t.AdditionalInformation }).ToList()
        });
        // Teachers are read again after storing, so each offering gets the Id of the teacher in
        // this file rather than the one from the source file.
        var teachers = await data.GetAllTeachersAsync();
        await ApplyMasterdataPreviewAsync(data, new MasterdataImportResult
        {
            ImportedOfferings = file.Offerings.Select(o => new ImportedMasterdataOffering
            {
                Acronym = o.Acronym, Name = o.Name, Day = o.Day, OfferingType = o.OfferingType, FullDay = o.FullDay,
                TeacherId = teachers.FirstOrDefault(t => t.Name == o.TeacherName)?.Id
            }).ToList()
        });
        // Only names, class name and AddInfo are carried over; the source file's ids play no part.
        var children = new ImportResult();
        children.ImportedStudents.AddRange(file.Students.Select(s => new GTP.Import.ImportedStudent { FirstName = s.FirstName, LastName = s.LastName, SchoolClassName = s.SchoolClassName, AddInfo = s.AddInfo }));
        children.ImportedSchoolClassNames.AddRange(file.SchoolClasses.Select(c => new GTP.Import.ImportedSchoolClass { Name = c.Name }));
        await ApplyPreviewAsync(data, children);
        // "Zuweisungen": matched by name and class, offering by acronym and day; a second run adds none.
        await Call<Task>(service, "ImportParticipationsIfPossible", file.Participations, file, false);
        // The second, identical call checks that assignments already stored are not added again;
        // the count stays 2.
        await Call<Task>(service, "ImportParticipationsIfPossible", file.Participations, file, false);

        var reopened = await _db.StartAsync();
        // ApplyPreviewAsync skips a child whose class name matches no stored class, so only the
        // child in 3a is stored.
        var child = Assert.Single(reopened.StudentsCollection);
        Assert.Equal(("Jörg Müller 3a", "Brille"), (Describe(child), child.AddInfo));
        // Football is on Monday, lunch on Tuesday, and the sum of 1 matches the one offering
        // marked FullDay.
        Assert.Equal(("FU", "ME", 1), (child.OfferingsMondayString, child.OfferingsTuesdayString, child.SumFullTimeWeek));
        Assert.Equal(2, child.Participations.Count);
        Assert.Equal("Frau Weiß", reopened.OfferingsCollection.Single(o => o.Acronym == "FU").Teacher?.Name);
    }

    [Fact]
    public async Task NoGtpDatabase_GivesEmptyLists()
    {
        var service = WithoutWindow<SqliteImportService>(await _db.StartAsync(), NullLogger<SqliteImportService>.Instance);

        // magellan.txt is a text export, not an SQLite file, and loading it yields empty lists
        // instead of throwing.
        var file = await LoadAsync(service, DataFile("magellan.txt"));

        Assert.Empty(file.Teachers);
        Assert.Empty(file.Students);
        Assert.Empty(file.Participations);
    }
}
