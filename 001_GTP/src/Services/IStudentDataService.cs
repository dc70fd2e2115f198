using GTP.Entities;

namespace GTP.Services;

/// <summary>
/// Reads, saves and deletes children.
/// </summary>
public interface IStudentDataService
{
    Task<IEnumerable<Student>> GetAllStudentsAsync();
    Task<Student?> GetStudentByIdAsync(int id);
    Task SaveStudentAsync(Student student);
    Task DeleteStudentAsync(int studentId);
}
