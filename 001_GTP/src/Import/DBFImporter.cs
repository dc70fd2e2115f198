/*
 * Turns the rows of a dBASE table, read by ParseDBF.ReadDBF, into an ImportResult of imported
 * students and distinct class names, and reports percentage progress per row. GetValue lets each
 * field come from either of two column names, so tables using either naming scheme load through
 * the same loop.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using GTP.Entities;

namespace GTP.Import
{
    public class DBFImporter : IImporter
    {
        /// <summary>
        /// Reads dbf-file content from a specific column, depending on their existance. 
        /// If primary column not existing, read content from secondary column
        /// </summary>
        /// <param name="row"></param>
        /// <param name="primary"></param>
        /// <param name="secondary"></param>
        /// <returns></returns>
        private static string GetValue(DataRow row, string primary, string secondary)
        {
            string rowString = "";
            // The DataRow indexer throws when the table has no column of that name, which sends
            // the lookup to the secondary column; a missing secondary column throws out of this
            // method.
            try
            {
                rowString = row[primary] as string;
            }
            catch (Exception)
            {
                rowString = row[secondary] as string;
            }
            rowString = rowString.Trim();
            return rowString;
        }
        public ImportResult Import(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {
            // Only the end of the path is checked, case-insensitively and without a dot, so both
            // "x.DBF" and "xdbf" pass.
            if (!path.ToLower().EndsWith("dbf"))
            {
                throw new Exception("Es liegt ein falsches Datenformat vor");
            }

            var importResult = new ImportResult();

            var dataTable = ParseDBF.ReadDBF(path);
            var rowsCount = dataTable.Rows.Count;
            double step = 0;
            foreach (DataRow row in dataTable.Rows)
            {
                //transfer into Datatable    
                //--LETZTEKLAS (primary) OR KLASSE (secondary)
                string schoolClassString = GetValue(row, "LETZTEKLAS", "KLASSE");
                schoolClassString = schoolClassString.Trim();
                // Rows without a class are grouped under class "1".
                schoolClassString = string.IsNullOrEmpty(schoolClassString) ? "1" : schoolClassString;
                // Class names are collected once each by exact, case-sensitive comparison, so "5a"
                // and "5A" become two entries.
                if (!(importResult.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassString)))
                {
                    importResult.ImportedSchoolClassNames.Add(new ImportedSchoolClass() { Name = schoolClassString });
                }

                //--S_VORNAME (primary) OR VORNAME (secondary)
                string firstName = GetValue(row, "S_VORNAME", "VORNAME");
                firstName = string.IsNullOrEmpty(firstName) ? "" : firstName.Trim();

                //--S_NAME (primary) OR NAME (secondary)
                string lastName = GetValue(row, "S_NAME", "NAME");
                lastName = string.IsNullOrEmpty(lastName) ? "" : lastName.Trim();

                importResult.ImportedStudents.Add(new ImportedStudent() { FirstName = firstName, LastName = lastName, SchoolClassName = schoolClassString });
                // Percentage after this row: with 4 rows the reports are 25, 50, 75 and 100.
                progress.Report(++step / rowsCount * 100);

            }
            return importResult;
        }
    }
}
