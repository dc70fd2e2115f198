/*
 * Holds a source student, the target students, and the participations selected for copying to
 * them.
 */
using GTP.Entities;

namespace GTP.Models
{
    public class ApplyToClassResult
    {
        public Student SourceStudent { get; set; } = null!;
        public List<Student> TargetStudents { get; set; } = new();
        public List<Participation> ParticipationsToCopy { get; set; } = new();
    }
}
