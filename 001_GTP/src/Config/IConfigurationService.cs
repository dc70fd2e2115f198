using Microsoft.Extensions.Logging;

namespace GTP.Config;

/// <summary>
/// Holds the program configuration (gtp-settings.json plus the settings shared through the database).
/// </summary>
public interface IConfigurationService
{
    event EventHandler? SharedSettingsChanged;
    Configuration Configuration { get; }
    void NotifySharedSettingsChanged();
    void SaveConfiguration();
    string GetConfigurationPath();
    Task InitializeSharedSettingsAsync(IServiceProvider rootProvider, ILogger? logger = null);
    void FlushPendingSharedSave();
}
