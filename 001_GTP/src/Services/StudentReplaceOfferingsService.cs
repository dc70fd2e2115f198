/*
 * Prepares and runs the two-step dialog flow for replacing a student's offerings on one day.
 * CanReplaceOfferings is a synchronous check that the student has at least one participation on
 * that day. ShowReplaceOfferingsDialogAsync reloads students from the server, collects that day's
 * offerings, shows a selection dialog and then a preview dialog, and returns a result object.
 * Success is true only when both dialogs are confirmed, and any exception is caught, logged and
 * turned into a failed result carrying a German error message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GTP.Entities;
using GTP.DialogWindows;
using GTP.Models;
using GTP.Types;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using Microsoft.Extensions.Logging;

namespace GTP.Services;

/// <summary>
/// Service for handling "Replace Offerings" operations for students.
/// </summary>
public class StudentReplaceOfferingsService : IStudentReplaceOfferingsService
{
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<StudentReplaceOfferingsService> _logger;

    public StudentReplaceOfferingsService(IDataServiceProxy unitOfWork, ILogger<StudentReplaceOfferingsService> logger)
    {
        _dataServiceProxy = unitOfWork;
        _logger = logger;
    }

    /// <summary>
    /// Determines if the student can have their offerings replaced for the specified day.
    /// </summary>
    public bool CanReplaceOfferings(Student student, Day? day)
    {
        // Needs a non-null student, a day value and at least one participation whose offering
        // falls on that day; a null student or a null day yields false.
        var canReplace = student is not null && day.HasValue &&
                         student.Participations.Any(p =>
                             (p.Offering == null && day == null) ||
                             (p.Offering?.Day == day));

        // The logged count repeats the same predicate separately, so it shows how many
        // participations matched. The null-conditional access keeps this log call from throwing
        // when student is null.
        _logger.LogDebug("CanReplaceOfferings: Student={FirstName} {LastName}, Day={Day}, HasParticipations={HasParticipations}, Result={Result}",
            student?.FirstName, student?.LastName, day, student?.Participations.Count(p => (p.Offering == null && day == null) || (p.Offering?.Day == day)), canReplace);

        return canReplace;
    }

    /// <summary>
    /// Shows the Replace Offerings dialog and handles the complete user workflow.
    /// </summary>
    public async Task<ReplaceOfferingsDialogResult> ShowReplaceOfferingsDialogAsync(Student student, Day day, ReplaceMode mode)
    {
        try
        {
            // Ensure we have the latest data from the server before showing the dialog
            _logger.LogDebug("Refreshing StudentsCollection before replace operation to ensure latest data");
            // Reloads the students before the dialog, so the name list handed to it in ByName mode
            // reflects the server's current data.
            await _dataServiceProxy.LoadEntityTypeAsync<Student>();

            // Prepare data for the dialog
            var allOfferings = _dataServiceProxy.OfferingsCollection
                .Where(p => p.Day == day)
                .OrderBy(o => o.OfferingType)
                .ThenBy(o => o.Acronym)
                .ThenBy(o => o.Day)
                .Select(p => p)
                .ToList();

            // With no offerings on the day there is nothing to choose, so both dialogs are skipped
            // and the caller gets a failed result with a message.
            if (!allOfferings.Any())
            {
                return new ReplaceOfferingsDialogResult
                {
                    Success = false,
                    ErrorMessage = "Es gibt keine Angebote an diesem Tag."
                };
            }

            // Show the original angebotsauswahl dialog
            var currentOfferings = _dataServiceProxy.OfferingsCollection
                .Where(o => o.Day == day)
                .OrderBy(o => o.OfferingType)
                .ThenBy(o => o.Acronym)
                .ThenBy(o => o.Day)
                .ToList();

            // Only the list the chosen mode needs is passed and the other is null; for example,
            // ByClass gives the school classes and a null student list.
            var classes = mode == ReplaceMode.ByClass ? _dataServiceProxy.SchoolClassesCollection.ToList() : null;
            var students = mode == ReplaceMode.ByName ? _dataServiceProxy.StudentsCollection.ToList() : null;
            var dialog = new GTP.DialogWindows.ReplaceOfferingsDialog(allOfferings, currentOfferings, mode, classes, students)
            {
                Owner = WindowHelper.GetSafeOwner(),
            };

            // ShowDialog returns a nullable bool, and this pattern treats both false and null as
            // cancellation.
            if (dialog.ShowDialog() is true)
            {
                var replaceResult = dialog.GetReplaceResult();

                // Show preview dialog
                var previewDialog = new ReplaceOfferingsPreviewDialog(replaceResult, _dataServiceProxy, _logger)
                {
                    Owner = WindowHelper.GetSafeOwner(),
                };

                if (previewDialog.ShowDialog() is true)
                {
                    return new ReplaceOfferingsDialogResult
                    {
                        Success = true,
                        ReplaceResult = replaceResult
                    };
                }
            }

            // Reached when either dialog is cancelled; the missing ErrorMessage lets callers tell
            // a cancel apart from a failure.
            return new ReplaceOfferingsDialogResult { Success = false };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ShowReplaceOfferingsDialog");
            return new ReplaceOfferingsDialogResult
            {
                Success = false,
                ErrorMessage = $"Fehler beim Ersetzen der Angebote: {ex.Message}"
            };
        }
    }
}
