/*
 * Builds Student objects with participations in memory and checks the per-day offering lists and
 * their slash-joined texts. It also checks the count of full-day weekdays and the change
 * notifications AddParticipation raises. The last test replays a paste and its undo on one day
 * through a snapshot. O makes an offering and P a booking pointing at it with a matching
 * OfferingId.
 */
using GTP.Entities;
using GTP.Types;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// The per-day offerings of a child as the grid, the printers and the reports read them from the
/// child's participations.
/// </summary>
public class EntitiesStudentTests
{
    /// <summary>
    /// Name is set to the acronym, since only acronyms are compared.
    /// </summary>
    private static Offering O(int id, string acronym, Day day, OfferingType type, bool fullDay = false) =>
        new() { Id = id, Acronym = acronym, Name = acronym, Day = day, OfferingType = type, FullDay = fullDay };

    private static Participation P(Offering offering) => new() { OfferingId = offering.Id, Offering = offering };

    [Fact]
    public void DayListsAndTexts_ComeFromTheParticipations()
    {
        var student = new Student();
        student.Participations.Add(P(O(1, "LZ1", Day.MONDAY, OfferingType.LEARN_TIME)));
        student.Participations.Add(P(O(2, "ME", Day.MONDAY, OfferingType.LUNCH)));
        student.Participations.Add(P(O(3, "B1", Day.MONDAY, OfferingType.GROUP_UNTIL_13)));
        student.Participations.Add(P(O(4, "FB", Day.THURSDAY, OfferingType.AG)));
        // A booking whose offering is not loaded shows on no day.
        student.Participations.Add(new Participation { OfferingId = 9 });

        // The day list is not in insertion order: the bookings added as LZ1, ME, B1 come back as
        // B1, ME, LZ1, and the text joins them with slashes.
        Assert.Equal(new[] { "B1", "ME", "LZ1" }, student.OfferingsMonday.Select(o => o.Acronym));
        Assert.Equal("B1/ME/LZ1", student.OfferingsMondayString);
        Assert.Equal("FB", student.OfferingsThursdayString);
        Assert.Empty(student.OfferingsTuesday);
        // An empty day yields an empty string, not null.
        Assert.Equal("", student.OfferingsTuesdayString);
        Assert.Equal("", student.OfferingsWednesdayString);
        Assert.Equal("", student.OfferingsFridayString);
    }

    [Fact]
    public void SumFullTimeWeek_CountsWeekdaysWithAFullDayOffering()
    {
        var student = new Student();
        student.Participations.Add(P(O(1, "G1", Day.MONDAY, OfferingType.GROUP_UNTIL_13, fullDay: true)));
        student.Participations.Add(P(O(2, "ME", Day.MONDAY, OfferingType.LUNCH, fullDay: true)));
        student.Participations.Add(P(O(3, "G1", Day.WEDNESDAY, OfferingType.GROUP_UNTIL_13, fullDay: true)));
        student.Participations.Add(P(O(4, "FB", Day.FRIDAY, OfferingType.AG)));

        // Monday has two full-day bookings but counts once, Wednesday once, and Friday's AG is not
        // full day, so the sum is 2.
        Assert.Equal(2, student.SumFullTimeWeek);
    }

    [Fact]
    public void AddParticipation_RaisesOnlyTheDayOfTheNewBooking()
    {
        var student = new Student();
        var raised = new List<string>();
        student.PropertyChanged += (_, e) => raised.Add(e.PropertyName!);

        // Only Wednesday's list and text and the full-day sum are expected among the
        // notifications; Monday and Friday properties must not be raised.
        student.AddParticipation(P(O(1, "AG2", Day.WEDNESDAY, OfferingType.AG, fullDay: true)));

        Assert.Contains(nameof(Student.OfferingsWednesday), raised);
        Assert.Contains(nameof(Student.OfferingsWednesdayString), raised);
        Assert.Contains(nameof(Student.SumFullTimeWeek), raised);
        Assert.DoesNotContain(raised, name => name.StartsWith("OfferingsMonday") || name.StartsWith("OfferingsFriday"));
        Assert.Equal("AG2", student.OfferingsWednesdayString);
        Assert.Equal(1, student.SumFullTimeWeek);
    }

    [Fact]
    public void PasteAndUndo_TheDayTextFollowsTheSnapshotRestoredAsTheUndoServiceDoes()
    {
        var student = new Student();
        student.AddParticipation(P(O(1, "ME", Day.TUESDAY, OfferingType.LUNCH)));
        student.AddParticipation(P(O(2, "LZ", Day.TUESDAY, OfferingType.LEARN_TIME)));
        student.AddParticipation(P(O(3, "ME", Day.MONDAY, OfferingType.LUNCH)));

        // Paste: the day's bookings are kept as new objects, removed, and replaced.
        student.OldParticipationsTuesday = student.Participations
            .Where(p => p.Offering.Day == Day.TUESDAY)
            .Select(p => new Participation { OfferingId = p.OfferingId, Offering = p.Offering }).ToList();
        // The snapshot above holds new Participation objects, so the RemoveAll below leaves it
        // intact.
        student.ShowUndoXTuesday = true;
        // The ?. keeps bookings without a loaded offering from throwing; they are simply kept.
        student.Participations.RemoveAll(p => p.Offering?.Day == Day.TUESDAY);
        student.AddParticipation(P(O(4, "FB", Day.TUESDAY, OfferingType.AG)));
        Assert.Equal("FB", student.OfferingsTuesdayString);

        // Undo (StudentUndoService.HandleUndoAsync): remove the day, restore the snapshot.
        student.Participations.RemoveAll(p => p.Offering?.Day == Day.TUESDAY);
        student.ShowUndoXTuesday = false;
        foreach (var old in student.OldParticipationsTuesday)
        {
            student.AddParticipation(new Participation { OfferingId = old.OfferingId, Offering = old.Offering });
        }

        // The restored text lists ME before LZ as before the paste, Monday is untouched and the
        // booking count is back to three.
        Assert.Equal("ME/LZ", student.OfferingsTuesdayString);
        Assert.Equal("ME", student.OfferingsMondayString);
        Assert.Equal(3, student.Participations.Count);
    }
}
