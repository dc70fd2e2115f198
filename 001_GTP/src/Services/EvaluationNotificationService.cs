/*
 * Shows recurring pop-up reminders while an evaluation licence is active, shown more often and
 * with stronger wording as the remaining days fall. StartNotificationService checks the licence
 * state through LicenceTester, shows a first reminder and starts a DispatcherTimer.
 * UpdateNotificationInterval keeps that timer's interval in line with
 * GetCurrentNotificationInterval. On each tick the timer is stopped once the evaluation is no
 * longer active; otherwise a reminder is shown if enough time has passed since
 * _lastNotificationTime. The startup welcome and the reminders both reset that timestamp, so they
 * share one throttle.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using GTP.Services;
using GTP.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GTP.Services;



public class EvaluationNotificationService : IEvaluationNotificationService
{
    private readonly ILogger<EvaluationNotificationService> _logger;
    /// <summary>
    /// Passed to LicenceTester for every licence-state and remaining-days query.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly INotificationService _notificationService;
    private readonly IEvaluationLicenseService _evaluationLicenseService;

    /// <summary>
    /// Null while stopped; StopNotificationService detaches the handler before clearing it.
    /// </summary>
    private DispatcherTimer? _notificationTimer;
    /// <summary>
    /// MinValue makes the elapsed time huge, so the first check passes whatever the interval.
    /// </summary>
    private DateTime _lastNotificationTime = DateTime.MinValue;
    
    // Notification intervals
    private readonly TimeSpan _regularNotificationInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// GetCurrentNotificationInterval picks among these by the remaining days.
    /// </summary>
    private readonly TimeSpan _urgentNotificationInterval = TimeSpan.FromHours(1);
    private readonly TimeSpan _finalNotificationInterval = TimeSpan.FromMinutes(30);

    public EvaluationNotificationService(
        ILogger<EvaluationNotificationService> logger,
        IServiceProvider serviceProvider,
        INotificationService notificationService,
        IEvaluationLicenseService evaluationLicenseService)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _notificationService = notificationService;
        _evaluationLicenseService = evaluationLicenseService;
    }

    public void StartNotificationService()
    {
        try
        {
            _logger.LogInformation("Starting evaluation notification service");

            // Only start if we have an active evaluation license
            if (!LicenceTester.IsEvaluationLicenseActive(_serviceProvider))
            {
                _logger.LogDebug("No active evaluation license found, notification service not needed");
                return;
            }

            // Stop any existing timer
            StopNotificationService();

            // Immediate check on startup
            ShowImmediateEvaluationNotification();

            // Start periodic notifications
            _notificationTimer = new DispatcherTimer();
            // Because StopNotificationService ran just before, only one timer and one handler
            // subscription exist. DispatcherTimer raises Tick on the dispatcher of the creating
            // thread.
            _notificationTimer.Tick += OnNotificationTimerTick;
            
            // Start with regular interval
            UpdateNotificationInterval();
            // The interval is set before Start, so the first tick comes one full interval after
            // startup.
            _notificationTimer.Start();

            _logger.LogInformation("Evaluation notification service started with interval {Interval}", 
                _notificationTimer.Interval);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting evaluation notification service");
        }
    }

    public void StopNotificationService()
    {
        try
        {
            if (_notificationTimer != null)
            {
                _notificationTimer.Stop();
                // Unsubscribing before clearing the field means a stopped timer keeps no reference
                // back to this service.
                _notificationTimer.Tick -= OnNotificationTimerTick;
                _notificationTimer = null;
                
                _logger.LogInformation("Evaluation notification service stopped");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping evaluation notification service");
        }
    }

    public void ShowImmediateEvaluationNotification()
    {
        try
        {
            if (!ShouldShowEvaluationNotification())
                return;

            // The day count drives the wording; the licence is fetched only to return early when
            // none loads.
            var remainingDays = LicenceTester.GetEvaluationRemainingDays(_serviceProvider);
            var license = _evaluationLicenseService.GetEvaluationLicense();
            
            if (license == null)
                return;

            // Create notification based on remaining time
            string title, message;
            // Default display time in milliseconds, kept for the two informational tiers.
            int duration = 6000;

            // The tiers are 0 or fewer days, 1, 2, 3 to 5, and 6 or more. For example, 4 days
            // gives the reminder text with 6000 ms.
            if (remainingDays <= 0)
            {
                title = "🔴 Testlizenz abgelaufen";
                message = "Bitte Vollversion erwerben";
                duration = 10000;
            }
            else if (remainingDays == 1)
            {
                title = "⚠️ Testlizenz läuft morgen ab";
                message = "Jetzt Vollversion sichern!";
                duration = 8000;
            }
            else if (remainingDays <= 2)
            {
                title = "⚠️ Testlizenz läuft bald ab";
                message = $"Noch {remainingDays} Tage verbleibend";
                duration = 7000;
            }
            else if (remainingDays <= 5)
            {
                title = "📅 Testlizenz-Erinnerung";
                message = $"Noch {remainingDays} Tage verbleibend";
            }
            else
            {
                title = "🧪 Testversion aktiv";
                message = $"Noch {remainingDays} Tage (Evaluierung)";
            }

            // Show notification based on urgency
            if (remainingDays <= 2)
            {
                // Warning style applies at 2 days or fewer, including expired, and info style
                // applies otherwise.
                _notificationService.ShowWarning(title, message, duration);
            }
            else
            {
                _notificationService.ShowInfo(title, message, duration);
            }

            // Set only after a successful display, so if showing throws, the next tick tries
            // again.
            _lastNotificationTime = DateTime.Now;
            
            _logger.LogInformation("Evaluation notification shown: {Title}", title);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing evaluation notification");
        }
    }

    public bool ShouldShowEvaluationNotification()
    {
        try
        {
            // Don't show if no evaluation license
            if (!LicenceTester.IsEvaluationLicenseActive(_serviceProvider))
                return false;

            // Check if enough time has passed since last notification
            var timeSinceLastNotification = DateTime.Now - _lastNotificationTime;
            var requiredInterval = GetCurrentNotificationInterval();

            // For example, with 2 days left the interval is one hour: a reminder 50 minutes ago
            // blocks, while one 61 minutes ago allows.
            return timeSinceLastNotification >= requiredInterval;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if evaluation notification should be shown");
            return false;
        }
    }

    private void OnNotificationTimerTick(object? sender, EventArgs e)
    {
        try
        {
            _logger.LogDebug("Notification timer tick - checking if notification should be shown");

            // Check if still in evaluation state
            if (!LicenceTester.IsEvaluationLicenseActive(_serviceProvider))
            {
                _logger.LogInformation("Evaluation license no longer active, stopping notification service");
                // The return keeps the rest of the tick from running after the timer was cleared.
                StopNotificationService();
                return;
            }

            // Check if we should show notification
            if (ShouldShowEvaluationNotification())
            {
                // ShowImmediateEvaluationNotification repeats this check itself, so the outer
                // check only avoids the call.
                ShowImmediateEvaluationNotification();
            }

            // Update interval in case remaining days changed
            UpdateNotificationInterval();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in notification timer tick");
        }
    }

    private void UpdateNotificationInterval()
    {
        try
        {
            // Runs at start and after each tick, so the interval moves from four hours to one hour
            // to thirty minutes as the day count drops.
            var newInterval = GetCurrentNotificationInterval();
            
            if (_notificationTimer != null && _notificationTimer.Interval != newInterval)
            {
                _notificationTimer.Interval = newInterval;
                _logger.LogDebug("Updated notification interval to {Interval}", newInterval);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating notification interval");
        }
    }

    private TimeSpan GetCurrentNotificationInterval()
    {
        var remainingDays = LicenceTester.GetEvaluationRemainingDays(_serviceProvider);

        // Expired licences at 0 days also get 30 minutes, for as long as LicenceTester still
        // reports the evaluation active.
        if (remainingDays <= 1)
        {
            return _finalNotificationInterval; // 30 minutes on final day
        }
        else if (remainingDays <= 2)
        {
            return _urgentNotificationInterval; // 1 hour on urgent days
        }
        else
        {
            return _regularNotificationInterval; // 4 hours on regular days
        }
    }

    public void ShowStartupEvaluationWelcome()
    {
        try
        {
            if (!LicenceTester.IsEvaluationLicenseActive(_serviceProvider))
                return;

            var remainingDays = LicenceTester.GetEvaluationRemainingDays(_serviceProvider);
            var license = _evaluationLicenseService.GetEvaluationLicense();
            
            if (license == null)
                return;

            var title = "🧪 Testversion gestartet";
            // The trial length here is literal text, separate from the day count used by the
            // licence service.
            var message = $"10-Tage Test aktiv • Noch {remainingDays} Tage • Nur zur Evaluierung";

            _notificationService.ShowInfo(title, message, 8000);
            // Because the timestamp is shared, a ShowImmediateEvaluationNotification call within
            // the current interval after this welcome is suppressed.
            _lastNotificationTime = DateTime.Now;
            
            _logger.LogInformation("Startup evaluation welcome shown");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing startup evaluation welcome");
        }
    }
}
