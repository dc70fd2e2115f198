using GTP.Models;

namespace GTP.Services.AI;

/// <summary>
/// The chat models offered for Plani and the one selected.
/// </summary>
public interface IModelManagementService
{
    IReadOnlyList<OllamaModel> AvailableModels { get; }
    OllamaModel? SelectedModel { get; set; }
    event EventHandler<OllamaModel?>? SelectedModelChanged;
    event EventHandler<OllamaModel>? ModelStatusChanged;
    Task RefreshModelStatusAsync();
    Task<bool> DownloadModelAsync(OllamaModel model, IProgress<InstallationProgress>? progress = null);
    Task SaveSelectedModelAsync();
    Task LoadSelectedModelAsync();
    Task<bool> IsModelAvailableAsync(string modelName);
}
