/*
 * Maps an extension through a case-insensitive allowlist to a content type, then TryValidate
 * checks in a fixed order: allowed type, non-empty, at most 10 MB, and for PDF, PNG and JPEG that
 * the first bytes match the expected signature. The first failing check returns false with a
 * user-facing message; later checks are not reached. FormatSize renders byte counts for the size
 * message. OpenFileDialogFilter and the dictionary list the same six extensions and must be
 * changed together.
 */
using System.IO;

namespace GTP.Services
{
    /// <summary>
    /// Validates uploaded documents. Extension, size and file magic bytes are
    /// checked. Office documents (DOCX/XLSX) are validated via their extension only.
    /// </summary>
    public static class DocumentFileValidator
    {
        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes; a file of exactly this size passes because the
        /// check below uses "&gt;".
        /// </summary>
        public const long MaxFileSizeBytes = 10L * 1024 * 1024;

        public const string OpenFileDialogFilter =
            "Dokumente (*.pdf, *.png, *.jpg, *.jpeg, *.docx, *.xlsx)|*.pdf;*.png;*.jpg;*.jpeg;*.docx;*.xlsx";

        /// <summary>
        /// OrdinalIgnoreCase lets ".PDF" or ".Jpg" resolve to the same entries as the lowercase
        /// keys.
        /// </summary>
        private static readonly Dictionary<string, string> ContentTypesByExtension =
            new(StringComparer.OrdinalIgnoreCase)
            {
                [".pdf"]  = "application/pdf",
                [".png"]  = "image/png",
                [".jpg"]  = "image/jpeg",
                [".jpeg"] = "image/jpeg",
                [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            };

        /// <summary>Content type for an allowed extension, or null for forbidden ones.</summary>
        public static string GetContentTypeForExtension(string extension)
        {
            // The null test is needed because Dictionary.TryGetValue throws on a null key; a name
            // without an extension yields an empty string, which is simply not found.
            return extension != null && ContentTypesByExtension.TryGetValue(extension, out var contentType)
                ? contentType
                : null;
        }

        /// <summary>
        /// Validates file name, size and magic bytes. On failure errorMessage
        /// contains a user-facing explanation; on success contentType is filled.
        /// </summary>
        public static bool TryValidate(string fileName, byte[] content, out string contentType, out string errorMessage)
        {
            // Both out parameters must be assigned on every path, including the early returns.
            contentType = null;
            errorMessage = null;

            var extension = Path.GetExtension(fileName);
            // contentType keeps the looked-up value even when a later check fails, so callers
            // should rely on it only when true is returned.
            contentType = GetContentTypeForExtension(extension);
            if (contentType == null)
            {
                errorMessage =
                    "Dieser Dateityp ist nicht erlaubt.\n\n" +
                    "Erlaubt sind ausschließlich: PDF, PNG, JPG/JPEG, DOCX und XLSX.";
                return false;
            }

            if (content == null || content.Length == 0)
            {
                errorMessage = "Die Datei ist leer und kann nicht abgelegt werden.";
                return false;
            }

            // Example: 12,582,912 bytes fails here and the message shows "12 MB".
            if (content.Length > MaxFileSizeBytes)
            {
                errorMessage =
                    $"Die Datei ist zu groß ({FormatSize(content.Length)}).\n\n" +
                    "Maximal erlaubt sind 10 MB pro Datei.";
                return false;
            }

            // extension is non-null here because a null extension would already have failed the
            // content-type lookup.
            if (!HasValidMagicBytes(extension, content))
            {
                errorMessage =
                    "Der Datei-Inhalt passt nicht zur Datei-Endung.\n\n" +
                    "Bitte prüfen Sie, ob die Datei beschädigt oder umbenannt wurde.";
                return false;
            }

            return true;
        }

        private static bool HasValidMagicBytes(string extension, byte[] content)
        {
            // Lowercasing is required because the switch compares case-sensitively; without it
            // ".JPG" would fall to the default and skip the signature check.
            switch (extension.ToLowerInvariant())
            {
                case ".pdf":  return StartsWith(content, [0x25, 0x50, 0x44, 0x46]);          // %PDF
                case ".png":  return StartsWith(content, [0x89, 0x50, 0x4E, 0x47]);          // .PNG
                case ".jpg":
                case ".jpeg": return StartsWith(content, [0xFF, 0xD8, 0xFF]);
                default:      return true; // DOCX/XLSX: extension whitelisted
            }
        }

        private static bool StartsWith(byte[] content, byte[] prefix)
        {
            // A file shorter than the signature, such as a 2-byte ".jpg", fails here instead of
            // reading past the array.
            if (content.Length < prefix.Length)
            {
                return false;
            }
            for (var i = 0; i < prefix.Length; i++)
            {
                if (content[i] != prefix[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static string FormatSize(long bytes)
        {
            // Examples: 1,572,864 bytes gives "1.5 MB", 1,536 gives "1.5 KB", 2,097,152 gives "2
            // MB" because "0.#" drops a zero decimal; the separator follows the current culture.
            if (bytes >= 1024 * 1024)
            {
                return $"{bytes / (1024.0 * 1024.0):0.#} MB";
            }
            if (bytes >= 1024)
            {
                return $"{bytes / 1024.0:0.#} KB";
            }
            return $"{bytes} Bytes";
        }
    }
}
