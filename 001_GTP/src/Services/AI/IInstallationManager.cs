namespace GTP.Services.AI;

/// <summary>
/// Interface für Installation und Verwaltung von Ollama
/// </summary>
public interface IInstallationManager
{
    /// <summary>
    /// Prüft ob Ollama installiert ist
    /// </summary>
    Task<bool> IsOllamaInstalledAsync();
    
    /// <summary>
    /// Prüft ob Ollama läuft
    /// </summary>
    Task<bool> IsOllamaRunningAsync();
    
    /// <summary>
    /// Prüft ob ein Modell verfügbar ist
    /// </summary>
    Task<bool> IsModelAvailableAsync(string modelName);
    
    /// <summary>
    /// Lädt Ollama herunter
    /// </summary>
    Task<bool> DownloadOllamaAsync(IProgress<InstallationProgress>? progress = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Installiert Ollama
    /// </summary>
    Task<bool> InstallOllamaAsync(string installerPath, IProgress<InstallationProgress>? progress = null);
    
    /// <summary>
    /// Startet Ollama
    /// </summary>
    Task<bool> StartOllamaAsync();
    
    /// <summary>
    /// Stoppt Ollama
    /// </summary>
    Task<bool> StopOllamaAsync();
    
    /// <summary>
    /// Lädt ein Modell herunter
    /// </summary>
    Task<bool> PullModelAsync(string modelName, IProgress<InstallationProgress>? progress = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Lädt ein Modell im Hintergrund vor (Preload)
    /// </summary>
    Task<bool> PreloadModelAsync(string modelName);
    
    /// <summary>
    /// Holt die Ollama-Version
    /// </summary>
    Task<string?> GetOllamaVersionAsync();
    
    /// <summary>
    /// Listet verfügbare Modelle auf
    /// </summary>
    Task<string[]> ListAvailableModelsAsync();
    
    /// <summary>
    /// Prüft die komplette Installation
    /// </summary>
    Task<InstallationStatus> CheckInstallationStatusAsync();
}

/// <summary>
/// Status der Installation
/// </summary>
public class InstallationStatus
{
    /// <summary>
    /// Ollama ist installiert?
    /// </summary>
    public bool OllamaInstalled { get; set; }
    
    /// <summary>
    /// Ollama läuft?
    /// </summary>
    public bool OllamaRunning { get; set; }
    
    /// <summary>
    /// Modell verfügbar?
    /// </summary>
    public bool ModelAvailable { get; set; }
    
    /// <summary>
    /// Ollama-Version
    /// </summary>
    public string? OllamaVersion { get; set; }
    
    /// <summary>
    /// Verfügbare Modelle
    /// </summary>
    public string[] AvailableModels { get; set; } = null!;
    
    /// <summary>
    /// Installation abgeschlossen und funktionsfähig?
    /// </summary>
    public bool ReadyToUse { get; set; }
    
    /// <summary>
    /// Status-Nachricht
    /// </summary>
    public string StatusMessage { get; set; } = null!;
}
