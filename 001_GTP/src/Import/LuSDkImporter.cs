/*
 * Reads the first worksheet of an xlsx export and turns each row below the header into an
 * ImportedStudent. Cells are matched to fields by the exact, case-sensitive header text in row 1.
 * The header texts are read once into a list indexed by column number minus one. Each data row is
 * then scanned cell by cell, and its class name is collected once into the result. Progress is
 * reported after each row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using GTP.Entities;

namespace GTP.Import
{
    /// <summary>
    /// Importer für Excel-Exports aus der LUK
    /// </summary>
    public class LuSDkImporter : IImporter
    {
        public ImportResult Import(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {
            // The test ignores case and only looks at the end of the path, so "Liste.XLSX" passes;
            // any other ending is rejected before the file is opened.
            if (!path.ToLower().EndsWith("xlsx"))
            {
                throw new Exception("Es liegt ein falsches Datenformat vor");
            }                

            using (XLWorkbook wb = new XLWorkbook(path))
            {
                var ws = wb.Worksheets.First();
                var range = ws.RangeUsed();

                // A null used range means an empty sheet, and a single used row is only the
                // header, so at least two rows are required.
                if (range == null || range.RowCount() < 2)
                {
                    throw new Exception("Die Excel-Datei enthält keine Daten.");
                }

                int totalRows = range.RowCount();
                _ = range.ColumnCount();

                // Spaltenüberschriften lesen (aus der ersten Zeile)
                List<string> columnHeaders = new List<string>();
                // The headers are read from row 1, from column A up to the last used column.
                for (int col = 1; col <= range.RangeAddress.LastAddress.ColumnNumber; col++)
                {
                    // Blank header cells are stored as empty strings so that each list index stays
                    // aligned with its column number.
                    string header = ws.Cell(1, col).GetString() ?? "";
                    columnHeaders.Add(header);
                }
                 
                int totalValueRows = totalRows - 1;
                ImportResult importResult = new ImportResult();
                double numRows = 0;

                // Ab Zeile 2 (Daten beginnen nach der Header-Zeile)
                for (int r = 2; r <= totalRows; r++)
                {
                    // Rows without a class cell keep the name XXX, so all such students are
                    // grouped under one collected class of that name.
                    string schoolClassString = "XXX";
                    string firstName = "";
                    string lastName = "";

                    // Iteriere über alle Zellen der aktuellen Zeile
                    for (int colNum = 1; colNum <= range.RangeAddress.LastAddress.ColumnNumber; colNum++)
                    {
                        string cellValue = ws.Cell(r, colNum).GetString();
                        // Empty cells are skipped, so they never overwrite a value taken from an
                        // earlier column in the same row.
                        if (string.IsNullOrEmpty(cellValue)) continue;

                        // Überprüfe die Spaltenüberschrift und verarbeite entsprechend
                        string columnHeader = columnHeaders[colNum - 1];
                        
                        // Two headers feed each field, and columns are read left to right, so the
                        // rightmost filled one wins. For example, with Kindergarten_AP_Vorname in
                        // C and Schueler_Vorname in E, the first name comes from E.
                        switch (columnHeader)
                        {
                            case "Schueler_Klassen_Klassenbezeichnung":
                            case "Klassen_Klassenbezeichnung":
                                if (!string.IsNullOrEmpty(cellValue))
                                {
                                    schoolClassString = cellValue.Trim();
                                    // A cell of only spaces passes the empty check but trims to
                                    // nothing, so it falls back to XXX.
                                    if (schoolClassString == "")
                                        schoolClassString = "XXX";
                                }                                    
                                break;
                            case "Kindergarten_AP_Vorname":                                
                                if (!string.IsNullOrEmpty(cellValue))
                                { 
                                    // Names are stored as read, without trimming, unlike the class
                                    // name.
                                    firstName = cellValue;
                                }
                                break;
                                
                            case "Schueler_Vorname":
                                if (!string.IsNullOrEmpty(cellValue))
                                {                                  
                                    firstName = cellValue;
                                }
                                break;
                                
                            case "Kindergarten_AP_Nachname":                                
                                if (!string.IsNullOrEmpty(cellValue))
                                {                                     
                                    lastName = cellValue;
                                }
                                break;
                                
                            case "Schueler_Nachname":                                
                                if (!string.IsNullOrEmpty(cellValue))
                                {                                   
                                    lastName = cellValue;
                                }
                                break;
                        }
                    }
                    
                    // Schulklasse zur Liste hinzufügen (wie in MagellanImporter)
                    if (!importResult.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassString))
                    {
                        // The match is exact and case-sensitive, so "5a" and "5A" become two
                        // entries.
                        importResult.ImportedSchoolClassNames.Add(new ImportedSchoolClass 
                        { 
                            Name = schoolClassString
                        });
                    }

                    ImportedStudent importedStudent = new ImportedStudent
                    {
                        FirstName = firstName,
                        LastName = lastName,
                        SchoolClassName = schoolClassString
                    };
                    // A row with no matching cells still adds a student with empty names and class
                    // XXX.
                    importResult.ImportedStudents.Add(importedStudent);

                    // progress
                    var tmpVal = ++numRows / totalValueRows * 100; 
                    // With 5 used rows there are 4 data rows, so the reports are 25, 50, 75 and
                    // 100.
                    progress.Report(tmpVal);

                }
                return importResult;
            }
        }
    }
}
