/*
 * Contract for the specialised SQL-writing models: list them, check them, download them with
 * progress, switch the current model (announced through ModelChanged), and generate SQL from a
 * question plus a schema text.
 */
using GTP.Models;

namespace GTP.Services.AI;

/// <summary>
/// The specialised SQL models and the one in use.
/// </summary>
public interface ISqlModelService
{
    event EventHandler<string>? ModelChanged;
    string CurrentModel { get; }
    Task<List<SqlModel>> GetAvailableModelsAsync();
    Task<bool> IsModelAvailableAsync(string modelName);
    Task<bool> DownloadModelAsync(string modelName, IProgress<InstallationProgress>? progress = null, CancellationToken cancellationToken = default);
    Task SetModelAsync(string modelName);
    Task<string?> GenerateSqlAsync(string userQuery, string databaseSchema, CancellationToken cancellationToken = default);
}
