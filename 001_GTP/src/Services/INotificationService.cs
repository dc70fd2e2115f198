using System.Windows;

namespace GTP.Services;

/// <summary>
/// Short toast notices in the main window.
/// </summary>
public interface INotificationService
{
    void ShowSuccess(string title, string message, int durationMs = 4000);
    void ShowSuccessNear(string title, string message, FrameworkElement targetElement, int durationMs = 4000);
    void ShowInfo(string title, string message, int durationMs = 3000);
    void ShowWarning(string title, string message, int durationMs = 5000);
}
