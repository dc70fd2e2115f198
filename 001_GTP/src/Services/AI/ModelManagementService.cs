/*
 * Keeps a fixed in-memory list of five Ollama model entries, built in the constructor. It tracks
 * which entry is selected and updates each entry's installed and downloading state by asking the
 * installation service. Selection changes raise SelectedModelChanged, while install-status changes
 * and the start and end of a download raise ModelStatusChanged. The selected model's name is
 * stored through the shared configuration service: LoadSelectedModelAsync reads it back and falls
 * back to the entry flagged as recommended, and SaveSelectedModelAsync writes it. Most service
 * failures are logged and swallowed, but IsModelAvailableAsync lets exceptions through.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GTP.Models;
using GTP.Config;

namespace GTP.Services.AI;

/// <summary>
/// Implementation des Model-Management-Service für Ollama-Modelle.
/// Verwaltet verfügbare Modelle, Status und Auswahl.
/// </summary>
public class ModelManagementService : IModelManagementService
{
    private readonly ILogger<ModelManagementService> _logger;
    private readonly IOllamaInstallationService _installationService;
    private readonly IConfigurationService _configurationService;
    /// <summary>
    /// Filled only in the constructor and otherwise only read in this class; refresh and download
    /// change the same OllamaModel instances that AvailableModels exposes.
    /// </summary>
    private readonly ObservableCollection<OllamaModel> _availableModels;
    /// <summary>
    /// Null until a caller or LoadSelectedModelAsync sets SelectedModel, and written only through
    /// that setter, so every real change raises the event.
    /// </summary>
    private OllamaModel? _selectedModel;

    /// <summary>
    /// Initialisiert eine neue Instanz des <see cref="ModelManagementService"/>-Klasse.
    /// </summary>
    /// <param name="logger">Der Logger für diese Klasse.</param>
    /// <param name="installationService">Der Ollama-Installationsdienst.</param>
    /// <param name="configurationService">Der Konfigurationsdienst für Einstellungen.</param>
    public ModelManagementService(
        ILogger<ModelManagementService> logger,
        IOllamaInstallationService installationService,
        IConfigurationService configurationService)
    {
        _logger = logger;
        _installationService = installationService;
        _configurationService = configurationService;
        _availableModels = new ObservableCollection<OllamaModel>();
        
        // Runs before any other member, so the list is complete when LoadSelectedModelAsync looks
        // up a saved name. Nothing asks Ollama here, so IsInstalled keeps its default until
        // RefreshModelStatusAsync runs.
        InitializeAvailableModels();
    }

    /// <summary>
    /// Ruft die verfügbaren Modelle ab.
    /// </summary>
    public IReadOnlyList<OllamaModel> AvailableModels => _availableModels;

    /// <summary>
    /// Ruft das ausgewählte Modell ab oder legt es fest.
    /// </summary>
    public OllamaModel? SelectedModel
    {
        get => _selectedModel;
        set
        {
            // Assigning the value that is already selected does nothing, so the repeated
            // assignments in LoadSelectedModelAsync raise the event only when the selection really
            // changes.
            if (_selectedModel != value)
            {
                _selectedModel = value;
                _logger.LogInformation("🔄 Modell-Auswahl geändert: {ModelName}", value?.Name ?? "None");
                // Raised after the field is updated, so handlers that read SelectedModel see the
                // new value; the argument may be null.
                SelectedModelChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>
    /// Wird ausgelöst, wenn das ausgewählte Modell geändert wird.
    /// </summary>
    public event EventHandler<OllamaModel?>? SelectedModelChanged;
    
    /// <summary>
    /// Wird ausgelöst, wenn sich der Status eines Modells ändert.
    /// </summary>
    public event EventHandler<OllamaModel>? ModelStatusChanged;

    /// <summary>
    /// Initialisiert die Liste der verfügbaren Modelle.
    /// </summary>
    private void InitializeAvailableModels()
    {
        _logger.LogDebug("📋 Initialisiere verfügbare Modelle...");
        
        // Only llama3.2:3b is flagged IsRecommended. The fallback uses FirstOrDefault on that
        // flag, so if several entries were flagged, the earliest in this order would win.
        var models = new[]
        {
            new OllamaModel
            {
                Name = "llama3.2:1b",
                DisplayName = "Llama 3.2 1B",
                Size = "~1.3GB",
                Description = "Sehr schnell, für einfache Anfragen",
                IsRecommended = false
            },
            new OllamaModel
            {
                Name = "llama3.2:3b",
                DisplayName = "Llama 3.2 3B",
                Size = "~2.0GB",
                Description = "Ausgewogen - Geschwindigkeit und Qualität",
                IsRecommended = true
            },
            new OllamaModel
            {
                Name = "llama3.1:8b",
                DisplayName = "Llama 3.1 8B",
                Size = "~4.7GB",
                Description = "Beste Qualität, etwas langsamer",
                IsRecommended = false
            },
            new OllamaModel
            {
                Name = "qwen2.5:3b",
                DisplayName = "Qwen 2.5 3B",
                Size = "~2.0GB",
                Description = "Alternative zu Llama, gute Performance",
                IsRecommended = false
            },
            new OllamaModel
            {
                Name = "phi3:3.8b",
                DisplayName = "Phi-3 Mini",
                Size = "~2.3GB", 
                Description = "Microsoft Modell, sehr effizient",
                IsRecommended = false
            }
        };

        foreach (var model in models)
        {
            _availableModels.Add(model);
        }
        
        _logger.LogInformation("📋 {Count} Modelle verfügbar", _availableModels.Count);
    }

    /// <summary>
    /// Aktualisiert den Installationsstatus aller Modelle.
    /// </summary>
    public async Task RefreshModelStatusAsync()
    {
        _logger.LogDebug("🔄 Aktualisiere Modell-Status...");
        
        // Each model is checked in turn and awaited. A check that throws leaves that model's
        // IsInstalled unchanged, and the loop goes on to the next model.
        foreach (var model in _availableModels)
        {
            try
            {
                var wasInstalled = model.IsInstalled;
                model.IsInstalled = await _installationService.IsModelAvailableAsync(model.Name);
                
                // ModelStatusChanged is raised only when the flag flips. For example, a model that
                // starts at the default false and is still not installed raises nothing.
                if (wasInstalled != model.IsInstalled)
                {
                    _logger.LogDebug("📊 Modell {ModelName}: {Status}", 
                        model.Name, model.IsInstalled ? "Installiert" : "Nicht installiert");
                    
                    ModelStatusChanged?.Invoke(this, model);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "⚠️ Fehler beim Prüfen von Modell {ModelName}", model.Name);
            }
        }
        
        _logger.LogInformation("✅ Modell-Status aktualisiert");
    }

    /// <summary>
    /// Lädt ein Modell herunter.
    /// </summary>
    /// <param name="model">Das herunterzuladende Modell.</param>
    /// <param name="progress">Optionaler Progress-Reporter für Download-Fortschritt.</param>
    public async Task<bool> DownloadModelAsync(OllamaModel model, IProgress<InstallationProgress>? progress = null)
    {
        // Relies on the cached IsInstalled flag without asking the service. No download state
        // changes and no event is raised on this path.
        if (model.IsInstalled)
        {
            _logger.LogInformation("ℹ️ Modell {ModelName} ist bereits installiert", model.Name);
            return true;
        }

        _logger.LogInformation("📥 Starte Download von Modell: {ModelName}", model.Name);
        
        // The state is set and listeners are notified before the service call, so anything bound
        // to the model can show the download starting at 0.
        model.IsDownloading = true;
        model.DownloadProgress = 0;
        ModelStatusChanged?.Invoke(this, model);

        try
        {
            // Progress-Wrapper für Modell-spezifische Updates
            var modelProgress = new Progress<InstallationProgress>(p => 
            {
                model.DownloadProgress = p.ProgressPercentage;
                progress?.Report(p);
            });

            var result = await _installationService.DownloadModelAsync(model.Name, modelProgress);
            
            // On failure, IsInstalled stays as it was and DownloadProgress keeps the last reported
            // percentage.
            if (result.Success)
            {
                model.IsInstalled = true;
                // Set to 100 explicitly because the service's last report need not have reached
                // 100.
                model.DownloadProgress = 100;
                _logger.LogInformation("✅ Modell {ModelName} erfolgreich heruntergeladen", model.Name);
            }
            else
            {
                _logger.LogError("❌ Download von Modell {ModelName} fehlgeschlagen: {Message}", 
                    model.Name, result.Message);
            }

            return result.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Fehler beim Download von Modell {ModelName}", model.Name);
            return false;
        }
        finally
        {
            // Runs on success, failure and exception, so every call that gets past the installed
            // check clears IsDownloading and raises a second ModelStatusChanged.
            model.IsDownloading = false;
            ModelStatusChanged?.Invoke(this, model);
        }
    }

    /// <summary>
    /// Speichert die aktuelle Modell-Auswahl persistent über den globalen Konfigurationsdienst.
    /// </summary>
    public async Task SaveSelectedModelAsync()
    {
        try
        {
            // ✅ Über GTPConfiguration verwalten statt separate Datei
            _configurationService.Configuration.SelectedAIModel = SelectedModel?.Name ?? "";
            // With no selection, an empty string is stored, which LoadSelectedModelAsync treats as
            // nothing saved. Exceptions are only logged as warnings, so callers cannot tell
            // whether saving worked.
            _configurationService.SaveConfiguration();
            
            _logger.LogDebug("💾 Modell-Einstellungen gespeichert: {ModelName}", SelectedModel?.Name);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ Fehler beim Speichern der Modell-Einstellungen");
        }

        // There is no real asynchronous work; this keeps the async Task signature and returns a
        // completed task.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Lädt die zuletzt gespeicherte Modell-Auswahl über den globalen Konfigurationsdienst.
    /// </summary>
    public async Task LoadSelectedModelAsync()
    {
        // The old-file cleanup runs first and catches its own errors, so it cannot stop the name
        // being read from configuration.
        try
        {
            // ✅ Alte Datei aufräumen falls vorhanden (einmalige Migration)
            CleanupOldSettingsFile();
            
            // ✅ Aus GTPConfiguration laden
            var savedModelName = _configurationService.Configuration.SelectedAIModel;
            
            // A null or empty name counts as nothing saved. The fallback is the first recommended
            // entry, which is llama3.2:3b in this list.
            if (string.IsNullOrEmpty(savedModelName))
            {
                SelectedModel = _availableModels.FirstOrDefault(m => m.IsRecommended);
                _logger.LogDebug("📂 Keine Modell-Einstellung gefunden, verwende empfohlenes Modell: {ModelName}", SelectedModel?.Name);
                return;
            }

            // The match is exact and case-sensitive. For example, "llama3.2:3b" matches, but
            // "Llama3.2:3b" goes to the warning branch.
            SelectedModel = _availableModels.FirstOrDefault(m => m.Name == savedModelName);
            if (SelectedModel != null)
            {
                _logger.LogDebug("📂 Modell-Einstellungen aus Configuration geladen: {ModelName}", SelectedModel.Name);
            }
            else
            {
                _logger.LogWarning("⚠️ Gespeichertes Modell '{ModelName}' nicht gefunden, verwende Fallback", savedModelName);
                SelectedModel = _availableModels.FirstOrDefault(m => m.IsRecommended);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ Fehler beim Laden der Modell-Einstellungen");
            // Any exception ends up here, including one thrown by a SelectedModelChanged handler
            // during the assignments above; the recommended fallback is then applied again.
            SelectedModel = _availableModels.FirstOrDefault(m => m.IsRecommended);
        }

        await Task.CompletedTask;
    }
    
    /// <summary>
    /// Löscht alte AI-Model Einstellungs-Dateien aus dem System.
    /// </summary>
    private void CleanupOldSettingsFile()
    {
        try
        {
            // This is a relative path, so it is resolved against the process's current working
            // directory.
            const string SettingsFile = "model_settings.json";
            if (System.IO.File.Exists(SettingsFile))
            {
                System.IO.File.Delete(SettingsFile);
                _logger.LogDebug("🧹 Altes Modell-Einstellungen-File gelöscht: {FileName}", SettingsFile);
            }
        }
        catch (Exception ex)
        {
            // The error is logged only at debug level and ignored, since nothing in this class
            // reads that file.
            _logger.LogDebug(ex, "⚠️ Fehler beim Löschen des alten Einstellungen-Files");
        }
    }

    /// <summary>
    /// Prüft, ob ein bestimmtes Modell verfügbar ist.
    /// </summary>
    /// <param name="modelName">Der Name des zu prüfenden Modells.</param>
    /// <returns>True wenn das Modell verfügbar ist.</returns>
    public async Task<bool> IsModelAvailableAsync(string modelName)
    {
        // Asks the installation service directly. Unlike RefreshModelStatusAsync, it does not
        // update any entry's IsInstalled and does not catch exceptions.
        return await _installationService.IsModelAvailableAsync(modelName);
    }
}
