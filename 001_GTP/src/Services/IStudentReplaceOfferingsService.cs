using GTP.Entities;
using GTP.Models;
using GTP.Types;

namespace GTP.Services;

/// <summary>
/// Replaces the offerings of a day for a class or a name.
/// </summary>
public interface IStudentReplaceOfferingsService
{
    bool CanReplaceOfferings(Student student, Day? day);
    Task<ReplaceOfferingsDialogResult> ShowReplaceOfferingsDialogAsync(Student student, Day day, ReplaceMode mode);
}
