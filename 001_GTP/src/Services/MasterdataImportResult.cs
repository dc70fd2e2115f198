using GTP.Types;

namespace GTP.Services;

/// <summary>
/// The rows read from a master-data file (teachers, classes or offerings) with their check results,
/// as the import preview shows them.
/// </summary>
public class MasterdataImportResult
{
    /// <summary>"Lehrkräfte", "Klassen" or "Angebote".</summary>
    public string EntityType { get; set; }
    public int TotalCount { get; set; }
    public int ValidCount { get; set; }
    public int DuplicateCount { get; set; }
    public int ErrorCount { get; set; }

    public List<ImportedMasterdataTeacher> ImportedTeachers { get; set; } = new();
    public List<ImportedMasterdataSchoolClass> ImportedSchoolClasses { get; set; } = new();
    public List<ImportedMasterdataOffering> ImportedOfferings { get; set; } = new();
}

public class ImportedMasterdataTeacher
{
    public string Name { get; set; }
    public string AdditionalInformation { get; set; }
    public bool IsDuplicate { get; set; }
    public string StatusMessage { get; set; }
}

public class ImportedMasterdataSchoolClass
{
    public string Name { get; set; }
    public string AdditionalInformation { get; set; }
    public bool Absent { get; set; }
    public string TeacherName { get; set; }
    /// <summary>Null when no teacher of that name exists.</summary>
    public int? TeacherId { get; set; }
    public bool IsDuplicate { get; set; }
    public bool HasWarning { get; set; }
    public string WarningMessage { get; set; }
    public string StatusMessage { get; set; }
}

public class ImportedMasterdataOffering
{
    public string Acronym { get; set; }
    public string Name { get; set; }
    public Day Day { get; set; }
    public OfferingType OfferingType { get; set; }
    public string TeacherName { get; set; }
    /// <summary>Null when no teacher of that name exists.</summary>
    public int? TeacherId { get; set; }
    public bool FullDay { get; set; }
    public string Room { get; set; }
    public string AdditionalInformation { get; set; }
    public bool IsDuplicate { get; set; }
    public bool HasError { get; set; }
    public string ErrorMessage { get; set; }
    public bool HasWarning { get; set; }
    public string WarningMessage { get; set; }
    public string StatusMessage { get; set; }
}
