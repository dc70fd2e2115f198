/*
 * Data holders for importing per-weekday offering assignments of students: a result with counters
 * and a list of rows, each row carrying name and class, the matched student, error and warning
 * flags with messages, and one offering list per weekday. Each assignment keeps the acronym, the
 * day, the resolved offering and a validity flag. The per-day text properties join acronyms with "
 * / ", so acronyms "AG1" and "SP" display as "AG1 / SP".
 */
using ClosedXML.Excel;
using GTP.Entities;
using GTP.UI.Services.Proxy;
using GTP.Types;
using GTP.Dialogs;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;

namespace GTP.Services;

/// <summary>
/// Result of importing student participations from Excel
/// </summary>
public class StudentParticipationImportResult
{
    /// <summary>
    /// The counters are plain settable properties; nothing here keeps them in line with
    /// ImportedParticipations.
    /// </summary>
    public int TotalCount { get; set; }
    public int ValidCount { get; set; }
    public int ErrorCount { get; set; }
    public int WarningCount { get; set; }
    /// <summary>
    /// Starts as an empty list so rows can be added without a null check.
    /// </summary>
    public List<ImportedStudentParticipation> ImportedParticipations { get; set; } = new();
}

/// <summary>
/// Represents a single imported student participation
/// </summary>
public class ImportedStudentParticipation
{
    // From Excel
    public string ClassName { get; set; }
    public string LastName { get; set; }
    public string FirstName { get; set; }
    public int RowNumber { get; set; }

    // Student matching
    public int? StudentId { get; set; }
    /// <summary>
    /// StudentId and Student are set independently; nothing here keeps them consistent.
    /// </summary>
    public Student Student { get; set; }
    /// <summary>
    /// Errors and warnings are separate flags, each with its own message, so a row can carry both.
    /// </summary>
    public bool HasError { get; set; }
    public bool HasWarning { get; set; }
    public string ErrorMessage { get; set; }
    public string WarningMessage { get; set; }
    public string StatusMessage { get; set; }

    // Display name
    public string StudentDisplayName => $"{FirstName} {LastName} ({ClassName})";

    // Offering assignments for each day
    public List<ImportedOfferingAssignment> MondayOfferings { get; set; } = new();
    /// <summary>
    /// Every day list starts empty, so the text properties never hit a null list.
    /// </summary>
    public List<ImportedOfferingAssignment> TuesdayOfferings { get; set; } = new();
    public List<ImportedOfferingAssignment> WednesdayOfferings { get; set; } = new();
    public List<ImportedOfferingAssignment> ThursdayOfferings { get; set; } = new();
    public List<ImportedOfferingAssignment> FridayOfferings { get; set; } = new();

    // Text representation for UI (for all days)
    public string MondayOfferingsText => string.Join(" / ", MondayOfferings.Select(o => o.Acronym));
    /// <summary>
    /// An empty list yields an empty string, and a null acronym is joined as an empty entry.
    /// </summary>
    public string TuesdayOfferingsText => string.Join(" / ", TuesdayOfferings.Select(o => o.Acronym));
    public string WednesdayOfferingsText => string.Join(" / ", WednesdayOfferings.Select(o => o.Acronym));
    public string ThursdayOfferingsText => string.Join(" / ", ThursdayOfferings.Select(o => o.Acronym));
    public string FridayOfferingsText => string.Join(" / ", FridayOfferings.Select(o => o.Acronym));
}

/// <summary>
/// Represents an offering assignment for a specific day during import
/// </summary>
public class ImportedOfferingAssignment
{
    public string Acronym { get; set; }
    public Day Day { get; set; }
    /// <summary>
    /// Nullable, so an assignment can exist without a resolved offering.
    /// </summary>
    public int? OfferingId { get; set; }
    public Offering Offering { get; set; }
    /// <summary>
    /// Defaults to false until it is set.
    /// </summary>
    public bool IsValid { get; set; }
    public string ErrorMessage { get; set; }
}
