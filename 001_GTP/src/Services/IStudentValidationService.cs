using GTP.Entities;

namespace GTP.Services;

/// <summary>
/// Checks before a child is deleted.
/// </summary>
public interface IStudentValidationService
{
    string? GetStudentDependenciesWarning(Student student);
}
