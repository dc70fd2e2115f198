/*
 * Holds what an importer returns: the students it read and the distinct class names it found. The
 * counts and EntityType are plain settable values.
 */
using System.Collections.Generic;

namespace GTP.Import
{
    public class ImportResult
    {
        /// <summary>
        /// Both lists are created here so importers can add to them without null checks.
        /// </summary>
        public ImportResult()
        {
            ImportedStudents = new List<ImportedStudent>();
            ImportedSchoolClassNames = new List<ImportedSchoolClass>();
        }
        public string EntityType { get; set; }
        public int TotalCount { get; set; }
        public int ValidCount { get; set; }
        public int DuplicateCount { get; set; }
        public int ErrorCount { get; set; }
        
        public List<ImportedSchoolClass> ImportedSchoolClassNames { get; set; }
        public List<ImportedStudent> ImportedStudents { get; set; }
    }
}
