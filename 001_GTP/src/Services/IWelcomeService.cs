using System.Windows;

namespace GTP.Services;

/// <summary>
/// First-start welcome and the sample school.
/// </summary>
public interface IWelcomeService
{
    Task<bool> ShowWelcomeDialogIfNeededAsync(Window? owner = null);
    Task<bool> ShowWelcomeDialogAsync(Window? owner = null);
    Task<bool> ImportMusterschuleAsync();
    Task ExecuteRealImportAsync();
    bool IsMusterschuleAvailable();
}
