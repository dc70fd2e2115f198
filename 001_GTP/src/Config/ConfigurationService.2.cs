using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using GTP.Services;
using GTP.Utils;

namespace GTP.Config
{
    /// <summary>
    /// Loads settings once at construction and holds one shared Configuration instance;
    /// SaveConfiguration writes that instance back in full.
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        private readonly string _configPath;
        private const string ConfigFileName = "gtp-settings.json";
        /// <summary>
        /// Public field, so code outside this class can swap the instance that SaveConfiguration
        /// writes.
        /// </summary>
        public Configuration _configuration;

        public ConfigurationService()
        {
            // Use the DirectoryHelper for consistent data storage
            string dataDir = DirectoryHelper.DataDirectory();
            // CreateDirectory is needed before the first save, which would otherwise fail silently
            // in the catch below.
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            _configPath = Path.Combine(dataDir, ConfigFileName);
            _configuration = LoadConfiguration();
        }

        public Configuration Configuration => _configuration;

        private Configuration LoadConfiguration()
        {
            Configuration config;
            try
            {
                if (File.Exists(_configPath))
                {
                    string json = File.ReadAllText(_configPath);
                    // A file containing only "null" would deserialize to null, so the fallback
                    // keeps the returned config non-null.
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

            // Update application version in configuration
            UpdateAppVersion(config);
            
            // Validate SQL model after loading configuration
            ValidateAndFixSqlModel(config);
            
            // Update logging level immediately from loaded configuration
            try
            {
                LoggingService.UpdateLogLevelDynamically(config.MinimumLogLevel);
            }
            catch (Exception)
            {
                // Silent failure to avoid breaking configuration loading
            }

            return config;
        }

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

        public void SaveConfiguration()
        {
            try
            {
                // Update version before saving
                UpdateAppVersion(_configuration);
                
                // Any failure to write is swallowed, so callers cannot tell whether the settings
                // reached disk.
                string json = JsonSerializer.Serialize(_configuration, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_configPath, json);
            }
            catch (Exception)
            {
                // Silent failure to avoid breaking app functionality
            }
        }

        /// <summary>
        /// Validates that the configured SQL model is one of the supported models.
        /// Resets to sqlcoder:7b if an unsupported model is found.
        /// </summary>
        private void ValidateAndFixSqlModel(Configuration config)
        {
            try
            {
                // The comparison is exact and case-sensitive; "SQLCoder:7b" would be replaced.
                var compatibleModels = new[] { "sqlcoder:7b", "duckdb-nsql:7b" };
                var currentSqlModel = config.SelectedSqlModel;
                
                if (string.IsNullOrEmpty(currentSqlModel) || !compatibleModels.Contains(currentSqlModel))
                {
                    // Model not found or empty - reset to SQLCoder as highest quality option
                    config.SelectedSqlModel = "sqlcoder:7b";
                    
                    // Save the corrected configuration
                    _configuration = config;
                    SaveConfiguration();
                }
            }
            catch (Exception)
            {
                // Silent failure - default to SQLCoder
                config.SelectedSqlModel = "sqlcoder:7b";
            }
        }

        public string GetConfigurationPath()
        {
            return _configPath;
        }
    }
}
