/*
 * Decides when the app runs a check whether to warn about a license that is ending or has ended,
 * and shows modal WPF dialogs for it. CheckLicenseStatusAsync reads the configured key and takes
 * one of two paths. A regular key is checked by measuring fractional days to its end date.
 * Otherwise the evaluation service supplies a whole-day count. Both paths pick a severity from the
 * days left and pass the non-critical reminders through ShouldShowWarning, which compares the
 * saved LastLicenseExpiryWarning timestamp with the current time. The warning dialogs write that
 * timestamp back through UpdateLastWarningDate whenever they close, and an accepting answer opens
 * the renewal dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using GTP.Config;
using GTP.Utils;
using GTP.DialogWindows;
using GTP.Services;
using Microsoft.Extensions.Logging;
using FontAwesome6;

namespace GTP.Services
{
    /// <summary>
    /// Handles license expiry warnings and renewal dialogs
    /// </summary>
    public class LicenseExpiryHandler
    {
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Optional. When it is null, the evaluation path logs a warning and shows no dialog.
        /// </summary>
        private readonly IEvaluationLicenseService _evaluationLicenseService;
        /// <summary>
        /// May be null. Every log call goes through ?., so logging is then skipped.
        /// </summary>
        private readonly ILogger<LicenseExpiryHandler> _logger;

        public LicenseExpiryHandler(
            IConfigurationService configurationService,
            IEvaluationLicenseService evaluationLicenseService,
            ILogger<LicenseExpiryHandler> logger = null)
        {
            // The configuration service is the only required dependency. It is read on every check
            // and written by UpdateLastWarningDate.
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _evaluationLicenseService = evaluationLicenseService;
            _logger = logger;
        }

        /// <summary>
        /// Check license status and show warnings if needed
        /// </summary>
        public async Task CheckLicenseStatusAsync(Window mainWindow)
        {
            // Each step below catches its own exceptions, and this outer catch logs anything left,
            // so no exception reaches the caller.
            try
            {
                _logger?.LogInformation("Starting license expiry check");

                var config = _configurationService.Configuration;
                // A missing configuration ends the check without any dialog and without touching
                // the warning timestamp.
                if (config == null)
                {
                    _logger?.LogWarning("Configuration is null, skipping license check");
                    return;
                }

                // A null or empty key, or the literal EVALUATION_LICENSE, goes to the evaluation
                // branch. Any other key is parsed as a regular license.
                var licenseKey = config.LicenceKey;
                
                // Check if we have a regular license
                if (!string.IsNullOrEmpty(licenseKey) && licenseKey != "EVALUATION_LICENSE")
                {
                    await CheckRegularLicenseAsync(mainWindow, licenseKey);
                }
                else
                {
                    // Check evaluation license
                    await CheckEvaluationLicenseAsync(mainWindow);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during license expiry check");
            }
        }

        /// <summary>
        /// Check regular license expiry and show appropriate warnings
        /// </summary>
        private async Task CheckRegularLicenseAsync(Window mainWindow, string licenseKey)
        {
            try
            {
                // If ReadKey throws, the catch at the end of this method logs it and no dialog is
                // shown.
                var licenseInfo = LicenceKeyReader.ReadKey(licenseKey);

                var validUntil = licenseInfo.ValidUntil;
                // Fractional days against local time. For example, 2.4 days left is above the
                // 1-day critical limit, so it goes to the 3-day branch and is logged and shown as
                // 2, because the int cast truncates.
                var daysRemaining = (validUntil - DateTime.Now).TotalDays;

                _logger?.LogInformation("Regular license found, valid until {ValidUntil}, {Days} days remaining", 
                    validUntil, (int)daysRemaining);

                // Perpetual license (set to 50 years) - no warnings needed
                if (daysRemaining > 50 * 365)
                {
                    // The limit works out to 18250 days. Any end date further away than that is
                    // treated as perpetual and never warned about.
                    _logger?.LogInformation("Perpetual license detected, no expiry warning needed");
                    return;
                }

                // License has expired
                if (daysRemaining < 0)
                {
                    // A negative value means the end date has passed. The int cast truncates
                    // toward zero, so an end 0.5 days ago logs as 0.
                    _logger?.LogWarning("License expired {Days} days ago", Math.Abs((int)daysRemaining));
                    // The expired dialog is not throttled and never saves the warning timestamp,
                    // so it appears on every check until the key changes.
                    await ShowExpiredLicenseDialogAsync(mainWindow, licenseInfo, true);
                    return;
                }

                // Covers 0 up to and including 1 day left. This branch is not throttled, so the
                // critical warning appears on every check, and the count passed on is 0 or 1.
                if (daysRemaining <= 1)
                {
                    _logger?.LogWarning("License expires today!");
                    await ShowExpiryWarningAsync(mainWindow, licenseInfo, (int)daysRemaining, WarningLevel.Critical);
                    return;
                }

                // License expires within 3 days - show every day
                if (daysRemaining <= 3 && ShouldShowWarning())
                {
                    _logger?.LogInformation("License expires in {Days} days, showing warning", (int)daysRemaining);
                    await ShowExpiryWarningAsync(mainWindow, licenseInfo, (int)daysRemaining, WarningLevel.High);
                    return;
                }

                // License expires within 7 days - show every day
                if (daysRemaining <= 7 && ShouldShowWarning())
                {
                    // With 1 to 3 days left this is reached only when the 3-day branch was
                    // throttled, and then the same 1-day spacing fails here too. In practice this
                    // level shows for more than 3 up to 7 days.
                    _logger?.LogInformation("License expires in {Days} days, showing reminder", (int)daysRemaining);
                    await ShowExpiryWarningAsync(mainWindow, licenseInfo, (int)daysRemaining, WarningLevel.Medium);
                    return;
                }

                // License expires within 30 days - show once per week
                if (daysRemaining <= 30 && ShouldShowWarning(7))
                {
                    // Uses a 7-day spacing. With a warning saved 3 days ago and 20 days left, 3 is
                    // below 7 and nothing is shown.
                    _logger?.LogInformation("License expires in {Days} days, showing early reminder", (int)daysRemaining);
                    await ShowExpiryWarningAsync(mainWindow, licenseInfo, (int)daysRemaining, WarningLevel.Low);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error checking regular license");
            }
        }

        /// <summary>
        /// Check evaluation license and show warnings
        /// </summary>
        private async Task CheckEvaluationLicenseAsync(Window mainWindow)
        {
            try
            {
                // Without this service no trial day count can be computed, so the method returns
                // without a dialog.
                if (_evaluationLicenseService == null)
                {
                    _logger?.LogWarning("Evaluation license service not available");
                    return;
                }

                // This is a whole-day count. Four days and six or more days show nothing, and 5 is
                // the only reminder outside the last three days. GetRemainingDays stops at 0, so a
                // trial whose end has passed is counted as -1 here.
                var trial = _evaluationLicenseService.GetEvaluationLicense();
                var daysRemaining = trial != null && trial.ValidUntil <= DateTime.Now ? -1 : _evaluationLicenseService.GetRemainingDays();
                _logger?.LogInformation("Evaluation license: {Days} days remaining", daysRemaining);

                // License has expired
                if (daysRemaining < 0)
                {
                    _logger?.LogWarning("Evaluation license expired");
                    // Passing false selects the evaluation wording. No license info exists for a
                    // trial, so null is passed.
                    await ShowExpiredLicenseDialogAsync(mainWindow, null, false);
                    return;
                }

                // License expires today
                if (daysRemaining == 0)
                {
                    // daysRemaining is a whole number here, so only exactly 0 matches. Like the
                    // regular critical case, this branch is not throttled.
                    _logger?.LogWarning("Evaluation license expires today");
                    await ShowEvaluationExpiryWarningAsync(mainWindow, daysRemaining, WarningLevel.Critical);
                    return;
                }

                // License expires soon - show warnings
                if (daysRemaining <= 3 && ShouldShowWarning())
                {
                    _logger?.LogInformation("Evaluation license expires in {Days} days", daysRemaining);
                    await ShowEvaluationExpiryWarningAsync(mainWindow, daysRemaining, WarningLevel.High);
                    return;
                }
                
                if (daysRemaining == 5 && ShouldShowWarning())
                {
                    _logger?.LogInformation("Evaluation license expires in 5 days");
                    await ShowEvaluationExpiryWarningAsync(mainWindow, daysRemaining, WarningLevel.Medium);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error checking evaluation license");
            }
        }

        /// <summary>
        /// Show expiry warning dialog with license renewal option
        /// </summary>
        private async Task ShowExpiryWarningAsync(Window mainWindow, object licenseInfo, int daysRemaining, WarningLevel level)
        {
            try
            {
                // The level picks the German text. Low and any other value fall to the default
                // arm, which only states the day count.
                var message = level switch
                {
                    WarningLevel.Critical => "Ihre Lizenz läuft HEUTE ab!\n\nAb morgen sind alle Funktionen gesperrt.\nSichern Sie sich jetzt nahtlosen Zugang!",
                    WarningLevel.High => $"Ihre Lizenz läuft in {daysRemaining} Tagen ab!\n\n" +
                                        $"Verlängern Sie jetzt, um Unterbrechungen zu vermeiden.",
                    WarningLevel.Medium => $"Ihre Lizenz läuft in {daysRemaining} Tagen ab.\n\n" +
                                          $"Möchten Sie jetzt verlängern?",
                    _ => $"Ihre Lizenz läuft in {daysRemaining} Tagen ab."
                };

                // Show custom dialog with options
                var result = await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Built inside Dispatcher.InvokeAsync so the window is created and shown on
                    // the UI thread even when this code resumes on another thread. Owner makes it
                    // modal over the main window.
                    var dialog = new ConfirmDialog("Lizenzverlängerung empfohlen", message, "Jetzt verlängern", "Später erinnern",EFontAwesomeIcon.Solid_CircleQuestion)
                    {
                        Owner = mainWindow
                    };

                    // ShowDialog blocks until the dialog closes and returns a nullable bool. The
                    // awaited InvokeAsync hands that value back as result.
                    return dialog.ShowDialog();
                });

                // Only true counts as acceptance; false and null both go to the else branch.
                // Either way the timestamp is saved before the renewal dialog opens, so the
                // throttle spacing restarts even if opening the renewal dialog fails.
                if (result == true)
                {
                    // Update last warning date
                    UpdateLastWarningDate();
                    
                    // User chose to renew license
                    await OpenRenewalDialogAsync(mainWindow);
                }
                else
                {
                    // Update last warning date
                    UpdateLastWarningDate();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error showing expiry warning");
            }
        }

        /// <summary>
        /// Show evaluation license expiry warning
        /// </summary>
        private async Task ShowEvaluationExpiryWarningAsync(Window mainWindow, int daysRemaining, WarningLevel level)
        {
            try
            {
                // Same flow as ShowExpiryWarningAsync, with trial texts. Low is never passed here
                // but would reach the default arm.
                var message = level switch
                {
                    WarningLevel.Critical => "Ihre 10-Tage Testlizenz läuft HEUTE ab!\n\nAb morgen ist die Druckfunktion gesperrt.\nSichern Sie sich jetzt die Vollversion!",
                    WarningLevel.High => $"Ihre 10-Tage Testlizenz läuft in {daysRemaining} Tagen ab!\n\n" +
                                        $"Bestellen Sie jetzt die Vollversion.",
                    WarningLevel.Medium => $"Ihre 10-Tage Testlizenz läuft in {daysRemaining} Tagen ab.\n\n" +
                                          $"Möchten Sie die Vollversion bestellen?",
					_ => $"Ihre Testlizenz läuft in {daysRemaining} Tagen ab."
                };

                // Show custom dialog with options
                var result = await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Runs on the UI thread for the same reason as the regular warning dialog,
                    // owned by the main window.
                    var dialog = new ConfirmDialog("Testlizenz läuft ab", message, "Vollversion bestellen", "Später erinnern", EFontAwesomeIcon.Regular_Clock)
                    {
                        Owner = mainWindow
                    };

                    return dialog.ShowDialog();
                });

                // Either answer saves the timestamp, which also throttles later regular-license
                // reminders, because both paths share the one LastLicenseExpiryWarning value.
                if (result == true)
                {
                    // Update last warning date
                    UpdateLastWarningDate();
                    
                    // User chose to renew license
                    await OpenRenewalDialogAsync(mainWindow);
                }
                else
                {
                    // Update last warning date
                    UpdateLastWarningDate();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error showing evaluation expiry warning");
            }
        }

        /// <summary>
        /// Show expired license dialog that blocks usage
        /// </summary>
        private async Task ShowExpiredLicenseDialogAsync(Window mainWindow, object licenseInfo, bool isRegularLicense)
        {
            try
            {
                // isRegularLicense chooses between the text for a fully locked license and the
                // evaluation text about the locked print function.
                var message = isRegularLicense 
                    ? "Ihre Lizenz ist abgelaufen!\n\nAlle Funktionen sind gesperrt.\nVerlängern Sie jetzt, um wieder arbeiten zu können."
                    : "Ihre 10-Tage Testlizenz ist abgelaufen!\n\nDie Druckfunktion ist gesperrt.\nBestellen Sie die Vollversion, um alle Funktionen zu nutzen.";

                var result = await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var dialog = new ConfirmDialog("Lizenz abgelaufen", message, "Jetzt verlängern", "Abbrechen", EFontAwesomeIcon.Regular_StopCircle)
                    {
                        Owner = mainWindow
                    };

                    return dialog.ShowDialog();
                });

                // Declining only closes the dialog. No timestamp is saved, so the dialog returns
                // at the next check.
                if (result == true)
                {
                    // User chose to renew license
                    await OpenRenewalDialogAsync(mainWindow);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error showing expired license dialog");
            }
        }

        /// <summary>
        /// Open the license renewal dialog
        /// </summary>
        private async Task OpenRenewalDialogAsync(Window mainWindow)
        {
            try
            {
                // Awaiting InvokeAsync waits until the modal renewal dialog has closed. Its dialog
                // result is not read.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var dialog = new LicenseRenewalDialog
                    {
                        Owner = mainWindow
                    };
                    
                    dialog.ShowDialog();
                });
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error opening renewal dialog");
            }
        }

        /// <summary>
        /// Check if enough time has passed since last warning
        /// </summary>
        private bool ShouldShowWarning(int daysBetweenWarnings = 1)
        {
            try
            {
                var config = _configurationService.Configuration;
                // No saved timestamp means no warning has been recorded yet, so the warning is
                // allowed.
                if (config?.LastLicenseExpiryWarning == null)
                    return true;

                // Counts fractional days since the last save, not calendar days. With the default
                // spacing of 1, a warning saved at 10:00 allows the next one from 10:00 the
                // following day, not from midnight.
                var daysSinceLastWarning = (DateTime.Now - config.LastLicenseExpiryWarning.Value).TotalDays;
                return daysSinceLastWarning >= daysBetweenWarnings;
            }
            catch
            {
                return true; // Show warning if we can't check
            }
        }

        /// <summary>
        /// Update the last warning date in configuration
        /// </summary>
        private void UpdateLastWarningDate()
        {
            try
            {
                var config = _configurationService.Configuration;
                if (config != null)
                {
                    // Stored in local time to match the DateTime.Now comparison in
                    // ShouldShowWarning, then saved through SaveConfiguration. A null
                    // configuration skips the update silently.
                    config.LastLicenseExpiryWarning = DateTime.Now;
                    _configurationService.SaveConfiguration();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error updating last warning date");
            }
        }

        /// <summary>
        /// Warning severity levels
        /// </summary>
        private enum WarningLevel
        {
            /// <summary>
            /// Low is only passed from the regular 30-day branch. Both message switches render it
            /// through their default arm.
            /// </summary>
            Low,
            Medium, 
            High,
            Critical
        }
    }
}
