/*
 * Checks, starts, installs and provisions the local Ollama server over its HTTP API.
 * GetInstalledModelsAsync is the only probe: a null answer means the server is unreachable, and
 * the status, start and model checks all build on it. AutoInstallAsync chains the steps in a fixed
 * order: status check, setup download and silent install (Windows only), server start, pull of the
 * first preferred model, and a final status check. It returns at the first step that fails.
 * Progress goes to an optional IProgress with a step and a percentage, where -1 means the total is
 * unknown; the caught exception types come back as failed InstallationResults instead of being
 * thrown.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GTP.Services.AI;

/// <summary>
/// Sets up the local Ollama server for Plani: checks it, starts it, installs it on Windows and
/// pulls models.
/// </summary>
public interface IOllamaInstallationService
{
    Task<InstallationStatus> GetInstallationStatusAsync();
    Task<bool> StartOllamaAsync();
    Task<bool> IsModelAvailableAsync(string modelName);
    Task<InstallationResult> DownloadModelAsync(string modelName, IProgress<InstallationProgress>? progress = null);
    Task<InstallationResult> AutoInstallAsync(IProgress<InstallationProgress>? progress = null);
}

/// <summary>
/// Talks to Ollama at http://localhost:11434 (/api/tags, /api/pull). Installing Ollama itself is
/// only done on Windows (the official setup, run silently for the current user); elsewhere Ollama
/// has to be installed by hand.
/// </summary>
public class OllamaInstallationService : IOllamaInstallationService
{
    /// <summary>
    /// Read once when the type is initialised; the environment variable overrides the local default
    /// address.
    /// </summary>
    private static readonly string OllamaUrl = Environment.GetEnvironmentVariable("GTP_OLLAMA_URL") ?? "http://localhost:11434";

    /// <summary>The tool-capable models Plani prefers, in that order (see PlaniAgentService).</summary>
    private static readonly string[] PreferredModels = { "qwen3:4b-instruct", "llama3.2:3b" };

    /// <summary>
    /// This is a property, so the environment variable is read again on every access.
    /// </summary>
    private static string InstallerUrl =>
        Environment.GetEnvironmentVariable("GTP_OLLAMA_INSTALLER_URL") ?? "https://ollama.com/download/OllamaSetup.exe";

    private readonly HttpClient _httpClient;
    private readonly ILogger<OllamaInstallationService> _logger;

    /// <summary>
    /// Uses the client configured for this type in App (long timeout for downloads).
    /// </summary>
    public OllamaInstallationService(IHttpClientFactory httpClientFactory, ILogger<OllamaInstallationService> logger)
    {
        // A named client, so the settings registered under this name are the ones applied.
        _httpClient = httpClientFactory.CreateClient(nameof(OllamaInstallationService));
        _logger = logger;
    }

    public async Task<InstallationStatus> GetInstallationStatusAsync()
    {
        var models = await GetInstalledModelsAsync();
        // Any parsable answer, even one with no models, counts as a running server.
        var running = models != null;
        // Installed is also true when the server answers but no executable is found on disk. A
        // model counts as available when any preferred name matches under ContainsModel.
        var status = new InstallationStatus
        {
            OllamaRunning = running,
            OllamaInstalled = running || FindOllamaExecutable() != null,
            AvailableModels = models ?? Array.Empty<string>(),
            ModelAvailable = models != null && PreferredModels.Any(p => ContainsModel(models, p))
        };
        status.ReadyToUse = status.OllamaRunning && status.ModelAvailable;
        // The checks run from the most basic requirement to the least, so the message names the
        // first missing piece.
        status.StatusMessage = status.ReadyToUse ? "Plani ist einsatzbereit."
            : !status.OllamaInstalled ? "Ollama ist nicht installiert."
            : !status.OllamaRunning ? "Ollama ist installiert, läuft aber nicht."
            : "Es ist noch kein passendes KI-Modell installiert.";
        return status;
    }

    /// <summary>
    /// Starts "ollama serve" when Ollama is installed but not running and waits up to 20 s for it.
    /// </summary>
    public async Task<bool> StartOllamaAsync()
    {
        // Returning early when the server already answers means a second server is never started.
        if (await GetInstalledModelsAsync() != null)
            return true;

        var executable = FindOllamaExecutable();
        if (executable == null)
        {
            _logger.LogWarning("Ollama ist nicht installiert - Start nicht möglich");
            return false;
        }

        try
        {
            // The process is started in the background without a window and is not awaited; it
            // keeps running after this method returns.
            Process.Start(new ProcessStartInfo(executable, "serve") { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ollama konnte nicht gestartet werden ({Path})", executable);
            return false;
        }

        // 40 polls with a 500 ms pause give 20 s of waiting. Each probe can add up to its own 5 s
        // timeout, so the real wait can be longer.
        for (int i = 0; i < 40; i++)
        {
            await Task.Delay(500);
            if (await GetInstalledModelsAsync() != null)
            {
                _logger.LogInformation("Ollama gestartet");
                return true;
            }
        }
        _logger.LogWarning("Ollama wurde gestartet, antwortet aber nicht");
        return false;
    }

    public async Task<bool> IsModelAvailableAsync(string modelName)
    {
        var models = await GetInstalledModelsAsync();
        // A name without a tag matches any tag: "llama3.2" matches "llama3.2:3b". A tagged name
        // such as "qwen3:4b-instruct" needs an exact match, ignoring case.
        return models != null && ContainsModel(models, modelName);
    }

    /// <summary>
    /// Pulls a model through /api/pull and reports the bytes as they arrive.
    /// </summary>
    public async Task<InstallationResult> DownloadModelAsync(string modelName, IProgress<InstallationProgress>? progress = null)
    {
        try
        {
            // With stream set to true, the server sends one JSON object per line while it pulls
            // the model.
            using var request = new HttpRequestMessage(HttpMethod.Post, OllamaUrl + "/api/pull")
            {
                Content = JsonContent.Create(new { model = modelName, stream = true })
            };
            // ResponseHeadersRead lets the lines be read as they arrive instead of after the whole
            // body is buffered.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
            string? lastStatus = null;
            while (await reader.ReadLineAsync() is { } line)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                using var json = JsonDocument.Parse(line);
                var root = json.RootElement;
                // An error property in any line ends the pull as a failure right away.
                if (root.TryGetProperty("error", out var error))
                    return Failed(InstallationStep.DownloadingModel, $"Download von {modelName} fehlgeschlagen: {error.GetString()}");

                // Lines without a status keep the previous one, so the message never goes blank.
                lastStatus = root.TryGetProperty("status", out var s) ? s.GetString() : lastStatus;
                long? total = root.TryGetProperty("total", out var t) ? t.GetInt64() : null;
                long? completed = root.TryGetProperty("completed", out var c) ? c.GetInt64() : null;
                // The percentage is completed * 100 / total; for example, 1.5 GB of 3 GB gives 50.
                // When total is missing or zero, the comparison is false and -1 is reported.
                progress?.Report(new InstallationProgress
                {
                    CurrentStep = InstallationStep.DownloadingModel,
                    ProgressPercentage = total > 0 && completed != null ? (int)(completed.Value * 100 / total.Value) : -1,
                    StatusMessage = $"{modelName}: {lastStatus}",
                    DownloadedBytes = completed,
                    TotalBytes = total
                });
            }

            // Success requires the last status to read "success"; a stream that ends earlier
            // counts as not completed.
            return lastStatus == "success"
                ? new InstallationResult { Success = true, Message = $"Modell {modelName} installiert.", CompletedStep = InstallationStep.DownloadingModel }
                : Failed(InstallationStep.DownloadingModel, $"Download von {modelName} wurde nicht abgeschlossen.");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException || ex is IOException)
        {
            // Only the listed exception types become a failed result; any other exception
            // propagates to the caller.
            _logger.LogError(ex, "Download von Modell {Model} fehlgeschlagen", modelName);
            return Failed(InstallationStep.DownloadingModel, $"Download von {modelName} fehlgeschlagen: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The whole set-up: check, install Ollama (Windows), start it, pull Plani's model, verify.
    /// </summary>
    public async Task<InstallationResult> AutoInstallAsync(IProgress<InstallationProgress>? progress = null)
    {
        // The fixed percentages are 5 for the check, 10 to 30 for the setup download, 30 for the
        // install, 40 for the start, 45 for the model, 95 for verification and 100 at the end.
        Report(progress, InstallationStep.CheckingSystem, 5, "Prüfe, ob Ollama vorhanden ist...");
        var status = await GetInstallationStatusAsync();

        if (!status.OllamaInstalled)
        {
            // Outside Windows the process stops here, because only the Windows setup can be
            // installed automatically.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return Failed(InstallationStep.CheckingSystem,
                    "Ollama ist nicht installiert. Bitte installieren Sie Ollama (https://ollama.com) und starten Sie die Einrichtung erneut.");

            var installed = await InstallOllamaOnWindowsAsync(progress);
            if (!installed.Success)
                return installed;
        }

        // This still uses the first status, so after a fresh install OllamaRunning is false and
        // the server is started.
        if (!status.OllamaRunning)
        {
            Report(progress, InstallationStep.StartingOllama, 40, "Starte den Ollama-Dienst...");
            if (!await StartOllamaAsync())
                return Failed(InstallationStep.StartingOllama, "Ollama konnte nicht gestartet werden. Bitte starten Sie Ollama manuell.");
        }

        // ModelAvailable was false whenever the server did not answer at the first check, so this
        // branch also runs after a start.
        if (!status.ModelAvailable)
        {
            // Only the first preferred model is pulled; the second one counts as sufficient in the
            // status check but is never pulled here.
            Report(progress, InstallationStep.DownloadingModel, 45, $"Lade KI-Modell {PreferredModels[0]}...");
            // The same progress object is passed on, so the model download reports its own 0 to
            // 100 after the 45 above.
            var model = await DownloadModelAsync(PreferredModels[0], progress);
            if (!model.Success)
                return model;
        }

        Report(progress, InstallationStep.VerifyingInstallation, 95, "Überprüfe die Installation...");
        // The second check is required because ReadyToUse needs both a running server and a
        // preferred model, as seen after all steps.
        status = await GetInstallationStatusAsync();
        if (!status.ReadyToUse)
            return Failed(InstallationStep.VerifyingInstallation, status.StatusMessage ?? "Plani ist nicht einsatzbereit.");

        Report(progress, InstallationStep.Completed, 100, "Plani ist einsatzbereit.");
        return new InstallationResult { Success = true, Message = "Plani ist einsatzbereit.", CompletedStep = InstallationStep.Completed };
    }

    /// <summary>
    /// Downloads the official setup to the temp folder and runs it silently for the current user.
    /// </summary>
    private async Task<InstallationResult> InstallOllamaOnWindowsAsync(IProgress<InstallationProgress>? progress)
    {
        // The file name in the temp folder is fixed, and File.Create below overwrites any earlier
        // copy.
        var setupPath = Path.Combine(Path.GetTempPath(), "OllamaSetup.exe");
        try
        {
            Report(progress, InstallationStep.DownloadingOllama, 10, "Lade Ollama herunter...");
            using (var response = await _httpClient.GetAsync(InstallerUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // ContentLength is null when the server sends no length, and progress then reports
                // -1.
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(setupPath);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // The download fills the range 10 to 30 as 10 + done * 20 / total; halfway
                    // through, that gives 20.
                    progress?.Report(new InstallationProgress
                    {
                        CurrentStep = InstallationStep.DownloadingOllama,
                        ProgressPercentage = total > 0 ? 10 + (int)(done * 20 / total.Value) : -1,
                        StatusMessage = "Lade Ollama herunter...",
                        DownloadedBytes = done,
                        TotalBytes = total
                    });
                }
            }

            Report(progress, InstallationStep.InstallingOllama, 30, "Installiere Ollama...");
            using var setup = Process.Start(new ProcessStartInfo(setupPath, "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES") { UseShellExecute = true });
            if (setup == null)
                return Failed(InstallationStep.InstallingOllama, "Die Ollama-Installation konnte nicht gestartet werden.");
            // Waiting for the setup to exit ensures the executable check below sees the finished
            // installation.
            await setup.WaitForExitAsync();

            // Success is judged by finding the executable afterwards; the exit code only appears
            // in the failure message.
            return FindOllamaExecutable() != null
                ? new InstallationResult { Success = true, CompletedStep = InstallationStep.InstallingOllama }
                : Failed(InstallationStep.InstallingOllama, $"Die Ollama-Installation ist fehlgeschlagen (Code {setup.ExitCode}).");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException || ex is System.ComponentModel.Win32Exception)
        {
            _logger.LogError(ex, "Ollama-Installation fehlgeschlagen");
            return Failed(InstallationStep.DownloadingOllama, $"Ollama konnte nicht installiert werden: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Names of the installed models, or null when Ollama does not answer.
    /// </summary>
    private async Task<string[]?> GetInstalledModelsAsync()
    {
        try
        {
            // The 5 s timeout keeps the probe short; a timeout arrives as a TaskCanceledException
            // and is caught below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var json = JsonDocument.Parse(await _httpClient.GetStringAsync(OllamaUrl + "/api/tags", cts.Token));
            // An answer without a "models" array still counts as running, with an empty list; a
            // null name becomes "".
            return json.RootElement.TryGetProperty("models", out var models)
                ? models.EnumerateArray().Select(m => m.GetProperty("name").GetString() ?? "").ToArray()
                : Array.Empty<string>();
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
        {
            // Logged only at debug level, because a server that does not answer is an ordinary
            // state here.
            _logger.LogDebug(ex, "Ollama antwortet nicht unter {Url}", OllamaUrl);
            return null;
        }
    }

    /// <summary>
    /// Same rule as PlaniAgentService: equal names, or "name:tag" for a name without tag.
    /// </summary>
    private static bool ContainsModel(IEnumerable<string> installed, string modelName)
        => installed.Any(m => m.Equals(modelName, StringComparison.OrdinalIgnoreCase)
                              || m.StartsWith(modelName + ":", StringComparison.OrdinalIgnoreCase));

    private static string? FindOllamaExecutable()
    {
        var fileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ollama.exe" : "ollama";
        // Candidates in order: the per-user install folder, Program Files, then each PATH
        // directory; the first existing file wins.
        var candidates = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama", fileName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Ollama", fileName)
        };
        candidates.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, fileName)));
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// This helper reports a step and a percentage only, with no byte counts.
    /// </summary>
    private static void Report(IProgress<InstallationProgress>? progress, InstallationStep step, int percent, string message)
        => progress?.Report(new InstallationProgress { CurrentStep = step, ProgressPercentage = percent, StatusMessage = message });

    /// <summary>
    /// CompletedStep of a failure is the step at which it failed.
    /// </summary>
    private static InstallationResult Failed(InstallationStep step, string message, Exception? exception = null)
        => new() { Success = false, Message = message, CompletedStep = step, Exception = exception };
}
