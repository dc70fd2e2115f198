/*
 * Builds an ImportResult of students and distinct class names from a school-administration export,
 * given either as a semicolon-separated .csv file or as a ZIP that holds exactly one .csv or .xml
 * entry. Import only chooses the path: ImportCsvStream locates columns by header name through
 * FindHeader and reads each line, while ImportXml walks one XML element per student. Both paths
 * attach e-mail addresses, collected from CSV columns by DanisEmailColumns or from XML descendants
 * by ExtractXmlEmails, and they report progress as a percentage of entries processed.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using GTP.Entities;
using Serilog;
using System.IO.Compression;
using System.Xml.Linq;
using GTP.Helpers;

namespace GTP.Import;

public class DanisImporter : IImporter
{
    /// <summary>
    /// Any path that does not end in ".csv" in any letter case is opened as a ZIP archive.
    /// </summary>
    public ImportResult Import(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
    {
        // Prüfen, ob die Datei CSV oder ZIP ist
        if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            using var fileStream = File.OpenRead(path);
            return ImportCsvStream(fileStream, progress);
        }

        // ZIP-Datei verarbeiten
        using var archive = ZipFile.OpenRead(path);
        // Single throws unless the archive holds exactly one entry, so a ZIP with two files is
        // rejected before its contents are inspected.
        var fileEntry = archive.Entries.Single();
        // The entry name is tested for the "xml" or "csv" ending without the dot; an entry with
        // any other ending leads to the exception below.
        if (fileEntry.FullName.ToLower().EndsWith("xml"))
        {
            return ImportXml(fileEntry, students, schoolClasses, progress);
        }
        else if (fileEntry.FullName.ToLower().EndsWith("csv"))
        {
            using var stream = fileEntry.Open();
            return ImportCsvStream(stream, progress);
        }

        throw new Exception("Unbekanntes Dateiformat (.csv und .xml wird unterstützt)");
    }

    private ImportResult ImportCsvStream(Stream stream, IProgress<double> progress)
    {
        // The reader detects the encoding from a byte order mark; the TrimStart below also removes
        // a leading U+FEFF if it is still present in the header text.
        using var reader = new StreamReader(stream, true);
        var headerLine = reader.ReadLine();
        if (string.IsNullOrEmpty(headerLine))
        {
            throw new Exception("CSV-Datei ist leer oder hat keine Header-Zeile");
        }

        // Aktualisierte und erweiterte Spaltenbezeichnungen basierend auf der CSV-Datei
        var headers = headerLine.TrimStart('\uFEFF').Split(';').Select(h => h.Trim().Trim('"')).ToArray();

        // Erstelle Listen für verschiedene Varianten der Spaltenbezeichnungen
        int classNameIndex = FindHeader(headers, "SchuelerNachname", "Nachname", "SchülerNachname");
        int firstNameIndex = FindHeader(headers, "SchuelerRufname", "Vorname", "Rufname", "SchülerRufname");
        // If no Rufname-style header exists, the Vornamen-style headers are tried instead, so
        // either column can supply the first name.
        if (firstNameIndex == -1) firstNameIndex = FindHeader(headers, "SchuelerVornamen", "Vornamen", "SchülerVornamen");
        // Class and bus columns are optional; -1 marks a missing one and is checked again for each
        // line.
        int schoolClassIndex = FindHeader(headers, "GruppeBezeichnung", "Klasse", "Klassenbezeichnung");
        int busInfoIndex = FindHeader(headers, "SchuelerOPNV", "OPNV", "SchülerOPNV");

        // Sprache/Förderbedarf explizit nicht einlesen

        // Prüfe, ob die wichtigsten Felder vorhanden sind
        if (classNameIndex == -1)
        {
            throw new Exception("Erforderliche Spalte 'SchuelerNachname' bzw. 'Nachname' nicht gefunden");
        }

        if (firstNameIndex == -1)
        { 
            throw new Exception("Erforderliche Spalte 'SchuelerRufname'/'Vorname' oder 'SchuelerVornamen' nicht gefunden");
        }

        ImportResult importResult = new ImportResult();

        // The rest of the stream is read at once and split on CRLF or LF, and blank lines are
        // dropped, so max counts only non-empty data lines.
        var dataLines = reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        var count = 0.0;
        var max = dataLines.Length;

        foreach (var line in dataLines)
        {
            var columns = line.Split(';').Select(c => c.Trim().Trim('"')).ToArray();

            // Prüft, ob genügend Spalten vorhanden sind, um auf die benötigte Spalte zuzugreifen,
            // und ob alle erforderlichen Felder vorhanden sind
            if (columns.Length > Math.Max(classNameIndex, firstNameIndex))
            {
                // A line is used only when it has more fields than the higher of the surname and
                // first-name indices: with indices 2 and 5, a line needs at least 6 fields, and
                // shorter lines are skipped without a progress report.
                var lastName = columns[classNameIndex];
                var firstName = columns[firstNameIndex];

                // Klassenbezeichnung ist jetzt optional
                var schoolClassString = schoolClassIndex != -1 && columns.Length > schoolClassIndex 
                    ? columns[schoolClassIndex] 
                    : "";
                
                bool isBusChild = false;
                string busInfo = null;

                // Prüfen, ob ein Bus-Info-Wert vorhanden ist
                if (busInfoIndex != -1 && columns.Length > busInfoIndex && !String.IsNullOrWhiteSpace(columns[busInfoIndex]))
                {
                    // Any non-blank value in the bus column marks the student as a bus child and
                    // keeps the raw text as BusInfo.
                    isBusChild = true;
                    busInfo = columns[busInfoIndex];
                }

                //Sprache: explizit nicht einlesen

                //Förderschulzeichen: ignorieren bei DANIS

                // Get email(s) – merge all candidate columns (dedup) for consent auto-match and parent app
                var email = DanisEmailColumns.CollectJoined(headers, columns);

                // Create ImportedStudent regardless of which columns are filled
                if (!string.IsNullOrWhiteSpace(schoolClassString) && !importResult.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassString))
                {
                    importResult.ImportedSchoolClassNames.Add(new ImportedSchoolClass { Name = schoolClassString });
                }
                // Unlike the workbook importer, this path does not reject blank names; whatever
                // text sits in the name columns is stored as it is.
                importResult.ImportedStudents.Add(new ImportedStudent { FirstName = firstName, LastName = lastName, SchoolClassName = schoolClassString, IsBusChild = isBusChild, BusInfo = busInfo, Email = email });
                Thread.Sleep(50);

                // count is incremented before the division, so the first accepted line of 4
                // reports 25.
                var p = ++count / max * 100;
                progress.Report(p);
            }
        }

        return importResult;
    }

    // Helper to find header by candidate names
    internal static int FindHeader(string[] headers, params string[] candidates)
    {
        // Candidates are tried in the order they are given, and the first candidate that matches
        // any header wins, so a column matching an earlier candidate is chosen even if it comes
        // later in the file. Both sides pass through DanisEmailColumns.NormalizeHeader before the
        // comparison; the result is the zero-based header index, or -1 if nothing matches.
        foreach (var candidate in candidates)
        {
            var want = DanisEmailColumns.NormalizeHeader(candidate);
            var idx = Array.FindIndex(headers, h => DanisEmailColumns.NormalizeHeader(h) == want);
            if (idx >= 0) return idx;
        }

        return -1;
    }




    /// <summary>
    /// Treats every child element of the XML root as one student. The class name comes from the
    /// last node of that student's "jahrgangsdatenliste", and the names and contacts come from its
    /// "person" element.
    /// </summary>
    public ImportResult ImportXml(ZipArchiveEntry xmlFile, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
    {
        var xmlDoc = XElement.Load(xmlFile.Open());
        var list = xmlDoc.Elements();
        var max = list.Count();

        ImportResult importResult = new ImportResult();

        var count = 0.0;
        foreach (var element in list)
        {
            string addInfo = "";




            // Single throws unless exactly one child is named "jahrgangsdatenliste"; its last node
            // must be an element, and that element must contain exactly one "gruppenbezeichnung".
            var elementPerson = (element.Nodes().Single(n => (n as XElement).Name.LocalName == "jahrgangsdatenliste") as XElement).LastNode as XElement;
            var schoolClassString = elementPerson.Elements().Single(e => e.Name.LocalName == "gruppenbezeichnung").Value;


            // Unlike the CSV path, this adds the class name even when it is empty.
            if (!importResult.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassString))
            {
                importResult.ImportedSchoolClassNames.Add(new ImportedSchoolClass { Name = schoolClassString }); //verarbeiteten Namen hinzufügen
            }
            var elementPerson2 = element.Nodes().Single(n => (n as XElement).Name.LocalName == "person") as XElement;
            var firstName = elementPerson2.Elements().Single(e => e.Name.LocalName == "rufname").Value;
            var lastName = elementPerson2.Elements().Single(e => e.Name.LocalName == "nachname").Value;
            // "kontakte" is optional; when it is absent, AddInfo stays an empty string.
            var kontakte = elementPerson2.Nodes().SingleOrDefault(n => (n as XElement).Name.LocalName == "kontakte") as XElement;
            if (kontakte != null)
            {
                // Only the first "kontakt" that has a "typ" attribute is used, and it must contain
                // exactly one "text" child. If that contact is a mail type, its text can end up in
                // both AddInfo and Email.
                var erster = kontakte.Elements().FirstOrDefault(e => e.Name.LocalName == "kontakt" && e.Attribute("typ") != null);
                if (erster != null)
                    addInfo = erster.Elements().Single(e => e.Name.LocalName == "text").Value;
            }

            var email = ExtractXmlEmails(elementPerson2);

            importResult.ImportedStudents.Add(new ImportedStudent { FirstName = firstName, LastName = lastName, SchoolClassName = schoolClassString, AddInfo = addInfo, Email = email });

            var p = ++count / max * 100;
            progress.Report(p);
        }

        return importResult;
    }

    /// <summary>
    /// Scans every descendant of the person element, at any depth, for e-mail-like elements and for
    /// mail-typed contacts. Only trimmed values that contain "@" are kept, in document order, and
    /// ParentEmailHelper.Join combines them into one string.
    /// </summary>
    private static string ExtractXmlEmails(XElement elementPerson)
    {
        var values = new List<string>();
        // Typical Danis XML may include "email" tags or contact values.
        foreach (var descendant in elementPerson.Descendants())
        {
            var name = descendant.Name.LocalName.ToLowerInvariant();
            if (name == "email" || name == "e-mail" || name == "mail")
            {
                var txt = (descendant.Value ?? "").Trim();
                if (txt.Contains("@"))
                    values.Add(txt);
            }
            else if (name == "kontakt")
            {
                // Sometimes contact elements have typ attribute indicating email
                var typ = descendant.Attribute("typ")?.Value?.ToLowerInvariant();
                // The typ attribute is lowercased first, so "E-Mail" and "email" both match
                // through the "mail" substring.
                if (typ != null && (typ.Contains("mail") || typ.Contains("email")))
                {
                    // The contact's "text" child is preferred; if there is none, the whole
                    // contact's text content is used.
                    var txt = (descendant.Elements().FirstOrDefault(e => e.Name.LocalName == "text")?.Value ?? descendant.Value ?? "").Trim();
                    if (txt.Contains("@"))
                        values.Add(txt);
                }
            }
        }

        return ParentEmailHelper.Join(values);
    }
}
