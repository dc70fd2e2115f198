using GTP.Entities;
using GTP.Types;

namespace GTP.Services;

/// <summary>
/// Undo of a child's last change of a day.
/// </summary>
public interface IStudentUndoService
{
    Task HandleUndoAsync(Student student, Day day);
    void ResetAllUndoStates(IEnumerable<Student> students);
}
