namespace GTP.Services;

/// <summary>
/// Finds the user manual (embedded, local or online).
/// </summary>
public interface IManualService
{
    string GetManualUrl();
    bool IsLocalManualAvailable();
    int? ExtractVersionFromFileName(string fileName);
}
