/*
 * Checks the licence key stored in the configuration as LicenseKeyDialog and LicenseExpiryHandler
 * do: the key format LicenceKeyReader reads and the evaluation licence of this computer
 * (key "EVALUATION_LICENSE", EvaluationLicenseService); the old format (LicenceReader) is refused.
 * A missing, unreadable or expired key never counts as licensed; without a valid full licence the
 * program runs as evaluation, so printing stays restricted.
 */
using GTP.Config;
using GTP.DialogWindows;
using GTP.Gui;
using GTP.Licence;
using GTP.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Windows;

namespace GTP.Utils
{
    public static class LicenceTester
    {
        /// <summary>
        /// The key LicenseKeyDialog stores when the evaluation licence was chosen.
        /// </summary>
        public const string EvaluationLicenceKey = "EVALUATION_LICENSE";

        /// <summary>
        /// Start-up check: the stored licence if it is valid, otherwise the licence entry dialog.
        /// Null when the program runs without a licence.
        /// </summary>
        public static LicenceInformation? TestLicence(MainWindow mainWindow, IConfigurationService configurationService)
        {
            var configuration = configurationService.Configuration;
            var licence = ReadLicence(configuration.LicenceKey, Resolve<IEvaluationLicenseService>(null));
            if (licence != null)
            {
                Log.Information("Lizenz gültig bis {ValidUntil:dd.MM.yyyy}", licence.ValidUntil);
                return licence;
            }

            Log.Warning("Keine gültige Lizenz hinterlegt - Lizenzeingabe wird angezeigt");
            return ShowLicenseEntryDialog(mainWindow, configurationService);
        }

        /// <summary>
        /// Opens LicenseKeyDialog; a valid key (or the evaluation licence) is stored in the
        /// configuration together with its owner. Null when cancelled or invalid.
        /// </summary>
        public static LicenceInformation? ShowLicenseEntryDialog(MainWindow mainWindow, IConfigurationService configurationService)
        {
            var (licenseKey, _) = LicenseKeyDialog.ShowLicenseDialogExtended(mainWindow);
            if (string.IsNullOrWhiteSpace(licenseKey))
                return null;

            var licence = ReadLicence(licenseKey, Resolve<IEvaluationLicenseService>(null));
            if (licence == null)
            {
                DialogService.ShowError("Der Lizenzschlüssel ist ungültig oder abgelaufen.", mainWindow, "Lizenz ungültig");
                return null;
            }

            var configuration = configurationService.Configuration;
            configuration.LicenceKey = licenseKey;
            configuration.LicenceOwner = licence.LicenceOwner;
            configurationService.SaveConfiguration();
            return licence;
        }

        /// <summary>
        /// True unless a valid full licence is configured: during the evaluation, after it has
        /// expired and without any licence. With no reachable configuration it is true as well.
        /// </summary>
        public static bool IsEvaluationLicenseActive(IServiceProvider? serviceProvider)
        {
            var configuration = Resolve<IConfigurationService>(serviceProvider)?.Configuration;
            if (configuration == null || configuration.LicenceKey == EvaluationLicenceKey)
                return true;

            return ReadLicence(configuration.LicenceKey, null) == null;
        }

        /// <summary>
        /// Whole days left of this computer's evaluation licence (0 when none or expired).
        /// </summary>
        public static int GetEvaluationRemainingDays(IServiceProvider? serviceProvider)
            => Resolve<IEvaluationLicenseService>(serviceProvider)?.GetRemainingDays() ?? 0;

        /// <summary>
        /// The licence a key stands for, if it is valid now: the evaluation licence for
        /// "EVALUATION_LICENSE", otherwise the key as LicenceKeyReader reads it.
        /// </summary>
        public static LicenceInformation? ReadLicence(string? licenceKey, IEvaluationLicenseService? evaluationLicenseService)
        {
            if (string.IsNullOrWhiteSpace(licenceKey))
                return null;

            if (licenceKey == EvaluationLicenceKey)
            {
                var evaluation = evaluationLicenseService?.GetEvaluationLicense();
                return evaluation != null && evaluation.ValidUntil > DateTime.Now ? evaluation : null;
            }

            // A reader that fails means the key is not in its format; an expired key is not valid.
            try
            {
                var licence = LicenceKeyReader.ReadKey(licenceKey);
                return licence.ValidUntil > DateTime.Now ? licence : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// From the given provider; without one (a window opened with serviceProvider null) from
        /// the program's own.
        /// </summary>
        private static T? Resolve<T>(IServiceProvider? serviceProvider) where T : class
        {
            try
            {
                return (serviceProvider ?? ProgramServiceProvider())?.GetService<T>();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "{Service} nicht verfügbar", typeof(T).Name);
                return null;
            }
        }

        private static IServiceProvider? ProgramServiceProvider()
            => (Application.Current as App)?.ServiceProvider ?? ServiceLocator.Current;
    }
}
