using GTP.Entities;
using System.Collections.Generic;

namespace GTP.Models
{
    /// <summary>
    /// Result containing information about students and participations to be copied
    /// </summary>
    public class ApplyToClassResult
    {
        /// <summary>
        /// The pupil whose participations are copied to the target pupils.
        /// </summary>
        public Student SourceStudent { get; set; }
        public List<Student> TargetStudents { get; set; } = [];
        public List<Participation> ParticipationsToCopy { get; set; } = [];
    }
}
