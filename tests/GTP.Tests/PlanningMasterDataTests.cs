/*
 * Each test seeds the small PlanningSchool into its own temp database, which has one teacher,
 * three classes, five Monday and Wednesday offerings and three children. It then drives an edit
 * view model, a dialog's view model or a helper the way the tabs do. A fresh data service is
 * started on the same file with _db.StartAsync() to check what was really stored, not what the
 * in-memory objects hold. Failure cases assert three things: DialogResult stays false, the
 * expected error message is set, and the stored row count is still the seeded one.
 */
using GTP.Entities;
using GTP.Services;
using GTP.Types;
using GTP.UI.Utils;
using GTP.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Teachers, classes, weekly and day offerings through the edit view models
/// and dialogs' view models the tab view models open, over a temp database.
/// </summary>
public class PlanningMasterDataTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for every test, so each test gets its own database
    /// file and seeding never piles up.
    /// </summary>
    private readonly PersistenceTestDatabase _db = new();

    /// <summary>
    /// Runs after every test and hands the per-test database back to PersistenceTestDatabase to
    /// release.
    /// </summary>
    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Starts a data service on the temp database and seeds the school through it; tests change
    /// data through s.Data and later read it back through a second StartAsync.
    /// </summary>
    private async Task<PlanningSchool> SchoolAsync() => await PlanningSchool.SeedAsync(await _db.StartAsync());

    [Fact]
    public async Task NewTeacherGetsTheDefaultChip_EditSetsColourAndContinues()
    {
        var s = await SchoolAsync();
        var add = new TeacherEditViewModel(s.Data, NullLogger<TeacherEditViewModel>.Instance);
        add.Name = "Herr Kern";
        // A comma decimal is typed here, and the assertion below expects 25.5m, so the text is
        // read with a comma as the decimal separator.
        add.WeeklyHoursText = "25,5";
        // A whitespace-only role title is expected to be stored as null, not as spaces.
        add.RoleTitle = "  ";
        await add.SaveAndCloseCommand.ExecuteAsync(null);

        // Opens the seeded teacher for editing; only the colour is changed before saving and
        // continuing.
        var edit = new TeacherEditViewModel(s.Data, NullLogger<TeacherEditViewModel>.Instance, s.Teacher, true);
        Teacher? next = null;
        // Captures the teacher passed with the continue event, which must be the very object that
        // was edited.
        edit.ContinueWithNextRequested += (_, saved) => next = saved;
        edit.Color = "#FF0000";
        await edit.SaveAndContinueCommand.ExecuteAsync(null);

        // The error messages are passed as the failure text so a failed save shows the view
        // model's reason.
        Assert.True(add.DialogResult && edit.ContinueWithNext, add.CustomErrorMessage + edit.CustomErrorMessage);
        Assert.Same(s.Teacher, next);
        var other = await _db.StartAsync();
        var kern = other.TeachersCollection.Single(t => t.Name == "Herr Kern");
        // No colour was set for the new teacher, so the stored one must be the default chip
        // colour. "25,5" has become 25.5 and the blank role title null.
        Assert.Equal(("#6C757D", 25.5m, null), (kern.Color, kern.WeeklyHours, kern.RoleTitle));
        Assert.Equal("#FF0000", other.TeachersCollection.Single(t => t.Id == s.Teacher.Id).Color);
    }

    /// <summary>
    /// For the empty-name case no message is expected but HasErrors must be true. For the other
    /// cases a message is expected and HasErrors false: the tuple (message, message == null)
    /// encodes exactly that.
    /// </summary>
    [Theory]
    [InlineData("", "", null)]
    [InlineData("Frau Berg", "", "Es gibt bereits eine Lehrkraft mit diesem Namen")]
    [InlineData("Herr Kern", "90", "Wochenstunden bitte als Zahl zwischen 0 und 80 eingeben.")]
    [InlineData("Herr Kern", "viele", "Wochenstunden bitte als Zahl zwischen 0 und 80 eingeben.")]
    public async Task TeacherWithAMissingOrWrongField_IsNotSaved(string name, string hours, string? message)
    {
        var s = await SchoolAsync();
        var add = new TeacherEditViewModel(s.Data, NullLogger<TeacherEditViewModel>.Instance);
        add.Name = name;
        add.WeeklyHoursText = hours;

        await add.SaveAndCloseCommand.ExecuteAsync(null);

        Assert.False(add.DialogResult);
        Assert.Equal((message, message == null), (add.CustomErrorMessage, add.HasErrors));
        // Only the seeded teacher may be in the database after a rejected save.
        Assert.Single((await _db.StartAsync()).TeachersCollection);
    }

    [Fact]
    public async Task DeleteTeacher_ClassesAndOfferingsStayWithoutTeacher()
    {
        var s = await SchoolAsync();

        // Deletes the only teacher, who is linked to class 1a and to every seeded offering.
        await s.Data.DeleteTeacherAsync(s.Teacher.Id);

        var other = await _db.StartAsync();
        Assert.Empty(other.TeachersCollection);
        // The class survives with its teacher reference cleared.
        Assert.Null(other.SchoolClassesCollection.Single(c => c.Name == "1a").TeacherId);
        // All five seeded offerings had the teacher, so all five must remain with TeacherId null.
        Assert.Equal(5, other.OfferingsCollection.Count(o => o.TeacherId == null));
    }

    [Fact]
    public async Task NewClassAndEditWithContinue()
    {
        var s = await SchoolAsync();
        var add = new SchoolClassEditViewModel(s.Data, NullLogger<SchoolClassEditViewModel>.Instance);
        add.Name = "3b";
        // The seed has exactly one teacher, so Single() picks Frau Berg.
        add.SelectedTeacher = add.Teachers.Single();
        await add.SaveAndCloseCommand.ExecuteAsync(null);

        var edit = new SchoolClassEditViewModel(s.Data, NullLogger<SchoolClassEditViewModel>.Instance, s.Class1a, true);
        edit.Name = "1c";
        // Saves 1a renamed to 1c and stays open for the next record.
        await edit.SaveAndContinueCommand.ExecuteAsync(null);
        // Loads class 2a into the same view model, as the continue flow does, so the second save
        // edits 2a rather than 1c.
        edit.UpdateSchoolClass(s.Class2a);
        edit.Absent = true;
        await edit.SaveAndCloseCommand.ExecuteAsync(null);

        // The button text is checked on a view model opened with the trailing true.
        Assert.Equal(("Erfassen und weiter", true), (edit.ContinueButtonText, add.DialogResult && edit.DialogResult));
        var classes = (await _db.StartAsync()).SchoolClassesCollection;
        Assert.Equal("Frau Berg", classes.Single(c => c.Name == "3b").Teacher.Name);
        // 1a became 1c and 3b was added, so four classes remain, with 2a and 4a unchanged.
        Assert.Equal(new[] { "1c", "2a", "3b", "4a" }, classes.Select(c => c.Name).OrderBy(n => n));
        Assert.True(classes.Single(c => c.Name == "2a").Absent);
    }

    /// <summary>
    /// "2a" clashes with a seeded class and gets a message; an empty name is refused without one.
    /// </summary>
    [Theory]
    [InlineData("2a", "Es gibt bereits eine Klasse mit diesem Namen")]
    [InlineData("", null)]
    public async Task ClassWithATakenOrEmptyName_IsNotSaved(string name, string? message)
    {
        var s = await SchoolAsync();
        var add = new SchoolClassEditViewModel(s.Data, NullLogger<SchoolClassEditViewModel>.Instance);
        add.Name = name;

        await add.SaveAndCloseCommand.ExecuteAsync(null);

        Assert.Equal((false, message), (add.DialogResult, add.CustomErrorMessage));
        // Still just the three seeded classes.
        Assert.Equal(3, (await _db.StartAsync()).SchoolClassesCollection.Count);
    }

    /// <summary>
    /// "Kopieren" builds the copy on the next weekday with the source's classes and
    /// OfferingEditViewModel adds it (its constructor is WPF-bound, so the test saves the copy as
    /// the dialog does).
    /// </summary>
    [Fact]
    public async Task CopyOffering_AddsItOnTheNextDayWithTheSameClasses()
    {
        var s = await SchoolAsync();
        // Links AG1 to class 1a first, so the copy has a class link to carry over.
        s.MonAg1.OfferingSchoolClasses.Add(new OfferingSchoolClass { Offering = s.MonAg1, OfferingId = s.MonAg1.Id, SchoolClass = s.Class1a, SchoolClassId = s.Class1a.Id });
        await s.Data.UpdateOfferingAsync(s.MonAg1);

        var days = Enum.GetValues<Day>();
        // The copy's day is the next Day value; the modulo wraps the last value back to the first.
        // The assertion expects Monday to become Tuesday.
        var copy = new Offering { Acronym = s.MonAg1.Acronym, Name = s.MonAg1.Name, OfferingType = s.MonAg1.OfferingType, MaxParticipants = s.MonAg1.MaxParticipants, Day = days[(Array.IndexOf(days, s.MonAg1.Day) + 1) % days.Length] };
        // New links point at the unsaved copy object only; the copy has no Id yet, so no
        // OfferingId is set.
        foreach (var link in s.MonAg1.OfferingSchoolClasses)
            copy.OfferingSchoolClasses.Add(new OfferingSchoolClass { SchoolClassId = link.SchoolClassId, SchoolClass = link.SchoolClass, Offering = copy });
        await s.Data.AddOfferingAsync(copy);

        var ags = (await _db.StartAsync()).OfferingsCollection.Where(o => o.Acronym == "AG1").OrderBy(o => o.Day).ToList();
        Assert.Equal(new[] { Day.MONDAY, Day.TUESDAY }, ags.Select(o => o.Day));
        // Both the source and the copy must keep exactly one link, to 1a.
        Assert.All(ags, o => Assert.Equal(s.Class1a.Id, Assert.Single(o.OfferingSchoolClasses).SchoolClassId));
    }

    [Theory]
    [InlineData(new int[0], 3, true)]
    [InlineData(new[] { 1, 2 }, 2, true)]
    [InlineData(new[] { 1, 2 }, 3, false)]
    public void ClassRestriction_OfferingWithoutClassesIsOpenToAll(int[] classIds, int childClassId, bool available)
    {
        var offering = new Offering { Acronym = "AG" };
        foreach (var id in classIds)
            offering.OfferingSchoolClasses.Add(new OfferingSchoolClass { SchoolClassId = id });
        var child = new Student { SchoolClassId = childClassId, SchoolClass = new SchoolClass { Id = childClassId, Name = "3c" } };

        Assert.Equal(available, OfferingValidationHelper.IsOfferingAvailableForStudent(offering, child));
        Assert.Equal(available, OfferingValidationHelper.IsOfferingAvailableForClass(offering, childClassId));
        // This message is asserted in every case, including available ones, so its text depends
        // only on the acronym and the class name.
        Assert.Equal("Das Angebot 'AG' ist nicht für die Klasse '3c' verfügbar.", OfferingValidationHelper.GetOfferingNotAvailableMessage(offering, child));
    }

    [Fact]
    public async Task AssignAllClasses_ToEveryPublicOffering()
    {
        var s = await SchoolAsync();
        // Makes AG2 private so the dialog has one offering it must leave alone.
        s.MonAg2.IsPublic = false;
        await s.Data.UpdateOfferingAsync(s.MonAg2);
        var all = s.Data.OfferingsCollection.ToList();
        // The dialog gets only the public offerings plus the total offering count, from which it
        // derives the private count: 5 - 4 = 1.
        var assign = new AssignAllClassesDialogViewModel(s.Data, NullLogger<AssignAllClassesDialogViewModel>.Instance,
            all.Where(o => o.IsPublic).ToList(), s.Data.SchoolClassesCollection.ToList(), all.Count);

        await assign.AssignCommand.ExecuteAsync(null);

        Assert.Equal((4, 1, 3), (assign.PublicOfferingsCount, assign.PrivateOfferingsCount, assign.ClassesCount));
        Assert.Equal("Fertig! 4 Angebote erfolgreich aktualisiert", assign.ProgressText);
        var other = await _db.StartAsync();
        // Every public offering is now linked to all three classes.
        Assert.All(other.OfferingsCollection.Where(o => o.IsPublic), o => Assert.Equal(3, o.OfferingSchoolClasses.Count));
        // AG2 had no classes and, being private, still has none.
        Assert.Empty(other.OfferingsCollection.Single(o => o.Acronym == "AG2").OfferingSchoolClasses);
    }

    /// <summary>
    /// With no offering and isCopy false, Initialize sets the view model up for a new day offering.
    /// With an offering it edits that one, and with isCopy true it saves it as a new record.
    /// </summary>
    private static AdHocOfferingEditViewModel EditDayOffering(PlanningSchool s, AdHocOffering? offering = null, bool isCopy = false)
    {
        var vm = new AdHocOfferingEditViewModel(s.Data, NullLogger<AdHocOfferingEditViewModel>.Instance, new OfferingTypeLabelService(NullLogger<OfferingTypeLabelService>.Instance));
        vm.Initialize(offering, isCopy);
        return vm;
    }

    /// <summary>
    /// A new day offering gets every class; "Kopieren" moves the copy to the next weekday with the
    /// same classes and saves it as a new one.
    /// </summary>
    [Fact]
    public async Task NewDayOfferingForAllClasses_ThenCopy()
    {
        var s = await SchoolAsync();
        var add = EditDayOffering(s);
        add.Acronym = "SF";
        add.Name = "Sommerfest";
        add.SelectedDay = Day.FRIDAY;
        // "14.00" and "1630" are loose inputs; the assertion expects them stored as "14:00" and
        // "16:30".
        add.StartTime = "14.00";
        add.EndTime = "1630";
        // Surrounding spaces are trimmed, so the stored maximum is 20; a blank emoji is stored as
        // null.
        add.MaxParticipants = " 20 ";
        add.Emoji = " ";
        await add.SaveAndCloseCommand.ExecuteAsync(null);
        // Returns the saved offering, whose class links (all three classes, none were chosen) feed
        // the copy.
        var source = add.GetAdHocOffering();

        // The copy is moved to Monday by hand, standing in for the next-weekday step.
        var copy = new AdHocOffering { Acronym = source.Acronym, Name = source.Name, OfferingType = source.OfferingType, StartTime = source.StartTime, EndTime = source.EndTime, MaxParticipants = source.MaxParticipants, Day = Day.MONDAY };
        foreach (var link in source.AdHocOfferingSchoolClasses)
            copy.AdHocOfferingSchoolClasses.Add(new AdHocOfferingSchoolClass { SchoolClassId = link.SchoolClassId, SchoolClass = link.SchoolClass, AdHocOffering = copy });
        var copyEdit = EditDayOffering(s, copy, isCopy: true);
        await copyEdit.SaveAndCloseCommand.ExecuteAsync(null);

        Assert.True(add.DialogResult && copyEdit.DialogResult, add.CustomErrorMessage + copyEdit.CustomErrorMessage);
        var read = (await _db.StartAsync()).AdHocOfferingsCollection.OrderBy(o => o.Day).ToList();
        Assert.Equal(new[] { Day.MONDAY, Day.FRIDAY }, read.Select(o => o.Day));
        // Both day offerings must match apart from the day: normalized times, 20 places, no emoji,
        // the day-offering type and three class links.
        Assert.All(read, o => Assert.Equal(("14:00", "16:30", 20, null, OfferingType.TageAdHoc, 3),
            (o.StartTime, o.EndTime, o.MaxParticipants, o.Emoji, o.OfferingType, o.AdHocOfferingSchoolClasses.Count)));
    }

    [Theory]
    [InlineData("SP", "25:00", "", "Der Beginn muss im Format HH:mm angegeben werden (z.B. 13:00) oder leer bleiben.")]
    [InlineData("SP", "14:00", "0", "Die maximale Teilnehmerzahl muss eine ganze Zahl größer als 0 sein oder leer bleiben (= unbegrenzt).")]
    [InlineData("sf", "", "", "Es gibt bereits ein Tagesangebot mit diesem Kürzel an diesem Tag. Bitte wählen Sie ein anderes Kürzel oder einen anderen Tag.")]
    public async Task DayOfferingWithAWrongField_IsNotSaved(string acronym, string start, string max, string message)
    {
        var s = await SchoolAsync();
        // An existing Friday "SF" is the clash partner for the "sf" case.
        await s.Data.AddAdHocOfferingAsync(new AdHocOffering { Acronym = "SF", Name = "Sommerfest", Day = Day.FRIDAY });
        var add = EditDayOffering(s);
        add.Acronym = acronym;
        add.Name = "Spielfest";
        add.SelectedDay = Day.FRIDAY;
        add.StartTime = start;
        add.MaxParticipants = max;

        await add.SaveAndCloseCommand.ExecuteAsync(null);

        Assert.Equal((false, message), (add.DialogResult, add.CustomErrorMessage));
        // Only the directly added offering is stored.
        Assert.Single((await _db.StartAsync()).AdHocOfferingsCollection);
    }
}
