using GTP.Entities;
using GTP.Types;
using GTP.UI.Services.Proxy;

namespace GTP.Tests;

/// <summary>
/// A small school for the planning tests, entered through the program's data access: classes 1a,
/// 2a and 4a; Monday BT (care, full day), AG1 (one place) and AG2, Wednesday BT and LZ; Mia (1a,
/// Monday BT and AG1), Ben (1a, nothing) and Lea (4a, Wednesday LZ).
/// </summary>
internal sealed record PlanningSchool(IDataServiceProxy Data, Teacher Teacher, SchoolClass Class1a, SchoolClass Class2a, SchoolClass Class4a,
    Offering MonBt, Offering MonAg1, Offering MonAg2, Offering WedBt, Offering WedLz, Student Mia, Student Ben, Student Lea)
{
    public static async Task<PlanningSchool> SeedAsync(IDataServiceProxy data)
    {
        var teacher = await data.AddTeacherAsync(new Teacher { Name = "Frau Berg" });
        var c1a = await data.AddSchoolClassAsync(new SchoolClass { Name = "1a", Teacher = teacher });
        var c2a = await data.AddSchoolClassAsync(new SchoolClass { Name = "2a" });
        var c4a = await data.AddSchoolClassAsync(new SchoolClass { Name = "4a" });
        Offering Add(string acronym, Day day, OfferingType type, bool fullDay = false, int? max = null) =>
            new() { Acronym = acronym, Name = acronym + " " + day, Day = day, OfferingType = type, FullDay = fullDay, MaxParticipants = max, IsPublic = true, Teacher = teacher };
        var offerings = (await data.AddOfferingsAsync(new[]
        {
            Add("BT", Day.MONDAY, OfferingType.GROUP_UNTIL_13, true), Add("AG1", Day.MONDAY, OfferingType.AG, max: 1),
            Add("AG2", Day.MONDAY, OfferingType.AG), Add("BT", Day.WEDNESDAY, OfferingType.GROUP_UNTIL_13, true),
            Add("LZ", Day.WEDNESDAY, OfferingType.LEARN_TIME)
        })).ToList();
        Student Child(string first, string last, SchoolClass c, params Offering[] booked)
        {
            var s = new Student { FirstName = first, LastName = last, SchoolClass = c };
            foreach (var o in booked)
                s.AddParticipation(new Participation { Offering = o, OfferingId = o.Id });
            return s;
        }
        var children = (await data.AddStudentsAsync(new[]
        {
            Child("Mia", "Roth", c1a, offerings[0], offerings[1]), Child("Ben", "Ott", c1a), Child("Lea", "Kurz", c4a, offerings[4])
        })).ToList();
        return new PlanningSchool(data, teacher, c1a, c2a, c4a, offerings[0], offerings[1], offerings[2], offerings[3], offerings[4],
            children[0], children[1], children[2]);
    }

    /// <summary>
    /// The same child as read by a second workstation started on the same file.
    /// </summary>
    public static Student Read(IDataServiceProxy other, Student child) => other.StudentsCollection.Single(s => s.Id == child.Id);
}
