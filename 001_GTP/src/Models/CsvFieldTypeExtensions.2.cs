using System.Collections.Generic;
using System.Linq;

namespace GTP.Models;

/// <summary>
/// Extension methods for the fields that CSV columns can be mapped to
/// </summary>
public static class CsvFieldTypeExtensions
{
    /// <summary>
    /// Gets the display name for a field type
    /// </summary>
    public static string GetDisplayName(this CsvFieldType fieldType)
    {
        // Enum values without an entry show as "[Unbekannt]", so new fields need a name added
        // here.
        return fieldType switch
        {
            CsvFieldType.Ignore => "[Ignorieren]",
            CsvFieldType.FirstName => "Vorname",
            CsvFieldType.LastName => "Nachname",
            CsvFieldType.Class => "Klasse",
            CsvFieldType.SPU => "SPU / Förderung",
            CsvFieldType.BusChild => "Buskind",
            CsvFieldType.BirthDate => "Geburtsdatum",
            CsvFieldType.Street => "Straße",
            CsvFieldType.ZipCode => "PLZ",
            CsvFieldType.City => "Ort",
            CsvFieldType.AdditionalInfo => "Zusatzinformationen",
            CsvFieldType.Email => "E-Mail",
            _ => "[Unbekannt]"
        };
    }
    
    /// <summary>
    /// Gets all available field types for mapping
    /// </summary>
    public static List<CsvFieldType> GetAllFieldTypes()
    {
        // Returns every enum value, including Ignore, in declaration order.
        return [.. System.Enum.GetValues(typeof(CsvFieldType)).Cast<CsvFieldType>()];
    }
    
    /// <summary>
    /// Checks if a field type is required for import
    /// </summary>
    public static bool IsRequired(this CsvFieldType fieldType)
    {
        // Only first and last name are required, so rows can be imported without a class or any
        // other field.
        return fieldType == CsvFieldType.FirstName || fieldType == CsvFieldType.LastName;
    }
}
