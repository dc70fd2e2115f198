using System.Text;

namespace GTP.Helpers
{
    /// <summary>
    /// Column handling for DaNiS CSV lists: header names are compared in a normalised form, and every
    /// column whose header names an e-mail address contributes to the child's e-mail field.
    /// </summary>
    public static class DanisEmailColumns
    {
        /// <summary>
        /// Lower case without BOM, quotes, blanks, '-', '_' or '.', with umlauts written out:
        /// "Schüler E-Mail" and "SchuelerEMail" both give "schueleremail".
        /// </summary>
        public static string NormalizeHeader(string? header)
        {
            if (string.IsNullOrEmpty(header))
                return string.Empty;

            var text = header.Trim().TrimStart('\uFEFF').Trim('"').ToLowerInvariant();
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                switch (c)
                {
                    case 'ä': sb.Append("ae"); break;
                    case 'ö': sb.Append("oe"); break;
                    case 'ü': sb.Append("ue"); break;
                    case 'ß': sb.Append("ss"); break;
                    default:
                        if (char.IsLetterOrDigit(c))
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// True for headers such as "SchuelerEMail", "Erz1 E-Mail" or "Mail".
        /// </summary>
        private static bool IsEmailHeader(string? header) => NormalizeHeader(header).Contains("mail");

        /// <summary>
        /// Joins the addresses of all e-mail columns of one row (each address once).
        /// </summary>
        public static string CollectJoined(string[] headers, string[] columns)
        {
            var addresses = new List<string>();
            for (int i = 0; i < headers.Length && i < columns.Length; i++)
            {
                if (IsEmailHeader(headers[i]) && columns[i].Contains('@'))
                    addresses.Add(columns[i]);
            }
            return ParentEmailHelper.Join(addresses);
        }
    }
}
