/*
 * Imports students from a zip archive that holds exactly one export file, choosing a CSV or an XML
 * reader by that entry's extension. Both readers stream the entry, build an ImportResult of
 * students plus distinct class names, and report progress as a percentage of the records read. The
 * CSV reader finds its columns by header name, so column order does not matter, and it also
 * carries bus information. The XML reader walks fixed element names and also carries a contact
 * text.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using GTP.Entities;

namespace GTP.Import
{
    public class DanisImporter : IImporter
    {
        public ImportResult Import(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {

            using (var archive = ZipFile.OpenRead(path))
            {
            // Single throws unless the archive has exactly one entry, so archives with extra files
            // are rejected before any reading.
            var file = archive.Entries.Single();
            // The extension is matched case-insensitively on the entry name; any name ending in
            // neither xml nor csv reaches the exception below.
            if (file.FullName.ToLower().EndsWith("xml"))
                {
                    return ImportXml(file, students, schoolClasses, progress);
                }

            else if (file.FullName.ToLower().EndsWith("csv"))
            {
                return ImportCsv(file, students, schoolClasses, progress);
            }

            else throw new Exception("Unbekanntes Dateiformat (.csv und .xml wird unterstützt)");
            }

        }
        
        private ImportResult ImportCsv(ZipArchiveEntry file, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {
            using (var stream = file.Open())
            using (var reader = new StreamReader(stream))
            {
                // Read the header line first
                string headerLine = reader.ReadLine();
                if (string.IsNullOrEmpty(headerLine))
                    throw new Exception("CSV-Datei ist leer oder hat keine Header-Zeile");
                
                // Parse header line and clean column names (remove quotes)
                var columns = headerLine.Split(';').Select(h => h.Trim('"')).ToArray();
                
                // Find column indices
                int nachnameIndex = Array.FindIndex(columns, h => h.Equals("SchuelerNachname", StringComparison.OrdinalIgnoreCase));
                int rufnameIndex = Array.FindIndex(columns, h => h.Equals("SchuelerRufname", StringComparison.OrdinalIgnoreCase));
                int vornamenIndex = Array.FindIndex(columns, h => h.Equals("SchuelerVornamen", StringComparison.OrdinalIgnoreCase));
                int gruppenbezeichnungIndex = Array.FindIndex(columns, h => h.Equals("GruppeBezeichnung", StringComparison.OrdinalIgnoreCase));
                int opnvIndex = Array.FindIndex(columns, h => h.Equals("SchuelerOPNV", StringComparison.OrdinalIgnoreCase));
                
                // Check if required columns are found - at minimum we need SchuelerNachname and either Rufname or Vornamen
                if (nachnameIndex == -1)
                    throw new Exception("Erforderliche Spalte 'SchuelerNachname' nicht gefunden");
                if (rufnameIndex == -1 && vornamenIndex == -1)
                    throw new Exception("Erforderliche Spalte 'SchuelerRufname' oder 'SchuelerVornamen' nicht gefunden");
                
                // Use rufname if available, otherwise fall back to vornamen
                int vornameIndex = rufnameIndex != -1 ? rufnameIndex : vornamenIndex;
                
                // Initialize result and count data lines for progress reporting
                var importResult = new ImportResult();
                // The rest of the file is split on any line-break style and blank lines are
                // dropped, so maxStep counts only non-empty data lines.
                var data = reader.ReadToEnd().Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                var maxStep = data.Length;
                double step = 0;

                foreach (var data_line in data)
                {
                    var dataLine = data_line.Split(';').Select(p => p.Trim('"')).ToArray();
                    
                    // A line is used only if it reaches both the last-name and the first-name
                    // column; shorter lines are skipped and report no progress.
                    if (dataLine.Length > Math.Max(nachnameIndex, vornameIndex))
                    {
                        var name = dataLine[nachnameIndex];
                        var vorname = dataLine[vornameIndex];
                        // The class is optional: with no GruppeBezeichnung column, or a line too
                        // short to reach it, the student gets an empty class name.
                        var schoolClassString = gruppenbezeichnungIndex != -1 && dataLine.Length > gruppenbezeichnungIndex ? dataLine[gruppenbezeichnungIndex] : "";
                        
                        //check opnv column (any value --> IsBusChild)
                        Boolean isBusChild = false;
                        string busInfo = null;
                        // Any non-blank SchuelerOPNV value marks the student as a bus child and is
                        // kept unchanged as BusInfo; a blank or missing value leaves false and
                        // null.
                        if (opnvIndex != -1 && dataLine.Length > opnvIndex && !string.IsNullOrWhiteSpace(dataLine[opnvIndex]))
                        {
                            isBusChild = true;
                            busInfo = dataLine[opnvIndex];
                        }
                        
                        // Blank class names are kept on the student but not added to the class
                        // list; non-blank ones are added once each.
                        if (!string.IsNullOrWhiteSpace(schoolClassString) && !(importResult.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassString)))
                            importResult.ImportedSchoolClassNames.Add(new ImportedSchoolClass() { Name = schoolClassString });
                            
                        importResult.ImportedStudents.Add(new ImportedStudent() 
                        { 
                            FirstName = vorname, 
                            LastName = name, 
                            SchoolClassName = schoolClassString,
                            IsBusChild = isBusChild,
                            BusInfo = busInfo
                        });

                        // Each imported line waits 50 ms, so 200 lines take at least 10 seconds.
                        Thread.Sleep(50);
                        progress.Report(++step / maxStep * 100);
                    }
                }
                return importResult;
            }
        }

        public ImportResult ImportXml(ZipArchiveEntry xmlFile, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {
            XElement root;
            using (var xmlStream = xmlFile.Open())
                root = XElement.Load(xmlStream);
            // Each direct child of the root is treated as one student record; count is taken first
            // so progress can be reported as a percentage.
            var personElements = root.Elements();
            var count = personElements.Count();
            var importResult = new ImportResult();
            double step = 0;
            foreach (XElement personElement in personElements)
            {
                //auslesen des Schülers.
                string information="";
                
                //auslesen der Klasse (bzw. Gruppe)
                XElement group = (personElement.Nodes().Single(n => (n as XElement).Name.LocalName == "jahrgangsdatenliste") as XElement).LastNode as XElement;
                var schoolClassString = group.Elements().Single(e => e.Name.LocalName == "gruppenbezeichnung").Value;

                // Unlike the CSV reader, this adds the class name to the list even when it is
                // empty.
                if (!(importResult.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassString)))
                {
                    importResult.ImportedSchoolClassNames.Add(new ImportedSchoolClass() { Name = schoolClassString });
                }


                //auslesen des Schüler-Elementes, darauffolgend Vorname und Nachname
                var studentElement = personElement.Nodes().Single(n => (n as XElement).Name.LocalName == "person") as XElement;
                var firstName = studentElement.Elements().Single(e => e.Name.LocalName == "rufname").Value;
                var lastName = studentElement.Elements().Single(e => e.Name.LocalName == "nachname").Value;

                //lese ggf. das Kontaktemail-Element aus
                var contacts = studentElement.Nodes().SingleOrDefault(n => (n as XElement).Name.LocalName == "kontakte") as XElement;
                if(contacts != null)
                {
                    // The first kontakt with any typ attribute is used, whatever that attribute's
                    // value; its single text child becomes AddInfo.
                    var contactEmail = contacts.Elements().FirstOrDefault(e => e.Name.LocalName == "kontakt" && e.Attribute("typ") != null);
                    if (contactEmail != null)
                    {
                        information = contactEmail.Elements().Single(e => e.Name.LocalName == "text").Value;
                    }
                    
                }

                //--------- building return object ------
                importResult.ImportedStudents.Add(new ImportedStudent() { FirstName = firstName, LastName = lastName, SchoolClassName = schoolClassString, AddInfo = information }); ;
                // With 8 records, each record raises progress by 12.5 percent.
                progress.Report(++step / count * 100);
            }

            return importResult;

        }
    }
}
