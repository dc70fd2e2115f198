/*
 * Carries the outcome of an import as five flat record lists: teachers, offerings, students,
 * school classes and participations. Records link to one another through plain integer ids rather
 * than object references, and several also keep the linked record's name as text beside the id.
 * Each list starts out empty through its initializer, so a consumer can enumerate any of them
 * without a null check.
 */
using GTP.Types;

namespace GTP.Services
{
    public class SqliteImportResult
    {
        public List<ImportedTeacher> Teachers { get; set; } = new();
        public List<ImportedOffering> Offerings { get; set; } = new();
        public List<ImportedStudent> Students { get; set; } = new();
        public List<ImportedSchoolClass> SchoolClasses { get; set; } = new();
        public List<ImportedParticipation> Participations { get; set; } = new();
    }

    public class ImportedTeacher
    {
        public int Id { get; set; }
        public required string Name { get; set; }
        public string? AdditionalInformation { get; set; }
    }

    public class ImportedOffering
    {
        public int Id { get; set; }
        public required string Acronym { get; set; }
        public required string Name { get; set; }
        public Day Day { get; set; }
        public OfferingType OfferingType { get; set; }
        /// <summary>
        /// Nullable, so an offering may have no teacher; the id and the name beside it are separate
        /// fields, and nothing here keeps them in step.
        /// </summary>
        public int? TeacherId { get; set; }
        public string? TeacherName { get; set; }
        public bool FullDay { get; set; }
        public string Room { get; set; }
        public string? AdditionalInformation { get; set; }
    }

    public class ImportedSchoolClass
    {
        public int Id { get; set; }
        public required string Name { get; set; }
        public int? TeacherId { get; set; }
        public string? TeacherName { get; set; }
        public bool Absent { get; set; }
        public string? AdditionalInformation { get; set; }
    }

    public class ImportedStudent
    {
        public int Id { get; set; }
        public required string FirstName { get; set; }
        public required string LastName { get; set; }
        /// <summary>
        /// Unlike the teacher links, this id is not nullable, so a student record with no class set
        /// carries 0.
        /// </summary>
        public int SchoolClassId { get; set; }
        public string? SchoolClassName { get; set; }
        public bool NeedsSpecialEducation { get; set; }
        public string? AddInfo { get; set; }
        public bool IsBusChild { get; set; }
        public string? BusInfo { get; set; }
    }

    public class ImportedParticipation
    {
        public int Id { get; set; }
        public int OfferingId { get; set; }
        public string? OfferingName { get; set; }
        public int StudentId { get; set; }
        public string? StudentName { get; set; }
    }
}
