/*
 * Context-menu clicks on backup entries are routed to the view model's commands. Each handler
 * reads the menu item's Tag to choose which list's selected backup to act on, then runs the
 * details or restore command only if a backup is selected and the command can execute.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using GTP.Services;
using GTP.ViewModels;
using GTP.Entities;
using GTP.Controls;

namespace GTP.Views
{
    public partial class BackupView : UserControl
    {
        public BackupView()
        {
            InitializeComponent();
        }

        private void ShowDetailsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem &&
                menuItem.Tag is string source &&
                DataContext is BackupViewModel vm)
            {
                // A Tag of "Manual" takes SelectedManualBackup and "Automatic" takes
                // SelectedAutomaticBackup. Any other Tag gives null, so the click does nothing.
                BackupInfo? target = source == "Manual" ? vm.SelectedManualBackup : source == "Automatic" ? vm.SelectedAutomaticBackup : null;
                if (target != null && vm.ShowBackupDetailsCommand.CanExecute(target))
                {
                    vm.ShowBackupDetailsCommand.Execute(target);
                }
            }
        }

        private void RestoreMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem &&
                menuItem.Tag is string source &&
                DataContext is BackupViewModel vm)
            {
                // This uses the same Tag rule as the details handler, so both menu items need
                // matching Tag values.
                BackupInfo? target = source == "Manual" ? vm.SelectedManualBackup : source == "Automatic" ? vm.SelectedAutomaticBackup : null;
                if (target != null && vm.RestoreBackupCommand.CanExecute(target))
                {
                    vm.RestoreBackupCommand.Execute(target);
                }
            }
        }
    }
}
