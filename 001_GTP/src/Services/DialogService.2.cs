/*
 * Creates and shows the application's dialog windows so callers never build them directly. Most
 * methods follow one pattern: construct a dialog, set Owner to the passed window or, when none is
 * given, to WindowHelper.GetSafeOwner(), call the ShowDialogWithTheme extension and map its return
 * to a plain result. Synchronous variants treat only a result equal to true as confirmation;
 * callback variants discard the return and hand the outcome through ResultCallback. Titles default
 * to Consts.APP_TITLE, or to "Fehler" for errors. The update and recovery methods delegate to
 * static helpers on the dialog classes instead.
 */
using GTP.Common;
using GTP.Config;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Extensions;
using GTP.Utils;
using FontAwesome6;
using System;
using System.Threading.Tasks;
using System.Windows;
using Consts = GTP.Common.Consts;

namespace GTP.Services
{
    /// <summary>
    /// Central service for managing application dialogs.
    /// Provides convenient methods for common dialogs.
    /// </summary>
    public static class DialogService
    {
        #region Info Dialogs

        /// <summary>
        /// Shows an info dialog
        /// </summary>
        public static void ShowInfo(string message,
            string title = null,
            string okButtonText = "OK",
            EFontAwesomeIcon icon = EFontAwesomeIcon.Solid_CircleInfo)
        {
            // No owner parameter here, so the owner always comes from WindowHelper.GetSafeOwner();
            // the overload below lets callers choose one.
            var dialog = new InfoDialog(title ?? Consts.APP_TITLE, message, okButtonText, icon)
            {
                Owner = WindowHelper.GetSafeOwner()
            };
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Shows an info dialog with a specific owner window
        /// </summary>
        public static void ShowInfo(string message,
            Window owner,
            string title = null,
            string okButtonText = "OK",
            EFontAwesomeIcon icon = EFontAwesomeIcon.Solid_CircleInfo)
        {
            // A null owner falls back to GetSafeOwner(), so passing null behaves like the overload
            // without an owner.
            var dialog = new InfoDialog(title ?? Consts.APP_TITLE, message, okButtonText, icon)
            {
                Owner = owner ?? WindowHelper.GetSafeOwner()
            };
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Shows an error dialog
        /// </summary>
        public static void ShowError(string message, string title = null)
        {
            // The title fallback is resolved here, so ShowInfo's own APP_TITLE fallback never
            // applies to errors; only the icon and default title set this apart from a plain info
            // dialog.
            ShowInfo(message, title ?? "Fehler", "OK", EFontAwesomeIcon.Solid_CircleExclamation);
        }

        /// <summary>
        /// Shows an error dialog with a specific owner window
        /// </summary>
        public static void ShowError(string message, Window owner, string title = null)
        {
            // Builds the dialog directly instead of calling ShowInfo, with the same "Fehler" title
            // fallback and error icon as the overload above.
            var dialog = new InfoDialog(title ?? "Fehler", message, "OK", EFontAwesomeIcon.Solid_CircleExclamation)
            {
                Owner = owner ?? WindowHelper.GetSafeOwner()
            };
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Shows a success dialog
        /// </summary>
        public static void ShowSuccess(string message, string title = null)
        {
            // Same as ShowInfo except for the check icon; the title fallback matches ShowInfo's
            // own default.
            ShowInfo(message, title ?? Consts.APP_TITLE, "OK", EFontAwesomeIcon.Solid_CircleCheck);
        }

        /// <summary>
        /// Shows a success dialog with a specific owner window
        /// </summary>
        public static void ShowSuccess(string message, Window owner, string title = null)
        {
            // Mirrors ShowError's owner overload, with the success icon and APP_TITLE fallback.
            var dialog = new InfoDialog(title ?? Consts.APP_TITLE, message, "OK", EFontAwesomeIcon.Solid_CircleCheck)
            {
                Owner = owner ?? WindowHelper.GetSafeOwner()
            };
            dialog.ShowDialogWithTheme();
        }

        #endregion

        #region Confirm Dialogs

        /// <summary>
        /// Shows a confirm dialog with callback
        /// </summary>
        public static void ShowConfirm(string message,
            Action<bool> callback,
            string title = null,
            string confirmText = "Ja",
            string cancelText = "Nein")
        {
            // The dialog's return value is discarded, so the caller learns the answer only through
            // the callback assigned to ResultCallback.
            var dialog = new ConfirmDialog(
                title ?? Consts.APP_TITLE, 
                message, 
                confirmText, 
                cancelText, 
                EFontAwesomeIcon.Solid_CircleQuestion)
            {
                Owner = WindowHelper.GetSafeOwner(),
                ResultCallback = callback
            };
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Shows an OK/Cancel dialog with callback
        /// </summary>
        public static void ShowOkCancel(string message,
            Action<bool> callback,
            string title = null)
        {
            // Reuses ShowConfirm with OK/Abbrechen button labels; icon, title fallback and
            // callback handling are identical.
            ShowConfirm(message, callback, title, "OK", "Abbrechen");
        }

        /// <summary>
        /// Shows a confirm dialog synchronously
        /// </summary>
        /// <returns>True if confirmed, false if canceled</returns>
        public static bool Confirm(string message,
            string title = null,
            string confirmText = "Ja",
            string cancelText = "Nein")
        {
            var dialog = new ConfirmDialog(
                title ?? Consts.APP_TITLE, 
                message, 
                confirmText, 
                cancelText, 
                EFontAwesomeIcon.Solid_CircleQuestion)
            {
                Owner = WindowHelper.GetSafeOwner()
            };
            
            // Unlike ShowConfirm, no ResultCallback is set; the answer comes from the return value
            // instead.
            var result = dialog.ShowDialogWithTheme();
            // Comparing with true maps every other result to false, so cancel and any non-true
            // close read alike.
            return result == true;
        }

        /// <summary>
        /// Shows a confirm dialog synchronously with a specific owner window
        /// </summary>
        /// <returns>True if confirmed, false if canceled</returns>
        public static bool Confirm(string message,
            Window owner,
            string title = null,
            string confirmText = "Ja",
            string cancelText = "Nein")
        {
            // Same as the overload above except that a supplied owner window takes precedence over
            // GetSafeOwner().
            var dialog = new ConfirmDialog(
                title ?? Consts.APP_TITLE, 
                message, 
                confirmText, 
                cancelText, 
                EFontAwesomeIcon.Solid_CircleQuestion)
            {
                Owner = owner ?? WindowHelper.GetSafeOwner()
            };
            
            var result = dialog.ShowDialogWithTheme();
            return result == true;
        }

        #endregion

        #region Delete Dialogs

        /// <summary>
        /// Shows a delete confirm dialog with callback
        /// </summary>
        public static void ShowDeleteConfirm(string objectName,
            Action<bool> callback,
            string warningMessage = null,
            string mainMessage = null)
        {
            // Null warningMessage and mainMessage are passed through as null to
            // DeleteConfirmDialog; the outcome reaches the caller only via the callback, since the
            // return value is dropped.
            var dialog = new DeleteConfirmDialog(objectName, warningMessage, mainMessage)
            {
                Owner = WindowHelper.GetSafeOwner(),
                ResultCallback = callback
            };
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Shows a delete confirm dialog synchronously
        /// </summary>
        public static bool ConfirmDelete(string objectName,
            string warningMessage = null,
            string mainMessage = null)
        {
            // Synchronous twin of ShowDeleteConfirm: no callback is set, and the owner is always
            // GetSafeOwner().
            var dialog = new DeleteConfirmDialog(objectName, warningMessage, mainMessage)
            {
                Owner = WindowHelper.GetSafeOwner()
            };
            // Only a result of true confirms deletion; anything else returns false.
            var result = dialog.ShowDialogWithTheme();
            return result == true;
        }

        #endregion

        #region Backup Dialogs

        /// <summary>
        /// Shows the restore confirm dialog
        /// </summary>
        public static bool ShowRestoreConfirm(BackupInfo backupInfo, Func<string, Task> restoreAction)
        {
            // restoreAction is handed to the dialog unchanged; the returned bool reflects only the
            // dialog's result.
            var dialog = new RestoreConfirmDialog(backupInfo, restoreAction)
            {
                Owner = WindowHelper.GetSafeOwner()
            };
            var result = dialog.ShowDialogWithTheme();
            return result == true;
        }

        /// <summary>
        /// Shows the restore confirm dialog for a raw backup path
        /// </summary>
        public static bool ShowRestoreConfirm(string backupPath, Func<string, Task> restoreAction)
        {
            // Overload for a bare backup path instead of a BackupInfo; owner and result handling
            // are the same.
            var dialog = new RestoreConfirmDialog(backupPath, restoreAction)
            {
                Owner = WindowHelper.GetSafeOwner()
            };
            var result = dialog.ShowDialogWithTheme();
            return result == true;
        }

        /// <summary>
        /// Shows the create backup dialog
        /// </summary>
        public static bool ShowCreateBackup(string backupName,
            string backupPath,
            string databasePath,
            Func<string, string, string, Task> createAction)
        {
            // All three strings and createAction go to the dialog unchanged; this method reads
            // none of them itself.
            var dialog = new CreateBackupDialog(backupName, backupPath, databasePath, createAction)
            {
                Owner = WindowHelper.GetSafeOwner()
            };
            var result = dialog.ShowDialogWithTheme();
            return result == true;
        }

        /// <summary>
        /// Shows the backup details dialog
        /// </summary>
        public static bool ShowBackupDetails(BackupInfo backupInfo, Func<string, Task> restoreAction = null)
        {
            // restoreAction is optional and is passed through as null when omitted.
            var dialog = new BackupDetailDialog(backupInfo, restoreAction)
            {
                Owner = WindowHelper.GetSafeOwner()
            };
            var result = dialog.ShowDialogWithTheme();
            return result == true;
        }

        #endregion

        #region Database Dialogs

        /// <summary>
        /// Shows the database path changed dialog
        /// </summary>
        public static bool ShowDatabasePathChanged(string newDatabasePath)
        {
            // Returns true only when the dialog's result is true.
            var dialog = new DatabasePathChangedDialog(newDatabasePath)
            {
                Owner = WindowHelper.GetSafeOwner()
            };
            var result = dialog.ShowDialogWithTheme();
            return result == true;
        }

        #endregion

        #region Update Dialogs

        /// <summary>
        /// Shows the no update available dialog
        /// </summary>
        public static void ShowNoUpdateAvailable(string currentVersion = null)
        {
            // A null or empty version selects the helper overload without a version argument, so
            // an empty version is never passed on.
            if (string.IsNullOrEmpty(currentVersion))
            {
                NoUpdateAvailableDialog.ShowNoUpdateDialog(WindowHelper.GetSafeOwner());
            }
            else
            {
                NoUpdateAvailableDialog.ShowNoUpdateDialog(WindowHelper.GetSafeOwner(), currentVersion);
            }
        }
        
        /// <summary>
        /// Shows the update available dialog
        /// </summary>
        public static void ShowUpdateAvailable(string message)
        {
            // Delegates to the dialog's static helper with GetSafeOwner() as owner; nothing is
            // returned to the caller.
            UpdateAvailableDialog.ShowUpdateDialog(WindowHelper.GetSafeOwner(), message);
        }

        #endregion

        #region Database Path Recovery Dialogs

        /// <summary>
        /// Shows the database path not accessible dialog for recovery options
        /// </summary>
        public static DatabasePathNotAccessibleDialog.DatabasePathDialogResult ShowDatabasePathNotAccessible(
            string databasePath, 
            IConfigurationService configurationService,
            Microsoft.Extensions.Logging.ILogger<DatabasePathNotAccessibleDialog> logger,
            Window owner = null)
        {
            // Pure pass-through: owner is forwarded as given, so a null owner is not replaced by
            // GetSafeOwner() here, unlike the dialogs built directly in this class.
            return DatabasePathNotAccessibleDialog.ShowDialog(databasePath, configurationService, logger, owner);
        }

        /// <summary>
        /// Shows the network database available dialog for recovery when network database is found after local creation
        /// </summary>
        public static NetworkDatabaseAvailableDialog.NetworkDatabaseDialogResult ShowNetworkDatabaseAvailable(
            string networkDatabasePath,
            IConfigurationService configurationService,
            IBackupService backupService,
            Microsoft.Extensions.Logging.ILogger<NetworkDatabaseAvailableDialog> logger,
            Window owner = null)
        {
            try
            {
                // Traces each dependency to the console as OK or NULL before the dialog runs; a
                // null logger is reported but not rejected.
                Console.WriteLine($"[DEBUG] ShowNetworkDatabaseAvailable called with path: {networkDatabasePath}");
                Console.WriteLine($"[DEBUG] ConfigurationService: {(configurationService != null ? "OK" : "NULL")}");
                Console.WriteLine($"[DEBUG] BackupService: {(backupService != null ? "OK" : "NULL")}");
                Console.WriteLine($"[DEBUG] Logger: {(logger != null ? "OK" : "NULL (will proceed anyway)")}");

                // Owner is forwarded as given, as in ShowDatabasePathNotAccessible.
                var result = NetworkDatabaseAvailableDialog.ShowDialog(networkDatabasePath, configurationService, backupService, logger, owner);

                Console.WriteLine($"[DEBUG] Dialog completed with result: {result}");
                return result;
            }
            catch (Exception ex)
            {
                // Writes the message and stack trace to the console, then rethrows with a bare
                // throw so callers see the original exception and stack.
                Console.WriteLine($"[ERROR] Exception in ShowNetworkDatabaseAvailable: {ex.Message}");
                Console.WriteLine($"[ERROR] Stack trace: {ex.StackTrace}");
                throw;
            }
        }

        #endregion

        #region Network Location Dialogs

        /// <summary>
        /// Shows the network location confirmation dialog
        /// </summary>
        public static NetworkLocationConfirmDialog.NetworkLocationChoice ShowNetworkLocationConfirm(
            string networkPath,
            Window owner = null)
        {
            // A non-null owner parameter wins over GetSafeOwner().
            var dialog = new NetworkLocationConfirmDialog(networkPath)
            {
                Owner = owner ?? WindowHelper.GetSafeOwner()
            };

            var result = dialog.ShowDialogWithTheme();
            // UserChoice is read only when the dialog returned true; any other result yields None,
            // whatever UserChoice holds.
            return result == true ? dialog.UserChoice : NetworkLocationConfirmDialog.NetworkLocationChoice.None;
        }

        #endregion

        #region Data Migration Dialogs

        /// <summary>
        /// Shows the network migration dialog
        /// </summary>
        public static NetworkMigrationDialog.NetworkMigrationOption ShowNetworkMigration(
            NetworkMigrationDialog.MigrationDirection direction = NetworkMigrationDialog.MigrationDirection.LocalToNetwork,
            Window owner = null)
        {
            // direction defaults to LocalToNetwork when callers omit it.
            var dialog = new NetworkMigrationDialog(direction)
            {
                Owner = owner ?? WindowHelper.GetSafeOwner()
            };

            var result = dialog.ShowDialogWithTheme();
            // As with the location dialog, SelectedOption counts only when the result is true;
            // otherwise None is returned.
            return result == true ? dialog.SelectedOption : NetworkMigrationDialog.NetworkMigrationOption.None;
        }

        #endregion
    }
}
