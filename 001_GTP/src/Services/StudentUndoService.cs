/*
 * Undoes a student's participation change for one weekday by restoring the snapshot held in the
 * student's per-day OldParticipations list, and can also clear all snapshots in bulk.
 * HandleUndoAsync drops the day's current participations, reads the snapshot, turns off the day's
 * undo flag and re-adds copies of the snapshot entries. It then saves the student through the data
 * proxy and only afterwards raises property changes for the day's offering properties. The private
 * helpers map a Day to the matching per-day member, and days other than Monday to Friday match
 * none of them. Concurrency failures on save are logged and rethrown as InvalidOperationException
 * with a German user message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GTP.UI.Services.Proxy;
using GTP.Entities;
using GTP.Types;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace GTP.Services;

/// <summary>
/// Service for handling undo operations on student participations.
/// </summary>
public class StudentUndoService : IStudentUndoService
{
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<StudentUndoService> _logger;

    public StudentUndoService(IDataServiceProxy unitOfWork, ILogger<StudentUndoService> logger)
    {
        _dataServiceProxy = unitOfWork;
        _logger = logger;
    }

    /// <summary>
    /// Handles undo operation for a specific day's participations.
    /// </summary>
    public async Task HandleUndoAsync(Student student, Day day)
    {
        // Remove current participations for this day
        student.Participations.RemoveAll(p => p.Offering?.Day == day);

        // Get old participations for this day
        var oldParticipations = GetOldParticipations(student, day);

        // Reset undo state
        SetUndoState(student, day, false);

        // Restore old participations
        if (oldParticipations != null)
            foreach (var oldParticipation in oldParticipations)
            {
                // Each restored entry is a new Participation with only OfferingId and Offering
                // copied from the snapshot, so the snapshot objects themselves are not
                // re-attached. Participations without an offering were not removed above, because
                // their Day test compares null with the day.
                student.AddParticipation(new Participation 
                { 
                    OfferingId = oldParticipation.OfferingId, 
                    Offering = oldParticipation.Offering 
                });
            }

        // Update database
        try
        {
            // The list edits and the cleared undo flag happen before this save, so if it throws
            // they stay in memory. The property notifications below fire only after a successful
            // save.
            await _dataServiceProxy.UpdateStudentAsync(student);
            RaiseParticipationPropertyChanges(student, day);
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
        {
            // A concurrency exception thrown directly by the save is wrapped, with the original
            // kept as the inner exception, in a message asking the user to reload.
            _logger.LogWarning(ex, "Direct concurrency conflict while undoing changes for student {StudentId} on {Day}", student.Id, day);
            throw new InvalidOperationException("Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.", ex);
        }
        catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
        {
            // This filter matches only an InvalidOperationException that already wraps a
            // concurrency exception; any other exception from the save passes through unchanged.
            _logger.LogWarning(ex, "Concurrency conflict while undoing changes for student {StudentId} on {Day}", student.Id, day);
            throw new InvalidOperationException("Das Kind wurde von einem anderen Benutzer geändert. Die Rückgängig-Operation konnte nicht durchgeführt werden. Bitte laden Sie die Daten neu.", ex);
        }
    }

    /// <summary>
    /// Resets all undo states for the given students.
    /// </summary>
    public void ResetAllUndoStates(IEnumerable<Student> students)
    {
        // Clears the snapshot and the undo flag for all five weekdays, so a later HandleUndoAsync
        // for any of these students removes that day's participations and restores none.
        foreach (var student in students)
        {
            student.OldParticipationsMonday = null;
            student.OldParticipationsTuesday = null;
            student.OldParticipationsWednesday = null;
            student.OldParticipationsThursday = null;
            student.OldParticipationsFriday = null;
            
            student.ShowUndoXMonday = false;
            student.ShowUndoXTuesday = false;
            student.ShowUndoXWednesday = false;
            student.ShowUndoXThursday = false;
            student.ShowUndoXFriday = false;
        }
    }

    /// <summary>
    /// Returns null for any Day outside Monday to Friday, which HandleUndoAsync treats as an empty
    /// snapshot.
    /// </summary>
    private List<Participation>? GetOldParticipations(Student student, Day day)
    {
        return day switch
        {
            Day.MONDAY => student.OldParticipationsMonday,
            Day.TUESDAY => student.OldParticipationsTuesday,
            Day.WEDNESDAY => student.OldParticipationsWednesday,
            Day.THURSDAY => student.OldParticipationsThursday,
            Day.FRIDAY => student.OldParticipationsFriday,
            _ => null
        };
    }

    /// <summary>
    /// Sets the per-day undo flag; any other Day value is ignored.
    /// </summary>
    private void SetUndoState(Student student, Day day, bool state)
    {
        switch (day)
        {
            case Day.MONDAY:
                student.ShowUndoXMonday = state;
                break;
            case Day.TUESDAY:
                student.ShowUndoXTuesday = state;
                break;
            case Day.WEDNESDAY:
                student.ShowUndoXWednesday = state;
                break;
            case Day.THURSDAY:
                student.ShowUndoXThursday = state;
                break;
            case Day.FRIDAY:
                student.ShowUndoXFriday = state;
                break;
        }
    }

    /// <summary>
    /// Raises change notification for both the day's offerings property and its string form, so
    /// anything bound to either one refreshes after the save.
    /// </summary>
    private void RaiseParticipationPropertyChanges(Student student, Day day)
    {
        switch (day)
        {
            case Day.MONDAY:
                student.RaisePropertyChanged(nameof(student.OfferingsMonday));
                student.RaisePropertyChanged(nameof(student.OfferingsMondayString));
                break;
            case Day.TUESDAY:
                student.RaisePropertyChanged(nameof(student.OfferingsTuesday));
                student.RaisePropertyChanged(nameof(student.OfferingsTuesdayString));
                break;
            case Day.WEDNESDAY:
                student.RaisePropertyChanged(nameof(student.OfferingsWednesday));
                student.RaisePropertyChanged(nameof(student.OfferingsWednesdayString));
                break;
            case Day.THURSDAY:
                student.RaisePropertyChanged(nameof(student.OfferingsThursday));
                student.RaisePropertyChanged(nameof(student.OfferingsThursdayString));
                break;
            case Day.FRIDAY:
                student.RaisePropertyChanged(nameof(student.OfferingsFriday));
                student.RaisePropertyChanged(nameof(student.OfferingsFridayString));
                break;
        }
    }
}
