namespace GTP.Services;

/// <summary>
/// Reminds the user of the remaining evaluation days.
/// </summary>
public interface IEvaluationNotificationService
{
    void StartNotificationService();
    void StopNotificationService();
    void ShowImmediateEvaluationNotification();
    bool ShouldShowEvaluationNotification();
    void ShowStartupEvaluationWelcome();
}
