namespace GTP.Services;

/// <summary>
/// School-year change: clears the offerings and promotes the classes.
/// </summary>
public interface IStudentClassChangeService
{
    Task PerformSchoolYearChangeAsync(bool performClassChange);
    Task ClearAllOfferingsAsync();
}
