/*
 * Keeps one in-memory Configuration that is read from gtp-settings.json in the data directory and
 * written back to it. After InitializeSharedSettingsAsync succeeds, it also mirrors the shareable
 * fields to the single AppSettings row in the database. The constructor loads the file, repairs
 * the AI model choice and migrates connection slots; until the shared initialization succeeds,
 * saves write the full JSON and never touch the database. Once it succeeds, each SaveConfiguration
 * writes a JSON without the shareable keys and restarts a 1.2-second timer. That timer's callback
 * writes the shareable values through AppSettingsRepository, and a semaphore lets only one such
 * write run at a time, while FlushPendingSharedSave forces the write immediately.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using GTP.Config;
using GTP.Entities;
using GTPPersistence.Repositories;
using GTP.Services;
using GTP.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GTP.Types;

namespace GTP.Config;

/// <summary>
/// Konfigurationsdienst für die Anwendung.
/// Lädt und speichert Einstellungen aus einer JSON-Datei.
/// </summary>
public class ConfigurationService : IConfigurationService
{
    /// <summary>
    /// Full path of gtp-settings.json in the data directory; it is fixed in the constructor and
    /// read by every load, save and key check.
    /// </summary>
    private readonly string _configPath;
    private const string ConfigFileName = "gtp-settings.json";
    /// <summary>
    /// The live configuration object. Configuration returns this same instance and
    /// ApplyToConfiguration writes DB values into it in place, so anyone holding the reference sees
    /// pulled values without reloading.
    /// </summary>
    public Configuration _configuration;

    // Teilbare Einstellungen (Pflichttage, Lernzeit/Mittagessen, Faktoren, ev. SMTP,
    // Externe Anmeldung, Anschreiben, Satzungstexte, Zuteilungslogik) liegen in der
    // Core-DB (Tabelle AppSettings). So teilen sich alle Arbeitsplätze mit derselben
    // Datenbank die gleiche Konfiguration. Lokal bleiben nur Pfade, UI-Zustand etc.
    private IServiceProvider? _rootProvider;
    /// <summary>
    /// This and _rootProvider stay null until InitializeSharedSettingsAsync. Every log call goes
    /// through ?., so nothing is logged before then, and a null provider makes SaveSharedToDbAsync
    /// return at once.
    /// </summary>
    private ILogger? _logger;
    /// <summary>
    /// Becomes true only after InitializeSharedSettingsAsync finishes without an exception, and
    /// nothing in this class sets it back to false. It switches SaveConfiguration to the stripped
    /// JSON plus the debounced DB write and gates FlushPendingSharedSave.
    /// </summary>
    private bool _sharedSettingsLoaded;
    /// <summary>
    /// One-shot timer for the pending DB write; each save disposes the old timer and starts a new
    /// one, so only the last save in a burst fires.
    /// </summary>
    private System.Threading.Timer? _debouncedSaveTimer;
    /// <summary>
    /// Delay in milliseconds. Saves at 0, 500 and 900 ms restart the timer each time, so a single
    /// DB write runs at 2100 ms.
    /// </summary>
    private const int SaveDebounceMs = 1200;
    /// <summary>
    /// Holds one permit, so a timer-fired write and a flushed write never run against the
    /// repository at the same time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _saveGate = new(1, 1);

    /// <summary>
    /// Schlüssel aus der lokalen gtp-settings.json, die jetzt aus der DB stammen.
    /// Wird genutzt, um beim Speichern lokal eine "leichtere" JSON zu schreiben
    /// und beim Einmal-Import nur echte Werte zu übernehmen.
    /// </summary>
    private static readonly HashSet<string> ShareableJsonKeys = new()
    {
        // Pflichttage / Lernzeit / Mittagessen
        "KeyTeacherFactor", "KeyAG", "KeyLearnTime", "KeyLunch", "KeyGroup",
        "FactorSpecialEducation",

        // SchuelerAnmeldung: Anschreiben Ganztagsangebot
        "LetterToParentsHeading", "LetterToParentsText", "LetterToParentsEnding",
        "LetterToParentsFontFamily", "LetterToParentsHeadingFontSize",
        "LetterToParentsContentFontSize", "LetterToParentsClosingFontSize",
        "ShowOfferingTimes", "ShowOfferingRooms", "UseTableFormatInLetter",

        // ParentRegistration: Anschreiben Externe Anmeldung + Online-Modul
        "OnlineRegistrationLetterHeading", "OnlineRegistrationLetterIntroText",
        "OnlineRegistrationLetterMainText", "OnlineRegistrationLetterClosingText",
        "OnlineRegistrationLetterFontFamily", "OnlineRegistrationLetterHeadingFontSize",
        "OnlineRegistrationLetterContentFontSize", "OnlineRegistrationLetterClosingFontSize",
        "CancellationNoticeHeading", "CancellationNoticeText", "CancellationNoticeEnding",

        // SMTP / E-Mail
        "SmtpServer", "SmtpPort", "SmtpUsername", "SmtpPassword", "SmtpUseSsl",
        "SmtpFromEmail", "SmtpFromName", "SmtpBccEmail", "SmtpTestMode", "SmtpDelayBetweenEmails",
        "EmailParentLetterSubject", "EmailParentLetterBody",

        // Online-Modul / externe Anmeldung
        "OnlineParentAppUrl",
        "OnlineShowOfferingTimes", "OnlineShowOfferingRooms",
        "OnlineShowOfferingTeachers", "OnlineShowOfferingAdditionalInfo",
        "OnlineAllowGapsInSelection", "OnlineAllowAgWishRanking",
        "OnlineRequireAllOfferingTypes", "OnlineRequireClassSelection",
        "OnlineDocumentStorageEnabled",
        "OnlineTitle", "OnlineDescription", "OnlineSelectionDeadline",

        // Satzungstext + Zuteilungslogik
        "OfferingTimes", "ConsentTopics"
    };

    /// <summary>
    /// Erstellt eine neue Instanz der ConfigurationService.
    /// Die Konfiguration wird aus einer JSON-Datei geladen.
    /// </summary>
    public ConfigurationService()
    {
        // The data directory is created if absent, so later writes of gtp-settings.json do not
        // fail for a missing folder.
        var configDir = DirectoryHelper.DataDirectory();
        if (!Directory.Exists(configDir))
            Directory.CreateDirectory(configDir);

        _configPath = Path.Combine(configDir, ConfigFileName);
        // Loading must follow the assignment of _configPath. ValidateAndFixAIModel may already
        // call SaveConfiguration, which at this point writes the full JSON because shared settings
        // are not loaded yet.
        _configuration = LoadConfiguration();

        // Fix AI model if it's invalid
        ValidateAndFixAIModel(_configuration);

        // Migrate the legacy single DB connection onto the slot buckets.
        // Idempotent: no-ops once a slot (or DatabaseConnectionProfiles) already has data.
        try
        {
            // The file is rewritten only when the migration reports a change; any exception leaves
            // the configuration as loaded.
            if (_configuration.MigrateDatabaseConnectionSlots())
                SaveConfiguration();
        }
        catch (Exception)
        {
            // Migration errors are ignored; the legacy fields remain canonical.
        }
    }

    /// <summary>
    /// Wird über <see cref="NotifySharedSettingsChanged"/> ausgelöst.
    /// ViewModels können daran ihre lokal gecachten Property-Werte
    /// synchronisieren, ohne selbst alle Felder pollen zu müssen.
    /// </summary>
    public event EventHandler? SharedSettingsChanged;
    /// <summary>
    /// Returns the same object as _configuration, not a copy, so changes made through it are what
    /// SaveConfiguration persists.
    /// </summary>
    public Configuration Configuration => _configuration;

    /// <summary>
    /// Benachrichtigt alle lauschenden ViewModels darüber, dass
    /// <see cref="_configuration"/> eben aus der DB synchronisiert wurde.
    /// Public, damit z. B. nach einer Pull-Operation die UI auffrischen kann,
    /// ohne dass ein Save stattgefunden hat.
    /// </summary>
    public void NotifySharedSettingsChanged()
    {
        // Neither SaveConfiguration nor InitializeSharedSettingsAsync raises this event, so code
        // that pulls DB values must call this method for subscribers to refresh.
        SharedSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Lädt die Konfiguration aus der JSON-Datei
    /// Falls die Datei nicht existiert, wird eine neue Konfiguration zurückgegeben
    /// </summary>
    /// <returns>Die geladene Konfiguration</returns>
    private Configuration LoadConfiguration()
    {
        Configuration config;
        try
        {
            // Every failure path yields a default Configuration: a missing file, a file holding
            // the JSON literal null, or any read or parse exception, which is swallowed without
            // logging.
            if (File.Exists(_configPath))
            {
                string json = File.ReadAllText(_configPath);
                config = JsonSerializer.Deserialize<Configuration>(json) ?? new Configuration();
            }
            else
            {
                config = new Configuration();
            }
        }
        catch (Exception)
        {
            // Keep a copy of the unreadable file so the next save does not lose its settings.
            try
            {
                if (File.Exists(_configPath))
                    File.Copy(_configPath, _configPath + ".bak", true);
            }
            catch (Exception)
            {
                // Ignore backup errors
            }
            config = new Configuration();
        }

        // Update version info
        UpdateAppVersion(config);

        // Apply loaded log level immediately
        try
        {
            // The stored log level is applied right after reading, so it takes effect before the
            // rest of start-up runs.
            GTP.Services.LoggingService.UpdateLogLevelDynamically(config.MinimumLogLevel);
        }
        catch (Exception)
        {
            // Silently ignore logging service not being initialized yet
        }

        return config;
    }

    /// <summary>
    /// Updates the app version in the configuration based on the current assembly version
    /// </summary>
    private void UpdateAppVersion(Configuration config)
    {
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            config.AppVersion = version?.ToString() ?? "Unknown";
        }
        catch (Exception)
        {
            config.AppVersion = "Unknown";
        }
    }
    /// <summary>
    /// Saves the configuration to the JSON file
    /// If the file cannot be written, the error will be ignored
    /// </summary>
    public void SaveConfiguration()
    {
        try
        {
            // Update version info before saving
            UpdateAppVersion(_configuration);

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            // The whole object is serialized, shareable fields included; stripping happens
            // afterwards on the text, so the Configuration itself keeps every value.
            string json = JsonSerializer.Serialize(_configuration, options);

            // Sobald die teilbaren Einstellungen einmalig aus der DB importiert
            // wurden, hält die lokale JSON für diese Felder nur noch ihren
            // Default-Wert. Damit die DB in Multi-User-Szenarien niemals mit
            // einem veralteten Default überschrieben wird, wird die Datei für
            // diese Schlüssel zusammengestrichen geschrieben.
            if (_sharedSettingsLoaded)
                json = StripShareableKeys(json);

            File.WriteAllText(_configPath, json);
        }
        catch (Exception)
        {
            // Silently ignore save errors
        }

        // This sits outside the try, so the DB save is still scheduled when writing the file
        // fails; the DB copy is built from the in-memory values, not from the file.
        if (_sharedSettingsLoaded)
            ScheduleDebouncedDbSave();
    }

    /// <summary>
    /// Entfernt alle teilbaren Schlüssel aus dem JSON-Root (nur Top-Level),
    /// damit die lokale Datei nicht bei jeder Kleinigkeit veraltete Werte
    /// überschreibt.
    /// </summary>
    private static string StripShareableKeys(string json)
    {
        try
        {
            // Only a JSON object root is processed. Any other root, or a parse error, returns the
            // text unchanged, and the file is then written with the shareable keys still in it.
            var node = JsonNode.Parse(json) as JsonObject;
            if (node is null)
                return json;

            // Removes top-level keys only, and removing an absent key does nothing. For example, a
            // root with KeyAG, SmtpPort and other keys keeps only the other keys.
            foreach (var key in ShareableJsonKeys)
                node.Remove(key);

            var trimmedOptions = new JsonSerializerOptions { WriteIndented = true };
            return node.ToJsonString(trimmedOptions);
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Startet einen Silent-Save der teilbaren Einstellungen in die DB.
    /// Mehrfache Tastendrücke innerhalb von 1.2 Sek. werden zu einem
    /// einzigen Schreibvorgang zusammengefasst.
    /// </summary>
    private void ScheduleDebouncedDbSave()
    {
        // Disposing the previous timer before its due time cancels its callback, which is how
        // repeated saves collapse into one write.
        _debouncedSaveTimer?.Dispose();
        // Fires once after SaveDebounceMs and never repeats, because the period is Infinite. The
        // returned task is discarded; errors are caught and logged inside SaveSharedToDbAsync.
        _debouncedSaveTimer = new System.Threading.Timer(
            _ => _ = SaveSharedToDbAsync(),
            null,
            SaveDebounceMs,
            System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// Persistiert die teilbaren Einstellungen ueber das
    /// <see cref="AppSettingsRepository"/>. Wird vom Debounce-Timer
    /// aufgerufen; innerhalb von <see cref="SaveDebounceMs"/> gleichzeitige
    /// Aufrufe werden ueber ein <see cref="SemaphoreSlim"/> serialisiert.
    /// </summary>
    private async Task SaveSharedToDbAsync()
    {
        // Before InitializeSharedSettingsAsync there is no provider, so nothing is written.
        if (_rootProvider is null)
            return;

        await _saveGate.WaitAsync();
        try
        {
            // A fresh scope gives a repository for this write only. GetService, rather than
            // GetRequiredService, turns an unregistered repository into a silent no-op that still
            // releases the gate in finally.
            using var scope = _rootProvider.CreateScope();
            var repo = scope.ServiceProvider.GetService<AppSettingsRepository>();
            if (repo is null)
                return;

            // The entity is built from _configuration when the timer fires, so it carries every
            // edit up to then, not only those of the save that scheduled it.
            var entity = SharedSettingsMapper.BuildAppSettingsFromConfiguration(_configuration);
            await repo.SaveAsync(entity);
            _logger?.LogDebug("Teilbare Einstellungen in DB gespeichert");
        }
        catch (Exception ex)
        {
            // Failures are only logged and nothing retries, so the next SaveConfiguration or a
            // flush is what writes again.
            _logger?.LogWarning(ex, "Speichern der teilbaren Einstellungen in DB fehlgeschlagen");
        }
        finally
        {
            // Released in finally, so a failed write or an early return does not block later
            // writes.
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Validates and fixes the AI model if it's invalid
    /// </summary>
    private void ValidateAndFixAIModel(Configuration config)
    {
        try
        {
            var availableModels = new[] { "qwen3:4b-instruct", "llama3.2:3b" };
            // A null, empty or unlisted model name is replaced by the first allowed entry and
            // saved; a listed name is kept unchanged.
            if (string.IsNullOrEmpty(config.SelectedAIModel) || !availableModels.Contains(config.SelectedAIModel))
            {
                config.SelectedAIModel = "qwen3:4b-instruct"; // Auto-fix to valid model
                SaveConfiguration(); // Save the fixed configuration
            }
        }
        catch (Exception)
        {
            // If the check or the save throws, the first entry is still set in memory, but nothing
            // is saved here.
            config.SelectedAIModel = "qwen3:4b-instruct";
        }
    }

    /// <summary>
    /// Gets the current configuration path
    /// </summary>
    /// <returns>The current configuration path</returns>
    public string GetConfigurationPath()
    {
        return _configPath;
    }

    /// <summary>
    /// Lädt teilbare Einstellungen aus der zentralen Core-DB-Zeile
    /// (Id=1, Tabelle <c>AppSettings</c>) und spiegelt sie in
    /// <see cref="_configuration"/>. Existiert noch keine Zeile, werden
    /// die aktuell lokal geladenen Werte (typischerweise aus der
    /// bisherigen gtp-settings.json) einmalig hineinkopiert.
    /// </summary>
    /// <param name="rootProvider">Root-Service-Provider, der Scopes anlegen kann.</param>
    /// <param name="logger">Optionaler Logger zur späteren Nachverfolgung.</param>
    public async Task InitializeSharedSettingsAsync(IServiceProvider rootProvider, ILogger? logger = null)
    {
        // Provider and logger are stored before the DB access, so logging works even if that
        // access fails; DB writes stay off because _sharedSettingsLoaded is not set.
        _rootProvider = rootProvider;
        _logger = logger;

        try
        {
            using var scope = rootProvider.CreateScope();
            // GetRequiredService throws if the repository is missing, which lands in the catch and
            // keeps the local values.
            var repo = scope.ServiceProvider.GetRequiredService<AppSettingsRepository>();

            // There are three cases: no row, a row never marked as imported, and an imported row
            // whose values replace the local ones.
            var settings = await repo.GetSingletonAsync();
            if (settings is null)
            {
                // Bootstrap: Zeile aus lokalem Konfig-Snapshot anlegen
                // und als importiert markieren.
                settings = SharedSettingsMapper.BuildAppSettingsFromConfiguration(_configuration);
                // ImportedAt marks the row as seeded, so later starts on any workstation take the
                // last branch and load from the DB instead of importing again. DateTime.Now is
                // local time.
                settings.ImportedAt = DateTime.Now;
                await repo.SaveAsync(settings);
                _logger?.LogInformation("AppSettings-Zeile fehlte – wurde aus lokaler Konfiguration angelegt");
            }
            else if (settings.ImportedAt is null)
            {
                // This checks the file on disk, not the object in memory. Once a stripped save has
                // removed the keys, the defaults held in memory must not be pushed into the DB.
                if (!LocalJsonStillContainsShareableKeys())
                {
                    // Lokale JSON enthält keine Shareable-Keys mehr, aber ImportedAt fehlt.
                    // Das passiert wenn eine alte Version den Import durchgeführt hat,
                    // die aber die ImportedAt-Funktionalität noch nicht kannte.
                    // DB-Werte übernehmen und Flag setzen.
                    SharedSettingsMapper.ApplyToConfiguration(settings, _configuration);
                    settings.ImportedAt = DateTime.Now;
                    await repo.SaveAsync(settings);
                    _logger?.LogWarning("ImportedAt fehlte, lokale JSON enthält keine teilbaren Keys mehr – DB-Werte beibehalten und Flag gesetzt");
                }
                else
                {
                    // Erster Lauf mit aktivem Feature: lokale teilbare Werte
                    // ueberschreiben die frisch angelegte Default-Zeile und
                    // werden in die DB geschrieben (Einmal-Import).
                    settings = SharedSettingsMapper.BuildAppSettingsFromConfiguration(_configuration);
                    // The existing row is replaced by a new Id 1 entity built from local values,
                    // so every value it held is overwritten.
                    settings.ImportedAt = DateTime.Now;
                    await repo.SaveAsync(settings);
                    _logger?.LogInformation("Teilbare Einstellungen einmalig aus gtp-settings.json in die DB importiert");
                }
            }
            else
            {
                // Overwrites the local values in place; SharedSettingsChanged subscribers are not
                // notified here.
                SharedSettingsMapper.ApplyToConfiguration(settings, _configuration);
                _logger?.LogDebug("Teilbare Einstellungen aus DB geladen");
            }

            // Set only when one of the branches completed. After an exception it stays false, so
            // the app keeps saving the full local JSON and writes nothing to the DB.
            _sharedSettingsLoaded = true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Initialisieren der teilbaren Einstellungen aus DB fehlgeschlagen – fahre mit lokalen Werten fort");
        }
    }

    /// <summary>
    /// Sofortiger Schreibvorgang der teilbaren Einstellungen in die DB.
    /// Verwirft den Debounce-Timer und schreibt synchron.
    /// </summary>
    public void FlushPendingSharedSave()
    {
        // Does nothing before a successful InitializeSharedSettingsAsync.
        if (!_sharedSettingsLoaded || _rootProvider is null)
            return;

        try
        {
            // Disposing the timer stops a callback that has not fired yet; a callback already
            // running is held back by the semaphore in SaveSharedToDbAsync.
            _debouncedSaveTimer?.Dispose();
            _debouncedSaveTimer = null;

            // Writes even if no save was pending. Task.Run keeps the awaits off the caller's
            // synchronization context, so blocking here from the UI thread does not wait on
            // itself.
            Task.Run(() => SaveSharedToDbAsync()).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Flush ausstehender teilbarer Einstellungen fehlgeschlagen");
        }
    }

    /// <summary>
    /// Prüft ob die lokale gtp-settings.json noch teilbare Keys enthält
    /// (auch wenn nur die Werte der Defaults entsprechen).
    /// </summary>
    private bool LocalJsonStillContainsShareableKeys()
    {
        try
        {
            // A missing file, a non-object root or any exception yields false, which
            // InitializeSharedSettingsAsync treats as already stripped, so it takes the DB values.
            if (!File.Exists(_configPath))
                return false;

            var json = File.ReadAllText(_configPath);
            var root = JsonNode.Parse(json) as JsonObject;
            if (root is null)
                return false;

            foreach (var key in ShareableJsonKeys)
            {
                // Returns true on the first shareable key found, whatever its value.
                if (root.ContainsKey(key))
                    return true;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Prüfung auf Shareable-Keys in lokaler JSON fehlgeschlagen");
        }

        return false;
    }
}
