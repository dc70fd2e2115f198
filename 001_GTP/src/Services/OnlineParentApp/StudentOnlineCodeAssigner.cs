using GTP.Entities;

namespace GTP.Services.OnlineParentApp;

/// <summary>
/// Gives every child without an online registration code a new one that no other child holds.
/// </summary>
public static class StudentOnlineCodeAssigner
{
    /// <summary>
    /// generateCode receives the "is taken" check (codes compared normalised) and returns a free
    /// code. Children that already have a code keep it unchanged.
    /// </summary>
    /// <returns>The children that received a new code.</returns>
    public static List<Student> AssignMissingCodes(IEnumerable<Student> students, Func<Func<string, bool>, string> generateCode)
    {
        var all = students.Where(s => s != null).ToList();
        var taken = new HashSet<string>(
            all.Where(s => !string.IsNullOrWhiteSpace(s.OnlineRegistrationCode))
               .Select(s => StudentCodeGenerator.NormalizeCode(s.OnlineRegistrationCode)));

        var assigned = new List<Student>();
        foreach (var student in all.Where(s => string.IsNullOrWhiteSpace(s.OnlineRegistrationCode)))
        {
            var code = generateCode(candidate => taken.Contains(StudentCodeGenerator.NormalizeCode(candidate)));
            taken.Add(StudentCodeGenerator.NormalizeCode(code));
            student.OnlineRegistrationCode = code;
            assigned.Add(student);
        }
        return assigned;
    }
}
