#nullable enable
using System;

namespace GTP.Services.AI;

/// <summary>
/// Interface für den ChatBot-Service
/// </summary>
public interface IChatBotService
{
    /// <summary>
    /// Aktueller Status des ChatBots
    /// </summary>
    ChatBotStatus Status { get; }
    
    /// <summary>
    /// Prüft Ollama und wählt ein installiertes Modell
    /// </summary>
    Task InitializeAsync();
    
    /// <summary>
    /// Prüft, ob der ChatBot bereit und Ollama erreichbar ist
    /// </summary>
    Task<bool> IsAvailableAsync();
    
    /// <summary>
    /// Prüft, ob das gewählte Modell bereits im Speicher geladen ist
    /// </summary>
    Task<bool> IsModelLoadedAsync();
    
    /// <summary>
    /// Wechselt das verwendete Modell
    /// </summary>
    Task SetModelAsync(string modelName);
    
    /// <summary>
    /// Beantwortet eine Frage mit Kontext und bisherigem Verlauf; progress erhält den Zwischenstand der Antwort
    /// </summary>
    Task<string> ProcessQueryAsync(string userQuery, ChatContext context, List<GTP.Models.ChatMessage>? conversationHistory = null, IProgress<string>? progress = null);
    
    /// <summary>
    /// Event für Status-Änderungen
    /// </summary>
    event EventHandler<ChatBotStatusChangedEventArgs>? StatusChanged;
}

/// <summary>
/// Status des ChatBot
/// </summary>
public enum ChatBotStatus
{
    /// <summary>ChatBot wurde noch nicht initialisiert</summary>
    NotInitialized,
    
    /// <summary>ChatBot wird initialisiert</summary>
    Initializing,
    
    /// <summary>ChatBot ist nicht installiert</summary>
    NotInstalled,
    
    /// <summary>ChatBot wird installiert</summary>
    Installing,
    
    /// <summary>ChatBot ist bereit</summary>
    Ready,
    
    /// <summary>ChatBot ist offline (Ollama nicht erreichbar)</summary>
    Offline,
    
    /// <summary>Fehler bei der Installation</summary>
    Error,
    
    /// <summary>Ollama oder ein passendes Modell ist nicht verfügbar</summary>
    Unavailable,
    
    /// <summary>ChatBot beantwortet gerade eine Anfrage</summary>
    Processing
}

/// <summary>
/// Kontext für ChatBot-Anfragen
/// </summary>
public class ChatContext
{
    /// <summary>
    /// Aktuell ausgewählter Schüler
    /// </summary>
    public int? SelectedStudentId { get; set; }
    
    /// <summary>
    /// Aktuell ausgewähltes Angebot
    /// </summary>
    public int? SelectedOfferingId { get; set; }
    
    /// <summary>
    /// Aktuell ausgewählte Klasse
    /// </summary>
    public int? SelectedClassId { get; set; }
    
    /// <summary>
    /// Aktuell ausgewählter Lehrer
    /// </summary>
    public int? SelectedTeacherId { get; set; }
    
    /// <summary>
    /// Aktueller View/Kontext in der App
    /// </summary>
    public string? CurrentView { get; set; }
    
    /// <summary>
    /// Zusätzliche Metadaten
    /// </summary>
    public Dictionary<string, object?> AdditionalData { get; set; } = new();
    
    /// <summary>
    /// Zeitstempel der Anfrage
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
}

/// <summary>
/// Event-Argumente für ChatBot-Status-Änderungen
/// </summary>
public class ChatBotStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Alter Status
    /// </summary>
    public ChatBotStatus OldStatus { get; set; }
    
    /// <summary>
    /// Neuer Status
    /// </summary>
    public ChatBotStatus NewStatus { get; set; }
    
    /// <summary>
    /// Status-Nachricht (optional)
    /// </summary>
    public string? Message { get; set; }
    
    /// <summary>
    /// Fehler-Information (bei ChatBotStatus.Error)
    /// </summary>
    public Exception? Exception { get; set; }
}

/// <summary>
/// Ergebnis einer Installation
/// </summary>
public class InstallationResult
{
    /// <summary>
    /// Installation erfolgreich?
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Nachricht zum Ergebnis
    /// </summary>
    public string? Message { get; set; }
    
    /// <summary>
    /// Exception bei Fehlern
    /// </summary>
    public Exception? Exception { get; set; }
    
    /// <summary>
    /// Welcher Schritt wurde abgeschlossen?
    /// </summary>
    public InstallationStep CompletedStep { get; set; }
}

/// <summary>
/// Fortschritt einer Installation
/// </summary>
public class InstallationProgress
{
    /// <summary>
    /// Aktueller Schritt
    /// </summary>
    public InstallationStep CurrentStep { get; set; }
    
    /// <summary>
    /// Fortschritt in Prozent (0-100)
    /// </summary>
    public int ProgressPercentage { get; set; }
    
    /// <summary>
    /// Status-Nachricht
    /// </summary>
    public string StatusMessage { get; set; } = null!;
    
    /// <summary>
    /// Download-Fortschritt (optional)
    /// </summary>
    public long? DownloadedBytes { get; set; }
    
    /// <summary>
    /// Gesamtgröße (optional)
    /// </summary>
    public long? TotalBytes { get; set; }
}

/// <summary>
/// Installationsschritte
/// </summary>
public enum InstallationStep
{
    /// <summary>Prüfung des Systems</summary>
    CheckingSystem,
    
    /// <summary>Prüfung</summary>
    CheckPrerequisites,
    
    /// <summary>Download von Ollama</summary>
    DownloadingOllama,
    
    /// <summary>Installation von Ollama</summary>
    InstallingOllama,
    
    /// <summary>Starten von Ollama</summary>
    StartingOllama,
    
    /// <summary>Download des Modells</summary>
    DownloadingModel,
    
    /// <summary>Vorladen des Modells</summary>
    PreloadingModel,
    
    /// <summary>Überprüfung der Installation</summary>
    VerifyingInstallation,
    
    /// <summary>Abgeschlossen</summary>
    Completed,
    
    /// <summary>Fehler</summary>
    Failed
}
