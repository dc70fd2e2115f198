/*
 * Reads a semicolon- or comma-separated student list into an ImportResult. The file is decoded by
 * ReadLines, and its first non-blank line is taken as the header. Columns are located by their
 * header text, so their order in the file does not matter. Each later line becomes one
 * ImportedStudent, and its class name is collected once into ImportedSchoolClassNames. Only the
 * file extension and the two name columns are checked; every other column is optional.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GTP.Entities;
using GTP.Helpers;

namespace GTP.Import
{
    /// <summary>
    /// Importer für den CSV-Export der Schülerliste aus SchoolSH: Kopfzeile, danach ein Schüler je
    /// Zeile, getrennt durch ';' (oder ','). Die Spalten werden über ihre Überschrift gefunden
    /// (Nachname/Name, Vorname/Rufname, Klasse, Geburtsdatum, Straße, PLZ, Ort und alle E-Mail-Spalten).
    /// </summary>
    public class SchoolShImporter : IImporter
    {
        public ImportResult Import(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {
            // Only the extension is checked here; the content is validated by the header checks
            // below.
            if (!path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Es liegt ein falsches Datenformat vor");
            }

            // Blank lines are dropped first, so lines[0] is the first non-blank line and blank
            // rows never count toward progress.
            var lines = ReadLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            if (lines.Count == 0)
            {
                throw new Exception("CSV-Datei ist leer oder hat keine Header-Zeile");
            }

            // The header decides the delimiter, and a tie goes to ';'. For example,
            // "Name;Vorname;Klasse" has 2 semicolons and no commas, so ';' is used; a header with
            // neither character also gets ';'.
            var delimiter = lines[0].Count(c => c == ';') >= lines[0].Count(c => c == ',') ? ';' : ',';
            var headers = Split(lines[0], delimiter);

            // FindHeader returns -1 when no candidate matches. Only the last-name and first-name
            // columns are required; the other indexes may stay -1, and Get then yields "".
            int lastNameIndex = DanisImporter.FindHeader(headers, "Nachname", "Familienname", "Name", "SchuelerNachname");
            int firstNameIndex = DanisImporter.FindHeader(headers, "Rufname", "Vorname", "Vornamen", "SchuelerRufname", "SchuelerVorname");
            if (lastNameIndex == -1)
            {
                throw new Exception("Erforderliche Spalte 'Nachname' bzw. 'Name' nicht gefunden");
            }
            if (firstNameIndex == -1)
            {
                throw new Exception("Erforderliche Spalte 'Vorname' bzw. 'Rufname' nicht gefunden");
            }
            int classIndex = DanisImporter.FindHeader(headers, "Klasse", "Klassenbezeichnung", "Lerngruppe");
            int birthDateIndex = DanisImporter.FindHeader(headers, "Geburtsdatum", "Geboren", "Geburtstag");
            int streetIndex = DanisImporter.FindHeader(headers, "Straße", "Strasse", "Anschrift");
            int zipIndex = DanisImporter.FindHeader(headers, "PLZ", "Postleitzahl");
            int cityIndex = DanisImporter.FindHeader(headers, "Ort", "Wohnort");

            var importResult = new ImportResult();
            double count = 0;
            var max = lines.Count - 1;
            foreach (var line in lines.Skip(1))
            {
                var columns = Split(line, delimiter);
                var lastName = Get(columns, lastNameIndex);
                var firstName = Get(columns, firstNameIndex);
                // A row is kept when at least one of the two names is non-empty; rows with neither
                // are skipped but still advance progress.
                if (lastName.Length > 0 || firstName.Length > 0)
                {
                    var schoolClassString = Get(columns, classIndex);
                    // Class names are collected once each, compared with exact, case-sensitive
                    // equality, in the order they first appear; an empty class cell adds nothing.
                    if (schoolClassString.Length > 0 && !importResult.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassString))
                    {
                        importResult.ImportedSchoolClassNames.Add(new ImportedSchoolClass { Name = schoolClassString });
                    }

                    // The e-mail text may be empty, and an empty result is stored as null.
                    var email = DanisEmailColumns.CollectJoined(headers, columns);
                    importResult.ImportedStudents.Add(new ImportedStudent
                    {
                        FirstName = firstName,
                        LastName = lastName,
                        SchoolClassName = schoolClassString,
                        BirthDate = DateTime.TryParseExact(Get(columns, birthDateIndex), new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd" },
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var birthDate) ? birthDate : null,
                        Street = Get(columns, streetIndex),
                        ZipCode = Get(columns, zipIndex),
                        City = Get(columns, cityIndex),
                        Email = email.Length > 0 ? email : null
                    });
                }
                // The header is excluded from max, so the last data line reports 100. With one
                // header and 3 data lines, the reports are 33.3, 66.7 and 100.
                progress.Report(++count / max * 100);
            }
            return importResult;
        }

        /// <summary>
        /// UTF-8 when the file is valid UTF-8 (with or without BOM), else Windows-1252.
        /// </summary>
        private static string[] ReadLines(string path)
        {
            var bytes = File.ReadAllBytes(path);
            string text;
            try
            {
                // The decoder is created to throw on invalid bytes, which is what sends non-UTF-8
                // files to the fallback. GetString keeps a leading BOM, so it is trimmed here;
                // otherwise the first header would not match.
                text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException)
            {
                // Code page 1252 is not available on .NET without registering the code-pages
                // provider first.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                text = Encoding.GetEncoding(1252).GetString(bytes);
            }
            // Splits on CRLF or LF, so a trailing CR never ends up in the last field.
            return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Each field is trimmed of whitespace, then surrounding quotes, then whitespace again, so
        /// ' "Müller" ' becomes Müller.
        /// </summary>
        private static string[] Split(string line, char delimiter)
            => line.Split(delimiter).Select(c => c.Trim().Trim('"').Trim()).ToArray();

        /// <summary>
        /// A missing column (index -1) and a short row both give "" instead of throwing.
        /// </summary>
        private static string Get(string[] columns, int index)
            => index >= 0 && index < columns.Length ? columns[index] : "";
    }
}
