using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using GTP.Config;

namespace GTP.Services;

/// <summary>
/// Service für die Verwaltung und den Zugriff auf das Ganztags-Planer Handbuch.
/// </summary>
public class ManualService : IManualService
{
    private readonly IConfigurationService _configurationService;
    /// <summary>
    /// The single capture group is the integer version. Example: "Handbuch_V12.pdf" gives 12;
    /// unanchored, so "xHandbuch_V3.pdf.pdf" also matches.
    /// </summary>
    private const string MANUAL_FILE_PATTERN = @"Handbuch_V(\d+)\.pdf";

    public ManualService(IConfigurationService configurationService)
    {
        _configurationService = configurationService;
    }

    /// <summary>
    /// Gibt die URL zum Handbuch zurück (lokal eingebettet oder online).
    /// </summary>
    /// <returns>Die URL zum Handbuch</returns>
    public string GetManualUrl()
    {
        try
        {
            // Prüfe zuerst das eingebettete Handbuch (für Single-File-Bundle)
            var embeddedManualPath = GetEmbeddedManualPath();
            // The embedded copy always wins over any Handbuch_V*.pdf in the application directory.
            if (!string.IsNullOrEmpty(embeddedManualPath))
            {
                return embeddedManualPath;
            }

            // Fallback: Suche nach lokalem Handbuch im Anwendungsverzeichnis
            var appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Location can be empty in a single-file bundle, so the directory can be empty and the
            // search is skipped.
            if (string.IsNullOrEmpty(appDirectory))
            {
                return _configurationService.Configuration.OnlineManualUrl;
            }

            // Suche nach PDF-Dateien im Anwendungsverzeichnis
            var manualFiles = Directory.GetFiles(appDirectory, "Handbuch_V*.pdf", SearchOption.TopDirectoryOnly);

            if (manualFiles.Length == 0)
            {
                return _configurationService.Configuration.OnlineManualUrl;
            }

            // Verwende die neueste Version
            var newestFile = GetNewestManualFile(manualFiles);
            // Null when no matched file yields a parseable version, for example a number too large
            // for int; that case falls through to the online address.
            if (newestFile != null)
            {
                return new System.Uri(newestFile).AbsoluteUri;
            }
        }
        catch (Exception)
        {
        }

        // Fallback: Online-URL aus der Konfiguration
        return _configurationService.Configuration.OnlineManualUrl;
    }

    /// <summary>
    /// Prüft, ob ein lokales Handbuch verfügbar ist.
    /// </summary>
    /// <returns>True, wenn ein lokales Handbuch gefunden wurde</returns>
    public bool IsLocalManualAvailable()
    {
        try
        {
            var appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (string.IsNullOrEmpty(appDirectory))
            {
                return false;
            }

            // Checks only the directory and ignores the embedded resource, so this can return
            // false while GetManualUrl still returns a local file.
            var manualFiles = Directory.GetFiles(appDirectory, "Handbuch_V*.pdf", SearchOption.TopDirectoryOnly);
            return manualFiles.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Extrahiert die Versionsnummer aus dem Dateinamen.
    /// </summary>
    /// <param name="fileName">Der Dateiname</param>
    /// <returns>Die extrahierte Versionsnummer oder null</returns>
    public int? ExtractVersionFromFileName(string fileName)
    {
        try
        {
            var match = Regex.Match(Path.GetFileName(fileName), MANUAL_FILE_PATTERN);
            // TryParse fails on digit strings beyond int range, and those files are treated as
            // having no version.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var version))
            {
                return version;
            }
        }
        catch
        {
            // Ignoriere Fehler bei der Versionsextraktion
        }

        return null;
    }

    /// <summary>
    /// Gibt den Pfad zum eingebetteten Handbuch zurück, falls verfügbar.
    /// Bei eingebetteten Ressourcen wird die Datei zuerst in ein temporäres Verzeichnis extrahiert.
    /// </summary>
    /// <returns>Der Pfad zum eingebetteten Handbuch oder null, falls nicht verfügbar</returns>
    private string? GetEmbeddedManualPath()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var embeddedResourceName = "GTP.pdf.Handbuch_V2.pdf";

            // Prüfe, ob die eingebettete Ressource existiert
            using var stream = assembly.GetManifestResourceStream(embeddedResourceName);
            if (stream == null)
            {
                return null;
            }

            // Extrahiere die eingebettete Datei in ein temporäres Verzeichnis
            var tempPath = Path.GetTempPath();
            // A fixed name means all instances share one extracted file in Temp.
            var manualFileName = "GTP_Handbuch_V2.pdf"; // Einheitlicher Name
            var targetFilePath = Path.Combine(tempPath, manualFileName);

            // Prüfe, ob die Datei bereits existiert und aktuell ist
            if (File.Exists(targetFilePath))
            {
                var existingFileInfo = new FileInfo(targetFilePath);
                var assemblyLocation = Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(assemblyLocation))
                {
                    assemblyLocation = Environment.ProcessPath;
                }
                var assemblyFileInfo = string.IsNullOrEmpty(assemblyLocation) ? null : new FileInfo(assemblyLocation);

                // Vergleiche die Änderungszeit (Timestamp der Assembly als Proxy)
                if (assemblyFileInfo != null && existingFileInfo.LastWriteTime >= assemblyFileInfo.LastWriteTime)
                {
                    return new Uri(targetFilePath).AbsoluteUri; // Datei ist aktuell
                }
            }

            // Extrahiere die Datei aus der Assembly
            using var fileStream = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write);
            stream.CopyTo(fileStream);

            return new Uri(targetFilePath).AbsoluteUri;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Findet die neueste Version des Handbuchs basierend auf der Versionsnummer im Dateinamen.
    /// </summary>
    /// <param name="manualFiles">Array der verfügbaren Handbuch-Dateien</param>
    /// <returns>Der Pfad zur neuesten Version oder null</returns>
    private string? GetNewestManualFile(string[] manualFiles)
    {
        string? newestFile = null;
        // Starting at -1 lets version 0 still be chosen. Example: V1, V3, V2 choose V3; with equal
        // versions the first file in the array wins.
        var highestVersion = -1;

        foreach (var file in manualFiles)
        {
            var version = ExtractVersionFromFileName(file);
            if (version.HasValue && version.Value > highestVersion)
            {
                highestVersion = version.Value;
                newestFile = file;
            }
        }

        return newestFile;
    }
}
