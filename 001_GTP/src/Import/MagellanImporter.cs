/*
 * Reads a semicolon-separated text export as ISO-8859-1 and keeps only the lines starting with P1.
 * Each kept line becomes an ImportedStudent, and class names are collected once each in order of
 * first appearance. The file is read fully and closed before parsing, so progress counts kept
 * lines only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using GTP.Entities;
using System.Collections.ObjectModel;


namespace GTP.Import
{
    /// <summary>
    /// Importer für Text-Exports aus Magellan
    /// </summary>
    public class MagellanImporter : IImporter
    {
        public ImportResult Import(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {
            if (!path.ToLower().EndsWith("txt"))
            {
                throw new Exception("Es liegt ein falsches Datenformat vor");
            }                

            var sr = new StreamReader(path, Encoding.GetEncoding("ISO-8859-1"));
            var lines = new List<string>();

            while (sr.ReadLine() is { } line)
            {
                if (line.StartsWith("P1"))
                    lines.Add(line);
            }

            sr.Close();

            var linesCounter = lines.Count();            
            double counter = 0;
            ImportResult ir = new ImportResult();
            foreach (var line in lines)
            {
                string[] helpSplit = line.Split(';');

                // Splitting ignores quotes; field 2 holds the class, 3 the last name and 4 the
                // first name, so a kept line needs at least five fields.
                string schoolClassString = helpSplit[2];
                if (!ir.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassString))
                {
                    ir.ImportedSchoolClassNames.Add(new ImportedSchoolClass { Name = schoolClassString});
                }

                string lastName = helpSplit[3];
                // Only the first name has its double quotes removed; the class and last name keep
                // theirs.
                string firstName = helpSplit[4].Replace("\"", "");                
                ImportedStudent importedStudent = new ImportedStudent
                {
                    FirstName = firstName,
                    LastName = lastName,
                    SchoolClassName = schoolClassString
                };

                ir.ImportedStudents.Add(importedStudent);
                                
                // With 4 kept lines the reports are 25, 50, 75 and 100; with none, nothing is
                // reported.
                var tmpVal = ++counter / linesCounter * 100;
                progress.Report(tmpVal);
            }
            
            return ir;
        }
    }
}
