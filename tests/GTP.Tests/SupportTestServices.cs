using GTP.Config;
using Microsoft.Extensions.Logging;

namespace GTP.Tests;

/// <summary>
/// The program's configuration held in memory (no gtp-settings.json): what the licence, model and
/// manual services read and save.
/// </summary>
internal sealed class SupportConfiguration : IConfigurationService
{
    public event EventHandler? SharedSettingsChanged { add { } remove { } }
    public Configuration Configuration { get; } = new();
    public int Saves { get; private set; }
    public void SaveConfiguration() => Saves++;
    public void NotifySharedSettingsChanged() { }
    public string GetConfigurationPath() => "";
    public Task InitializeSharedSettingsAsync(IServiceProvider rootProvider, ILogger? logger = null) => Task.CompletedTask;
    public void FlushPendingSharedSave() { }
}

/// <summary>
/// Collects progress reports as they are made (Progress&lt;T&gt; would post them later).
/// </summary>
internal sealed class SupportProgress<T> : IProgress<T>
{
    public List<T> Reports { get; } = new();
    public void Report(T value) => Reports.Add(value);
}
