/*
 * Helpers for the CSV target-field enum: a German label for each value, the full list of values
 * for selection controls, and the rule that first and last name are mandatory. The labels are used
 * in error texts such as those built by CsvImportMapping.IsValid. The required check matches the
 * two fields that method demands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTP.Types;

namespace GTP.Models
{
    /// <summary>
    /// Extension methods for CsvFieldType
    /// </summary>
    public static class CsvFieldTypeExtensions
    {
        /// <summary>
        /// Returns the display name for a CsvFieldType (German translation)
        /// </summary>
        public static string GetDisplayName(this CsvFieldType fieldType)
        {
            // Any value not listed, for example an integer cast to the enum outside its defined
            // values, falls back to "[Unbekannt]".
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
        /// Returns all available field types for UI selection
        /// </summary>
        public static List<CsvFieldType> GetAllFieldTypes()
        {
            // Builds a new list on each call, ordered by the underlying enum values and including
            // Ignore.
            return Enum.GetValues(typeof(CsvFieldType)).Cast<CsvFieldType>().ToList();
        }

        /// <summary>
        /// Checks if field type is required (FirstName and LastName are required)
        /// </summary>
        public static bool IsRequired(this CsvFieldType fieldType)
        {
            return fieldType == CsvFieldType.FirstName || fieldType == CsvFieldType.LastName;
        }
    }
}
