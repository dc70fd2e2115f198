namespace GTP.Services;

/// <summary>
/// Checks a file for a teacher's personnel record: only PDF, otherwise the rules of
/// DocumentFileValidator (not empty, at most 10 MB, content starts like a PDF).
/// </summary>
public static class TeacherDocumentFileValidator
{
    public static bool TryValidate(string fileName, byte[] content, out string errorMessage)
    {
        if (!string.Equals(Path.GetExtension(fileName), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = "Für die Personalakte sind nur PDF-Dateien erlaubt.";
            return false;
        }

        return DocumentFileValidator.TryValidate(fileName, content, out _, out errorMessage);
    }
}
