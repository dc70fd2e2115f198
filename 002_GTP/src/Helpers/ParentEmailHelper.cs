using System.Text.RegularExpressions;

namespace GTP.Helpers
{
    /// <summary>
    /// A child's e-mail field may hold several parent addresses, separated by ';' (',' is accepted
    /// when reading). These helpers split, check and join such fields.
    /// </summary>
    public static class ParentEmailHelper
    {
        public const string Separator = "; ";

        private static readonly Regex ValidAddress = new(@"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,]+$", RegexOptions.Compiled);

        /// <summary>
        /// All addresses in the field, trimmed, in their order; empty parts are dropped.
        /// </summary>
        public static List<string> Parse(string? emailField)
        {
            if (string.IsNullOrWhiteSpace(emailField))
                return new List<string>();

            return emailField
                .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
        }

        /// <summary>
        /// The well-formed addresses of the field, each once (ignoring case).
        /// </summary>
        public static List<string> ParseValid(string? emailField)
            => Parse(emailField).Where(IsValid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        public static bool HasAnyValid(string? emailField) => Parse(emailField).Any(IsValid);

        /// <summary>
        /// The first stored address, or null when the field is empty.
        /// </summary>
        public static string? Primary(string? emailField) => Parse(emailField).FirstOrDefault();

        /// <summary>
        /// Joins addresses into one field value; each address appears once (ignoring case).
        /// </summary>
        public static string Join(IEnumerable<string?> addresses)
            => string.Join(Separator, addresses
                .SelectMany(a => Parse(a))
                .Distinct(StringComparer.OrdinalIgnoreCase));

        private static bool IsValid(string address) => ValidAddress.IsMatch(address);
    }
}
