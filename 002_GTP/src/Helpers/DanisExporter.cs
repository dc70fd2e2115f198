using System.Text;

namespace GTP.Helpers
{
    /// <summary>
    /// Writes children as a DaNiS list (CSV, ';', UTF-8 with BOM, CRLF), the format the DaNiS
    /// importer reads back: SchuelerNachname, SchuelerRufname, GruppeBezeichnung and an e-mail column.
    /// </summary>
    public static class DanisExporter
    {
        /// <summary>One child of the export; every field defaults to empty text.</summary>
        public class Row
        {
            public string ForeignKey { get; set; } = "";
            public string FirstName { get; set; } = "";
            public string LastName { get; set; } = "";
            public string ClassName { get; set; } = "";
            public string Email { get; set; } = "";
            public string ClassTeacher1Acronym { get; set; } = "";
            public string ClassTeacher1FirstName { get; set; } = "";
            public string ClassTeacher1LastName { get; set; } = "";
        }

        private static readonly string[] Headers =
        {
            "SchuelerIdentNummer", "SchuelerNachname", "SchuelerRufname", "GruppeBezeichnung", "SchuelerEMail",
            "Klassenlehrer1Kuerzel", "Klassenlehrer1Vorname", "Klassenlehrer1Nachname"
        };

        public static byte[] BuildCsvBytes(IEnumerable<Row> rows)
        {
            var sb = new StringBuilder();
            sb.Append(string.Join(";", Headers)).Append("\r\n");
            foreach (var r in rows)
            {
                var fields = new[]
                {
                    r.ForeignKey, r.LastName, r.FirstName, r.ClassName, r.Email,
                    r.ClassTeacher1Acronym, r.ClassTeacher1FirstName, r.ClassTeacher1LastName
                };
                sb.Append(string.Join(";", fields.Select(Escape))).Append("\r\n");
            }

            var encoding = new UTF8Encoding(true);
            return encoding.GetPreamble().Concat(encoding.GetBytes(sb.ToString())).ToArray();
        }

        /// <summary>
        /// "Nachname, Vorname" or "Vorname(n) Nachname"; a single word is the last name. Without a
        /// full name the teacher's Name (acronym) stands as last name.
        /// </summary>
        public static void SplitTeacherName(string? fullName, string? name, out string firstName, out string lastName)
        {
            var full = fullName?.Trim() ?? "";
            if (full.Length == 0)
            {
                firstName = "";
                lastName = name?.Trim() ?? "";
                return;
            }

            var comma = full.IndexOf(',');
            if (comma >= 0)
            {
                lastName = full.Substring(0, comma).Trim();
                firstName = full.Substring(comma + 1).Trim();
                return;
            }

            var parts = full.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            lastName = parts[^1];
            firstName = string.Join(" ", parts.Take(parts.Length - 1));
        }

        /// <summary>
        /// The list is read line by line and split at every ';', so a value keeps neither line
        /// breaks (they become blanks) nor ';' (it becomes ',', which also separates e-mail addresses).
        /// </summary>
        private static string Escape(string? value)
            => (value ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace(';', ',');
    }
}
