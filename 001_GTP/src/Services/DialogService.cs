/*
 * Static entry point for modal dialogs. Each method builds one dialog window, sets its Owner and
 * shows it through ShowDialogWithTheme, so callers never handle the dialog classes themselves.
 * Methods without an owner parameter take the owner from WindowHelper.GetSafeOwner, and overloads
 * that take an owner fall back to it when the window passed in is null. Results come back in one
 * of two ways: synchronously, by turning the nullable dialog result into a bool where null counts
 * as false, or through a ResultCallback assigned before the dialog is shown. A null title falls
 * back to Consts.APP_TITLE, or to "Fehler" for error dialogs. The class holds no state.
 */
using GTP.Common;
using GTP.DialogWindows;
using GTP.Extensions;
using GTP.Utils;
using GTP.Entities;
using GTP.Config;
using FontAwesome6;
using System;
using System.Windows;

namespace GTP.Services
{
    /// <summary>
    /// Service für das Anzeigen von Dialogen
    /// </summary>
    public static class DialogService
    {
        /// <summary>
        /// Zeigt einen einfachen Info-Dialog mit OK-Button
        /// </summary>
        public static void ShowInfo(string message,
                           string? title = null,
                           string okButtonText = "OK",
                           EFontAwesomeIcon icon = EFontAwesomeIcon.Solid_CircleInfo)
        {
            // A null title becomes the application title, and the owner always comes from
            // GetSafeOwner.
            var dialog = new InfoDialog(title ?? Consts.APP_TITLE, message, okButtonText, icon);
            dialog.Owner = WindowHelper.GetSafeOwner();
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Zeigt einen einfachen Info-Dialog mit OK-Button (mit explizitem Owner)
        /// </summary>
        public static void ShowInfo(string message,
                           Window owner,
                           string? title = null,
                           string okButtonText = "OK",
                           EFontAwesomeIcon icon = EFontAwesomeIcon.Solid_CircleInfo)
        {
            var dialog = new InfoDialog(title ?? Consts.APP_TITLE, message, okButtonText, icon);
            // An explicit owner wins. Although the parameter is not nullable, a null passed in at
            // runtime still falls back to GetSafeOwner.
            dialog.Owner = owner ?? WindowHelper.GetSafeOwner();
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Zeigt einen Error-Dialog mit Ausrufezeichen-Icon
        /// </summary>
        public static void ShowError(string message, string? title = null)
        {
            // Reuses the owner-less ShowInfo, so an error dialog differs only by its exclamation
            // icon and its default title "Fehler".
            ShowInfo(message, title ?? "Fehler", "OK", EFontAwesomeIcon.Solid_CircleExclamation);
        }

        /// <summary>
        /// Zeigt einen Error-Dialog mit Ausrufezeichen-Icon (mit explizitem Owner)
        /// </summary>
        public static void ShowError(string message, Window owner, string? title = null)
        {
            // Builds the InfoDialog directly with the same fallbacks as the owner overload of
            // ShowInfo: title "Fehler", and the safe owner when owner is null.
            var dialog = new GTP.DialogWindows.InfoDialog(title ?? "Fehler", message, "OK", EFontAwesomeIcon.Solid_CircleExclamation);
            dialog.Owner = owner ?? GTP.Utils.WindowHelper.GetSafeOwner();
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Zeigt einen Erfolgs-Dialog mit Haken-Icon
        /// </summary>
        public static void ShowSuccess(string message, string? title = null)
        {
            // Same path as ShowError, but the title falls back to the application title and the
            // dialog shows a check icon.
            ShowInfo(message, title ?? Consts.APP_TITLE, "OK", EFontAwesomeIcon.Solid_CircleCheck);
        }

        /// <summary>
        /// Zeigt einen Erfolgs-Dialog mit Haken-Icon (mit explizitem Owner)
        /// </summary>
        public static void ShowSuccess(string message, Window owner, string? title = null)
        {
            // Explicit-owner variant; a null owner again falls back to GetSafeOwner.
            var dialog = new InfoDialog(title ?? Consts.APP_TITLE, message, "OK", EFontAwesomeIcon.Solid_CircleCheck);
            dialog.Owner = owner ?? WindowHelper.GetSafeOwner();
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Zeigt einen Bestätigungsdialog mit Ja/Nein oder OK/Abbrechen
        /// </summary>
        public static void ShowConfirm(string message,
                              Action<bool> callback,
                              string? title = null,
                              string confirmText = "Ja",
                              string cancelText = "Nein")
        {
            // The answer reaches the caller only through the callback. The value returned by
            // ShowDialogWithTheme is ignored here.
            var dialog = new ConfirmDialog(title ?? Consts.APP_TITLE, message, confirmText, cancelText);
            dialog.Owner = WindowHelper.GetSafeOwner();
            // Assigned before the dialog is shown, so the dialog already holds the callback when
            // the user answers.
            dialog.ResultCallback = callback;
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Zeigt einen Bestätigungsdialog mit OK/Abbrechen-Buttons (für Editor-Überschreiben)
        /// </summary>
        public static void ShowOkCancel(string message,
                               Action<bool> callback,
                               string? title = null)
        {
            // Only the button texts change. A null title still becomes the application title
            // inside ShowConfirm.
            ShowConfirm(message, callback, title, "OK", "Abbrechen");
        }

        /// <summary>
        /// Zeigt einen einfachen Bestätigungsdialog mit Ja/Nein und wartet synchron auf Ergebnis
        /// </summary>
        public static bool Confirm(string message,
                                  string? title = null,
                                  string confirmText = "Ja",
                                  string cancelText = "Nein")
        {
            var dialog = new ConfirmDialog(title ?? Consts.APP_TITLE, message, confirmText, cancelText);
            dialog.Owner = WindowHelper.GetSafeOwner();
            // A null dialog result is treated as No, so this returns true only when the dialog
            // reports true.
            return dialog.ShowDialogWithTheme() ?? false;
        }

        /// <summary>
        /// Zeigt einen einfachen Bestätigungsdialog mit Ja/Nein und wartet synchron auf Ergebnis (mit explizitem Owner)
        /// </summary>
        public static bool Confirm(string message,
                                  Window owner,
                                  string? title = null,
                                  string confirmText = "Ja",
                                  string cancelText = "Nein")
        {
            var dialog = new ConfirmDialog(title ?? Consts.APP_TITLE, message, confirmText, cancelText);
            dialog.Owner = owner ?? WindowHelper.GetSafeOwner();
            // Same conversion as the owner-less Confirm; a null owner falls back to GetSafeOwner.
            return dialog.ShowDialogWithTheme() ?? false;
        }

        /// <summary>
        /// Bestätigungsdialog mit farbigem Icon-Header.
        /// </summary>
        public static bool ConfirmAction(string message,
                                         string title,
                                         ConfirmKind kind = ConfirmKind.Primary,
                                         string confirmText = "Ja",
                                         string cancelText = "Nein",
                                         Window? owner = null,
                                         EFontAwesomeIcon? icon = null)
        {
            // When no icon is given, the icon is chosen from kind through DefaultIconForKind.
            var dialog = CreateActionConfirmDialog(message, title, kind, confirmText, cancelText, icon);
            // An explicit owner is used when given, otherwise the safe owner.
            dialog.Owner = owner ?? GTP.Utils.WindowHelper.GetSafeOwner();
            return dialog.ShowDialogWithTheme() ?? false;
        }

        /// <summary>
        /// Bestätigungsdialog mit explizitem Owner (analog zu Confirm-Overloads).
        /// </summary>
        public static bool ConfirmAction(string message,
                                         Window owner,
                                         string title,
                                         ConfirmKind kind = ConfirmKind.Primary,
                                         string confirmText = "Ja",
                                         string cancelText = "Nein",
                                         EFontAwesomeIcon? icon = null)
        {
            // The second argument is a string, not a Window, so overload resolution picks the
            // other ConfirmAction. This call only reorders the arguments and does not recurse.
            return ConfirmAction(message, title, kind, confirmText, cancelText, owner, icon);
        }

        /// <summary>
        /// Bestätigungsdialog mit Callback statt synchronem Rückgabewert.
        /// </summary>
        public static void ShowConfirmAction(string message,
                                             Action<bool> callback,
                                             string title,
                                             ConfirmKind kind = ConfirmKind.Primary,
                                             string confirmText = "Ja",
                                             string cancelText = "Nein",
                                             Window? owner = null,
                                             EFontAwesomeIcon? icon = null)
        {
            // Builds the same dialog as ConfirmAction, but hands back the answer through the
            // callback and ignores the return value.
            var dialog = CreateActionConfirmDialog(message, title, kind, confirmText, cancelText, icon);
            dialog.Owner = owner ?? GTP.Utils.WindowHelper.GetSafeOwner();
            dialog.ResultCallback = callback;
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Shared by ConfirmAction and ShowConfirmAction, so both apply the same title and icon
        /// fallbacks.
        /// </summary>
        private static ActionConfirmDialog CreateActionConfirmDialog(string message,
                                                                     string? title,
                                                                     ConfirmKind kind,
                                                                     string confirmText,
                                                                     string cancelText,
                                                                     EFontAwesomeIcon? icon)
        {
            return new ActionConfirmDialog(
                title ?? Consts.APP_TITLE,
                message,
                kind,
                confirmText,
                cancelText,
                icon ?? DefaultIconForKind(kind));
        }

        /// <summary>
        /// For example, Danger without an explicit icon gets the trash icon, Warning gets the
        /// triangle, and Primary or any other kind gets the question mark.
        /// </summary>
        private static EFontAwesomeIcon DefaultIconForKind(ConfirmKind kind) => kind switch
        {
            ConfirmKind.Warning => EFontAwesomeIcon.Solid_TriangleExclamation,
            ConfirmKind.Danger => EFontAwesomeIcon.Solid_Trash,
            _ => EFontAwesomeIcon.Solid_CircleQuestion,
        };

        /// <summary>
        /// Zeigt einen Löschbestätigungsdialog
        /// </summary>
        public static void ShowDeleteConfirm(string objectName, 
                                            Action<bool> callback,
                                            string? warningMessage = null,
                                            string? mainMessage = null)
        {
            // The object name and the optional texts are passed to the dialog unchanged, including
            // nulls. The answer comes back through the callback.
            var dialog = new DeleteConfirmDialog(objectName, warningMessage, mainMessage);
            dialog.Owner = WindowHelper.GetSafeOwner();
            dialog.ResultCallback = callback;
            dialog.ShowDialogWithTheme();
        }

        /// <summary>
        /// Zeigt einen Löschbestätigungsdialog und wartet synchron auf Ergebnis
        /// </summary>
        public static bool ConfirmDelete(string objectName,
                                         string? warningMessage = null,
                                         string? mainMessage = null)
        {
            var dialog = new DeleteConfirmDialog(objectName, warningMessage, mainMessage);
            dialog.Owner = WindowHelper.GetSafeOwner();
            // Synchronous variant: returns true only when the dialog result is true.
            return dialog.ShowDialogWithTheme() ?? false;
        }

        /// <summary>
        /// Zeigt einen Wiederherstellungsbestätigungsdialog mit BackupDetails
        /// </summary>
        public static bool ShowRestoreConfirm(BackupInfo backupInfo,
                                            Func<string, System.Threading.Tasks.Task> restoreAction)
        {
            // The service only passes the restore delegate on to the dialog and never invokes it
            // itself.
            var dialog = new RestoreConfirmDialog(backupInfo, restoreAction);
            dialog.Owner = WindowHelper.GetSafeOwner();
            
            // True only when the dialog reports true; a null result counts as false.
            return dialog.ShowDialogWithTheme() ?? false;
        }

        /// <summary>
        /// Zeigt einen Wiederherstellungsbestätigungsdialog mit Backup-Pfad (für Kompatibilität)
        /// </summary>
        public static bool ShowRestoreConfirm(string backupPath,
                                            Func<string, System.Threading.Tasks.Task> restoreAction)
        {
            // Same dialog, built from a backup path string instead of a BackupInfo object.
            var dialog = new RestoreConfirmDialog(backupPath, restoreAction);
            dialog.Owner = WindowHelper.GetSafeOwner();
            
            return dialog.ShowDialogWithTheme() ?? false;
        }

        /// <summary>
        /// Zeigt einen Backup-Erstellungsdialog mit Spinner
        /// </summary>
        public static bool ShowCreateBackup(string backupName,
                                            string backupPath,
                                            string databasePath,
                                            Func<string, string, string, System.Threading.Tasks.Task> createAction)
        {
            // All three strings and the create delegate go to the dialog. Only the dialog decides
            // when the delegate runs.
            var dialog = new CreateBackupDialog(backupName, backupPath, databasePath, createAction);
            dialog.Owner = WindowHelper.GetSafeOwner();
            return dialog.ShowDialogWithTheme() ?? false;
        }

        /// <summary>
        /// Zeigt Backup-Details mit Restore-Option
        /// </summary>
        public static bool ShowBackupDetails(BackupInfo backupInfo,
                                            Func<string, System.Threading.Tasks.Task>? restoreAction = null)
        {
            // The restore delegate may be null and is passed on as it is.
            var dialog = new BackupDetailDialog(backupInfo, restoreAction);
            dialog.Owner = WindowHelper.GetSafeOwner();
            return dialog.ShowDialogWithTheme() ?? false;
        }

        /// <summary>
        /// Zeigt einen Datenbankpfad-geändert-Dialog mit Neustart-Option
        /// </summary>
        public static bool ShowDatabasePathChanged(string newDatabasePath)
        {
            // Returns the dialog's result as a bool, with null counted as false.
            var dialog = new DatabasePathChangedDialog(newDatabasePath);
            dialog.Owner = WindowHelper.GetSafeOwner();
            return dialog.ShowDialogWithTheme() ?? false;
        }

        /// <summary>
        /// Zeigt einen Dialog, wenn keine aktuelle Version verfügbar ist
        /// </summary>
        public static void ShowNoUpdateAvailable(string? currentVersion = null)
        {
            // A null or empty version selects the helper overload without a version, so that
            // helper never receives an empty string.
            if (string.IsNullOrEmpty(currentVersion))
            {
                GTP.DialogWindows.NoUpdateAvailableDialog.ShowNoUpdateDialog(WindowHelper.GetSafeOwner());
            }
            else
            {
                GTP.DialogWindows.NoUpdateAvailableDialog.ShowNoUpdateDialog(WindowHelper.GetSafeOwner(), currentVersion);
            }
        }

        /// <summary>
        /// Zeigt einen Dialog, wenn eine Update-Datei vorhanden ist und zum Ausführen bereit ist
        /// </summary>
        public static void ShowUpdateAvailable(string message)
        {
            // The message is passed through unchanged, and nothing is returned to the caller.
            GTP.DialogWindows.UpdateAvailableDialog.ShowUpdateDialog(WindowHelper.GetSafeOwner(), message);
        }

        /// <summary>
        /// Zeigt einen Dialog für Netzwerk-Standort-Optionen bei UNC-Pfaden
        /// </summary>
        public static GTP.DialogWindows.NetworkLocationConfirmDialog.NetworkLocationChoice ShowNetworkLocationConfirm(string networkPath, Window? owner = null)
        {
            // The owner falls back to the safe owner when none is given.
            var dialog = new GTP.DialogWindows.NetworkLocationConfirmDialog(networkPath);
            dialog.Owner = owner ?? WindowHelper.GetSafeOwner();
            
            if (dialog.ShowDialogWithTheme() == true)
            {
                // UserChoice is read only after a true result. Any other result returns None.
                return dialog.UserChoice;
            }
            
            return GTP.DialogWindows.NetworkLocationConfirmDialog.NetworkLocationChoice.None;
        }

        /// <summary>
        /// Zeigt den Auswahl-Dialog zwischen Lokal / Netzwerk / externe Datenbank.
        /// Liefert <c>null</c>, wenn der Benutzer abgebrochen hat.
        /// </summary>
        public static DatabaseConnectionKind? ShowConnectionTarget(DatabaseConnectionKind currentKind,
            Window? owner = null)
        {
            var dialog = new DatabaseConnectionTargetDialog(currentKind);
            dialog.Owner = owner ?? WindowHelper.GetSafeOwner();
            // Returns null for any result other than true. This lets callers tell a cancel apart
            // from the user confirming currentKind.
            return dialog.ShowDialogWithTheme() == true ? dialog.SelectedKind : null;
        }

        /// <summary>
        /// Zeigt einen Dialog für Migrations-Optionen beim Umzug zwischen Lokal und Netzwerk.
        /// Legacy-Overload mit nur einer MigrationDirection; Server-Targets liefert
        /// der Aufrufer stattdessen über die (Source, Target)-Variante.
        /// </summary>
        public static GTP.DialogWindows.NetworkMigrationDialog.NetworkMigrationOption ShowNetworkMigration(
            GTP.DialogWindows.NetworkMigrationDialog.MigrationDirection direction =
                GTP.DialogWindows.NetworkMigrationDialog.MigrationDirection.LocalToNetwork,
            Window? owner = null)
        {
            // Only the direction is given here. A null owner falls back to the safe owner.
            var dialog = new GTP.DialogWindows.NetworkMigrationDialog(direction);
            dialog.Owner = owner ?? WindowHelper.GetSafeOwner();

            if (dialog.ShowDialogWithTheme() == true)
            {
                // SelectedOption is read only when the dialog reports true.
                return dialog.SelectedOption;
            }

            // None stands for cancel or a closed dialog.
            return GTP.DialogWindows.NetworkMigrationDialog.NetworkMigrationOption.None;
        }

        /// <summary>
        /// Migrations-Optionen für beliebige Source/Target-Kombinationen.
        /// </summary>
        public static GTP.DialogWindows.NetworkMigrationDialog.NetworkMigrationOption ShowNetworkMigration(
            GTP.Config.DatabaseConnectionKind sourceKind,
            GTP.Config.DatabaseConnectionKind targetKind,
            Window? owner = null)
        {
            // The dialog is built from a source and a target connection kind instead of a single
            // direction.
            var dialog = new GTP.DialogWindows.NetworkMigrationDialog(sourceKind, targetKind);
            dialog.Owner = owner ?? WindowHelper.GetSafeOwner();

            if (dialog.ShowDialogWithTheme() == true)
            {
                return dialog.SelectedOption;
            }

            // As in the other overload, any result other than true gives None.
            return GTP.DialogWindows.NetworkMigrationDialog.NetworkMigrationOption.None;
        }
    }
}
