/*
 * Drives a copy-and-paste mode for the day assignments of students. A mode flag plus button and
 * header texts are announced to listeners through CopyPasteStateChanged, a copy step buffers the
 * chosen items, and a paste step rewrites one student's participations for one day from that
 * buffer and saves the student. Before the first paste onto a given day, that day's participations
 * are copied into the student's per-day old-participation fields, which later drive the escape
 * check and the bulk revert. HandleCopyOperation must run before a paste; with an empty buffer the
 * paste reports failure without touching data.
 */
using System.Windows.Input;
using GTP.Entities;
using Microsoft.Extensions.Logging;
using GTP.Models;
using GTP.Types;
using GTP.UI.Services.Proxy;

namespace GTP.Services
{
    public class StudentCopyPasteService : IStudentCopyPasteService
    {
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<StudentCopyPasteService> _logger;
        private bool _isCopyModeActive;
        private object? _copyCellData;
        /// <summary>
        /// The buffer that pastes read; only the Acronym of each item is used, and ClearCopyData or
        /// a new copy replaces it.
        /// </summary>
        private CopyItem[]? _copiedContent;
        private Day? _copyDay;
        private Student? _copyStudent;

        public event EventHandler<CopyPasteStateChangedEventArgs>? CopyPasteStateChanged;

        public bool IsCopyModeActive
        {
            get
            {
                return _isCopyModeActive;
            }
        }

        public string CopyButtonText
        {
            get
            {
                return _copyButtonText;
            }
        }

        public string CopyGroupHeader
        {
            get
            {
                return _copyGroupHeader;
            }
        }

        /// <summary>
        /// Initial texts; SetCopyMode keeps the previous value whenever it gets null, so these
        /// persist until a caller supplies others.
        /// </summary>
        private string _copyButtonText = "-- (F4/ESC)";
        private string _copyGroupHeader = "Kopiermodus (inaktiv)";

        public StudentCopyPasteService(IDataServiceProxy unitOfWork, ILogger<StudentCopyPasteService> logger)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
        }

        public void SetCopyMode(bool active, string? buttonText = null, string? groupHeader = null)
        {
            _isCopyModeActive = active;
            if (buttonText != null) _copyButtonText = buttonText;
            if (groupHeader != null) _copyGroupHeader = groupHeader;

            // Notify about state change
            var cursor = active ? Cursors.Cross : Cursors.Arrow;
            // A cross cursor and disabled tabs mark the active mode; the event is raised on every
            // call, even when the flag did not change.
            var tabsEnabled = !active;
            
            CopyPasteStateChanged?.Invoke(this, new CopyPasteStateChangedEventArgs
            {
                IsActive = active,
                ButtonText = _copyButtonText,
                GroupHeader = _copyGroupHeader,
                Cursor = cursor,
                TabsEnabled = tabsEnabled
            });
        }

        /// <summary>
        /// Only overwrites the buffer; it does not switch copy mode on or raise the state event.
        /// </summary>
        public void HandleCopyOperation(Student student, Day day, CopyItem[] items)
        {
            _copyStudent = student;
            _copyDay = day;
            _copiedContent = items;
            _copyCellData = student;
        }

        public async Task<CopyPasteResult> HandlePasteOperationAsync(Student targetStudent, Day targetDay)
        {
            // A null or empty buffer gives Success false with no ErrorMessage, and nothing is
            // copied aside or changed.
            if (_copiedContent == null || _copiedContent.Length == 0)
                return new CopyPasteResult { Success = false };

            // The old state must be copied aside before the removal below, or the copy would be
            // empty; because StoreOldParticipations uses ??=, only the first paste onto a day is
            // recorded, so a revert returns to the state before the first of several pastes.
            try
            {
                // Store old participations for undo
                StoreOldParticipations(targetStudent, targetDay);

                // Remove existing participations for the target day
                targetStudent.Participations.RemoveAll(p => p.Offering != null && p.Offering.Day == targetDay);

                // Add copied participations
                foreach (var item in _copiedContent)
                {
                    // Items are matched by acronym against offerings on the target day, not the
                    // copied day, so copying a Monday entry onto Tuesday picks Tuesday's offering
                    // with the same acronym. Items with no match are skipped without notice:
                    // copying A and B onto a day that only offers A leaves the student with just A
                    // that day.
                    var offering = _dataServiceProxy.OfferingsCollection.FirstOrDefault(o => o.Acronym == item.Acronym && o.Day == targetDay);
                    if (offering != null)
                    {
                        var participation = new Participation
                        {
                            Offering = offering,
                            OfferingId = offering.Id,
                            StudentId = targetStudent.Id
                        };
                        targetStudent.AddParticipation(participation);
                    }
                }

                // Save changes for this specific student only
                try
                {
                    // An Id of 0 marks a student not yet stored, so it is added instead of
                    // updated.
                    if (targetStudent.Id == 0)
                    {
                        await _dataServiceProxy.AddStudentAsync(targetStudent);
                    }
                    else
                    {
                        await _dataServiceProxy.UpdateStudentAsync(targetStudent);
                    }
                    return new CopyPasteResult { Success = true };
                }
                catch (AggregateException aggEx) when (aggEx.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
                {
                    // The four catches cover a concurrency conflict arriving directly, wrapped in
                    // an InvalidOperationException, or either of those inside an
                    // AggregateException; each turns it into a failed result with a German message
                    // instead of throwing.
                    _logger.LogWarning(aggEx.InnerException, "Direct concurrency conflict while pasting to student {StudentId} on {Day}", targetStudent.Id, targetDay);
                    return new CopyPasteResult { Success = false, ErrorMessage = "Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut." };
                }
                catch (AggregateException aggEx) when (aggEx.InnerException is InvalidOperationException invEx && invEx.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
                {
                    _logger.LogWarning(aggEx.InnerException, "Concurrency conflict while pasting to student {StudentId} on {Day}", targetStudent.Id, targetDay);
                    return new CopyPasteResult { Success = false, ErrorMessage = "Das Kind wurde von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut." };
                }
                catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
                {
                    _logger.LogWarning(ex, "Direct concurrency conflict while pasting to student {StudentId} on {Day}", targetStudent.Id, targetDay);
                    return new CopyPasteResult { Success = false, ErrorMessage = "Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut." };
                }
                catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
                {
                    _logger.LogWarning(ex, "Concurrency conflict while pasting to student {StudentId} on {Day}", targetStudent.Id, targetDay);
                    return new CopyPasteResult { Success = false, ErrorMessage = "Das Kind wurde von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut." };
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error in paste operation");
                // Any other failure is logged and reported through ErrorMessage. On any failed
                // save the in-memory student keeps its changed list and its saved old state, so
                // RevertAllChangesAsync can still restore it.
                return new CopyPasteResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        public void HandleCopyPasteOperation()
        {
            // Toggles the flag without new texts, so the button text and header stay at whatever
            // was last set.
            SetCopyMode(!_isCopyModeActive);
        }

        /// <summary>
        /// Returns null when copy mode is off or no student holds saved old participations;
        /// otherwise it leaves copy mode with the default texts, empties the buffer and returns
        /// true, so false is never returned. The saved old participations are left in place.
        /// </summary>
        public bool? HandleEscapeKey()
        {
            if (!_isCopyModeActive || !HasUnsavedChanges())
                return null;

            SetCopyMode(false, "-- (F4/ESC)", "Kopiermodus (inaktiv)");
            ClearCopyData();
            return true;
        }

        public async Task RevertAllChangesAsync()
        {
            // Revert all students with unsaved changes
            var studentsWithChanges = _dataServiceProxy.StudentsCollection.Where(s =>
                s.OldParticipationsFriday != null || s.OldParticipationsThursday != null ||
                s.OldParticipationsWednesday != null || s.OldParticipationsTuesday != null ||
                s.OldParticipationsMonday != null);

            // The query is lazy and is evaluated here; a student qualifies when any weekday has
            // saved old participations, and each such day is restored separately.
            foreach (var student in studentsWithChanges)
            {
                // Restore from old participations
                if (student.OldParticipationsMonday != null)
                {
                    // Removes the day's current entries and appends the saved copies; entries
                    // whose Offering is null are kept, because the null-conditional comparison is
                    // false for them.
                    student.Participations.RemoveAll(p => p.Offering?.Day == Day.MONDAY);
                    student.Participations.AddRange(student.OldParticipationsMonday);
                }
                if (student.OldParticipationsTuesday != null)
                {
                    student.Participations.RemoveAll(p => p.Offering?.Day == Day.TUESDAY);
                    student.Participations.AddRange(student.OldParticipationsTuesday);
                }
                if (student.OldParticipationsWednesday != null)
                {
                    student.Participations.RemoveAll(p => p.Offering?.Day == Day.WEDNESDAY);
                    student.Participations.AddRange(student.OldParticipationsWednesday);
                }
                if (student.OldParticipationsThursday != null)
                {
                    student.Participations.RemoveAll(p => p.Offering?.Day == Day.THURSDAY);
                    student.Participations.AddRange(student.OldParticipationsThursday);
                }
                if (student.OldParticipationsFriday != null)
                {
                    student.Participations.RemoveAll(p => p.Offering?.Day == Day.FRIDAY);
                    student.Participations.AddRange(student.OldParticipationsFriday);
                }

                try
                {
                    // Students are saved one at a time, so a concurrency failure stops the loop
                    // with an InvalidOperationException after earlier students have already been
                    // saved.
                    await _dataServiceProxy.UpdateStudentAsync(student);
                }
                catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
                {
                    _logger.LogWarning(ex, "Direct concurrency conflict while reverting changes for student {StudentId}", student.Id);
                    throw new InvalidOperationException("Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.", ex);
                }
                catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
                {
                    _logger.LogWarning(ex, "Concurrency conflict while reverting changes for student {StudentId}", student.Id);
                    throw new InvalidOperationException("Das Kind wurde von einem anderen Benutzer geändert. Die Änderungen können nicht rückgängig gemacht werden. Bitte laden Sie die Daten neu.", ex);
                }
            }
        }

        public void ClearCopyData()
        {
            _copyCellData = null;
            _copiedContent = null;
            _copyDay = null;
            _copyStudent = null;
        }

        /// <summary>
        /// Uses the same five-field test as RevertAllChangesAsync, so both see the same set of
        /// students.
        /// </summary>
        private bool HasUnsavedChanges()
        {
            // Check if there are any students with unsaved changes (old participations exist)
            return _dataServiceProxy.StudentsCollection.Any(s =>
                s.OldParticipationsFriday != null || s.OldParticipationsThursday != null ||
                s.OldParticipationsWednesday != null || s.OldParticipationsTuesday != null ||
                s.OldParticipationsMonday != null);
        }

        private void StoreOldParticipations(Student student, Day day)
        {
            // The copy holds new Participation objects carrying only OfferingId and Offering, so
            // it shares no participation objects with the student's live list.
            var participations = student.Participations.Where(p => p.Offering != null && p.Offering.Day == day)
                .Select(p => new Participation { OfferingId = p.OfferingId, Offering = p.Offering }).ToList();
            // A day outside Monday to Friday matches no case, so it gets neither saved old
            // participations nor an undo flag; the undo flag is set on every paste, while the
            // saved list is kept from the first.
            switch (day)
            {
                case Day.MONDAY:
                    student.OldParticipationsMonday ??= participations;
                    student.ShowUndoXMonday = true;
                    break;
                case Day.TUESDAY:
                    student.OldParticipationsTuesday ??= participations;
                    student.ShowUndoXTuesday = true;
                    break;
                case Day.WEDNESDAY:
                    student.OldParticipationsWednesday ??= participations;
                    student.ShowUndoXWednesday = true;
                    break;
                case Day.THURSDAY:
                    student.OldParticipationsThursday ??= participations;
                    student.ShowUndoXThursday = true;
                    break;
                case Day.FRIDAY:
                    student.OldParticipationsFriday ??= participations;
                    student.ShowUndoXFriday = true;
                    break;
            }
        }
    }
}
