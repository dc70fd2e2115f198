/*
 * Reads a dBASE student table into an ImportResult with one ImportedStudent per row. ParseDBF
 * supplies the rows as a DataTable, and GetValue reads each field as trimmed text. Rows without
 * any name are skipped, and class names are collected once each. A non-empty LINIE field marks a
 * bus child, and its line and stop are combined into BusInfo.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using GTP.Entities;

namespace GTP.Import
{
    /// <summary>
    /// Importer für den Schülerdaten-Export (DBF) aus Sibank plus: eine Zeile je Schüler mit den
    /// Feldern NAME, VORNAME, KLASSE, GEBOREN, STRASSE, PLZ, ORT, LINIE und HALTESTELL. Ein Eintrag
    /// in LINIE (Linie oder "X") kennzeichnet Fahrschüler.
    /// </summary>
    public class SibankImporter : IImporter
    {
        public ImportResult Import(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {
            // The path is compared in lower case, so ".DBF" is accepted as well.
            if (!path.ToLower().EndsWith("dbf"))
            {
                throw new Exception("Es liegt ein falsches Datenformat vor");
            }

            var dataTable = ParseDBF.ReadDBF(path);
            // Only the two name fields are required; any other missing field reads as "" through
            // GetValue.
            if (!dataTable.Columns.Contains("NAME") || !dataTable.Columns.Contains("VORNAME"))
            {
                throw new Exception("Erforderliche Spalten 'NAME' und 'VORNAME' nicht gefunden. Bitte den Schülerdaten-Export aus Sibank verwenden.");
            }

            var importResult = new ImportResult();
            var rowsCount = dataTable.Rows.Count;
            double step = 0;
            foreach (DataRow row in dataTable.Rows)
            {
                var lastName = GetValue(row, "NAME");
                var firstName = GetValue(row, "VORNAME");
                // Leere Datensätze überspringen
                if (lastName.Length == 0 && firstName.Length == 0)
                {
                    // Skipped rows still report progress, so the bar reaches 100 on the last row.
                    progress.Report(++step / rowsCount * 100);
                    continue;
                }

                var schoolClassString = GetValue(row, "KLASSE");
                // Each class name is added once, using exact, case-sensitive comparison.
                if (schoolClassString.Length > 0 && !importResult.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassString))
                {
                    importResult.ImportedSchoolClassNames.Add(new ImportedSchoolClass { Name = schoolClassString });
                }

                var line = GetValue(row, "LINIE");
                var stop = GetValue(row, "HALTESTELL");
                // Any non-empty LINIE makes a bus child, including "X". The value "X" marks the
                // child but is not shown as a line. A stop without a line leaves IsBusChild false
                // and BusInfo null.
                var isBusChild = line.Length > 0;
                // With LINIE "12" and stop "Markt" this gives "Linie 12, Markt"; with LINIE "X"
                // and no stop it is empty, and the "Sibank-Import" fallback below is used.
                var busInfo = string.Join(", ", new[]
                {
                    line.Length > 0 && !line.Equals("X", StringComparison.OrdinalIgnoreCase) ? "Linie " + line : null,
                    stop.Length > 0 ? stop : null
                }.Where(p => p != null));

                importResult.ImportedStudents.Add(new ImportedStudent
                {
                    FirstName = firstName,
                    LastName = lastName,
                    SchoolClassName = schoolClassString,
                    BirthDate = ParseDate(GetValue(row, "GEBOREN")),
                    Street = GetValue(row, "STRASSE"),
                    ZipCode = GetValue(row, "PLZ"),
                    City = GetValue(row, "ORT"),
                    IsBusChild = isBusChild,
                    BusInfo = isBusChild ? (busInfo.Length > 0 ? busInfo : "Sibank-Import") : null
                });
                // Each row advances step by one, so the percentage is step out of rowsCount.
                progress.Report(++step / rowsCount * 100);
            }
            return importResult;
        }

        /// <summary>
        /// The trimmed field text, empty when the export has no such field.
        /// </summary>
        private static string GetValue(DataRow row, string column)
            => row.Table.Columns.Contains(column) ? (row[column] as string ?? "").Trim() : "";

        /// <summary>
        /// dBASE date fields hold yyyyMMdd, text fields dd.MM.yyyy.
        /// </summary>
        private static DateTime? ParseDate(string value)
            => DateTime.TryParseExact(value, new[] { "yyyyMMdd", "dd.MM.yyyy", "d.M.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : null;
    }
}
