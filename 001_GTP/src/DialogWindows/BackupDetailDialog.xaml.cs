/*
 * Shows one backup's details (name, date, kind, file, size, notes). "Wiederherstellen" is offered
 * only when a restore action was handed in and the file still exists; it hands over to the restore
 * confirmation, which does the restore and the restart. DialogResult is true only when a restore
 * was confirmed there.
 */
using System.Windows;
using GTP.Entities;
using GTP.Extensions;
using GTP.Services;

namespace GTP.DialogWindows;

public partial class BackupDetailDialog : Window
{
    private readonly BackupInfo _backupInfo;
    private readonly Func<string, Task>? _restoreAction;

    public BackupDetailDialog(BackupInfo backupInfo, Func<string, Task>? restoreAction = null)
    {
        _backupInfo = backupInfo;
        _restoreAction = restoreAction;
        InitializeComponent();
        this.ApplyThemeTitleBar();
        DataContext = this;

        RestoreButton.Visibility = restoreAction != null && File.Exists(backupInfo.FullPath)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public string BackupName => _backupInfo.Name;
    public string FullPath => _backupInfo.FullPath;
    public string? AdditionalInfo => string.IsNullOrWhiteSpace(_backupInfo.AdditionalInfo) ? "-" : _backupInfo.AdditionalInfo;
    public string CreateDateLabel => _backupInfo.CreateDate.ToString("dd.MM.yyyy HH:mm:ss");
    public string TypeLabel => _backupInfo.Type == BackupType.Automatic ? "Automatische Sicherung" : "Manuelle Sicherung";

    /// <summary>
    /// The file size in MB, or a note when the file is no longer there.
    /// </summary>
    public string SizeLabel => File.Exists(_backupInfo.FullPath)
        ? $"{new FileInfo(_backupInfo.FullPath).Length / 1024.0 / 1024.0:0.00} MB"
        : "Datei nicht gefunden";

    private void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (_restoreAction == null) return;

        if (DialogService.ShowRestoreConfirm(_backupInfo, _restoreAction))
        {
            DialogResult = true;
            Close();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
