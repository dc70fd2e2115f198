/*
 * Confirms, runs and reports the restore of one backup file in a single window that moves from a
 * confirmation phase to a progress phase to a result phase. The restore button starts
 * StartRestoreProcessAsync, which advances a progress bar with fixed pauses around the injected
 * restore callback. On success it switches to the result phase and starts a five-second countdown
 * that relaunches the current executable and exits the process. Any exception is shown as the
 * error result instead. The window is its own binding source, and OnClosing blocks closing while
 * the restore runs and turns a close after success into a restart.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using GTP.Entities;
using GTP.Extensions;

namespace GTP.DialogWindows;

public partial class RestoreConfirmDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Null when the path-only constructor is used, so BackupName and BackupDate fall back to
    /// reading the file path.
    /// </summary>
    private readonly BackupInfo? _backupInfo;
    private readonly string _backupPath;
    private readonly Func<string, Task> _restoreAction;
    private System.Windows.Threading.DispatcherTimer? _countdownTimer;
    /// <summary>
    /// Seconds left before the automatic restart; StartCountdownTimer resets it to 5 each time it
    /// runs.
    /// </summary>
    private int _countdownSeconds = 5;

    // Phase visibility
    private bool _isConfirmationPhase = true;
    /// <summary>
    /// StartRestoreProcessAsync, ShowSuccessResult and ShowErrorResult change these flags together,
    /// so that at most one phase flag is true after each of them finishes.
    /// </summary>
    private bool _isProgressPhase = false;
    private bool _isResultPhase = false;
    private bool _isSuccess = false;
    private bool _isError = false;

    // Progress properties
    private double _progressValue = 0;
    private string _progressText = "Vorbereitung...";
    private string _errorMessage = string.Empty;
    private string _restartButtonText = "Jetzt neu starten";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Initializes a new instance of the RestoreConfirmDialog window.
    /// </summary>
    /// <param name="backupInfo">Information about the backup to restore</param>
    /// <param name="restoreAction">Callback that performs the actual restore operation</param>
    public RestoreConfirmDialog(BackupInfo backupInfo, Func<string, Task> restoreAction)
    {
        _backupInfo = backupInfo;
        _backupPath = backupInfo.FullPath;
        _restoreAction = restoreAction;
        InitializeComponent();
        this.ApplyThemeTitleBar();
        // The XAML bindings resolve against this window's properties, and each setter raises
        // PropertyChanged so the bound controls refresh.
        DataContext = this;
    }

    /// <summary>
    /// Initializes a new instance of the RestoreConfirmDialog window with just a file path.
    /// </summary>
    /// <param name="backupPath">Full path to the backup file</param>
    /// <param name="restoreAction">Callback that performs the actual restore operation</param>
    public RestoreConfirmDialog(string backupPath, Func<string, Task> restoreAction)
    {
        _backupPath = backupPath;
        _restoreAction = restoreAction;
        InitializeComponent();
        this.ApplyThemeTitleBar();
        DataContext = this;
    }

    #region Properties

    public bool IsConfirmationPhase
    {
        get => _isConfirmationPhase;
        set
        {
            _isConfirmationPhase = value;
            OnPropertyChanged();
        }
    }

    public bool IsProgressPhase
    {
        get => _isProgressPhase;
        set
        {
            _isProgressPhase = value;
            OnPropertyChanged();
        }
    }

    public bool IsResultPhase
    {
        get => _isResultPhase;
        set
        {
            _isResultPhase = value;
            OnPropertyChanged();
        }
    }

    public bool IsSuccess
    {
        get => _isSuccess;
        set
        {
            _isSuccess = value;
            OnPropertyChanged();
        }
    }

    public bool IsError
    {
        get => _isError;
        set
        {
            _isError = value;
            OnPropertyChanged();
        }
    }

    public double ProgressValue
    {
        get => _progressValue;
        set
        {
            _progressValue = value;
            OnPropertyChanged();
        }
    }

    public string ProgressText
    {
        get => _progressText;
        set
        {
            _progressText = value;
            OnPropertyChanged();
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            _errorMessage = value;
            OnPropertyChanged();
        }
    }

    public string RestartButtonText
    {
        get => _restartButtonText;
        set
        {
            _restartButtonText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Prefers the name from BackupInfo; otherwise it uses the file name without its extension, so
    /// a path ending in "x.db" shows as "x".
    /// </summary>
    public string BackupName => _backupInfo?.Name ?? Path.GetFileNameWithoutExtension(_backupPath);
    public string BackupDate => _backupInfo?.CreateDate.ToString("dd.MM.yyyy HH:mm:ss") ?? 
        (File.Exists(_backupPath) ? new FileInfo(_backupPath).CreationTime.ToString("dd.MM.yyyy HH:mm:ss") : "Unbekannt");
    /// <summary>
    /// Reads the file system on every get; a missing file or any exception from FileInfo, such as
    /// an invalid path, yields "Unbekannt".
    /// </summary>
    public string BackupSize
    {
        get
        {
            try
            {
                var fileInfo = new FileInfo(_backupPath);
                return fileInfo.Exists ? FormatFileSize(fileInfo.Length) : "Unbekannt";
            }
            catch
            {
                return "Unbekannt";
            }
        }
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Exceptions thrown during the restore are caught inside StartRestoreProcessAsync, so none
    /// escape this async void handler.
    /// </summary>
    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        await StartRestoreProcessAsync();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void RestartButton_Click(object sender, RoutedEventArgs e)
    {
        RestartApplication();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    #endregion

    #region Restore Logic

    /// <summary>
    /// Only the 70 percent step does real work; the other steps are fixed pauses. If the callback
    /// throws, the catch shows its message, and the progress bar stays at the value it last
    /// reached.
    /// </summary>
    private async Task StartRestoreProcessAsync()
    {
        try
        {
            // Switch to progress phase
            IsConfirmationPhase = false;
            IsProgressPhase = true;

            await UpdateProgressAsync(10, "Datenbankverbindung wird geschlossen...");
            await Task.Delay(500);

            await UpdateProgressAsync(30, "Backup wird validiert...");
            await Task.Delay(300);

            await UpdateProgressAsync(50, "Datenbank wird gesichert...");
            await Task.Delay(400);

            // Perform restore
            await UpdateProgressAsync(70, "Backup wird wiederhergestellt...");
            // The callback receives the same path that BackupSize and BackupName read.
            await _restoreAction(_backupPath);

            await UpdateProgressAsync(90, "Wiederherstellung wird abgeschlossen...");
            await Task.Delay(300);

            // Complete
            await UpdateProgressAsync(100, "Wiederherstellung erfolgreich!");
            await Task.Delay(500);

            // Show success result
            ShowSuccessResult();
        }
        catch (Exception ex)
        {
            // Show error result
            ShowErrorResult(ex.Message);
        }
    }

    /// <summary>
    /// The short delay yields to the dispatcher so the new value and text can render before the
    /// next step runs.
    /// </summary>
    private async Task UpdateProgressAsync(double value, string text)
    {
        ProgressValue = value;
        ProgressText = text;
        await Task.Delay(50); // Small delay for UI update
    }

    private void ShowSuccessResult()
    {
        IsProgressPhase = false;
        IsResultPhase = true;
        IsSuccess = true;
        IsError = false;

        // Start countdown for automatic restart
        StartCountdownTimer();
    }

    private void ShowErrorResult(string errorMessage)
    {
        IsProgressPhase = false;
        IsResultPhase = true;
        IsSuccess = false;
        IsError = true;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Trace: the text starts at "(5)", ticks one second apart show 4, 3, 2 and 1, and the fifth
    /// tick reaches 0, which stops the timer and restarts the application about five seconds after
    /// success.
    /// </summary>
    private void StartCountdownTimer()
    {
        _countdownSeconds = 5;
        UpdateRestartButtonText();

        _countdownTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        _countdownTimer.Tick += (sender, e) =>
        {
            _countdownSeconds--;
            // The "<= 0" test also ends the countdown if the counter has already passed zero.
            if (_countdownSeconds <= 0)
            {
                _countdownTimer.Stop();
                RestartApplication();
            }
            else
            {
                UpdateRestartButtonText();
            }
        };

        _countdownTimer.Start();
    }

    private void UpdateRestartButtonText()
    {
        RestartButtonText = $"Jetzt neu starten ({_countdownSeconds})";
    }

    /// <summary>
    /// Launches a new instance of the running executable with shell execute and the current working
    /// directory, then ends this process with exit code 0. An empty module path throws into the
    /// catch, so every failure here becomes an error result.
    /// </summary>
    private void RestartApplication()
    {
        try
        {
            _countdownTimer?.Stop();

            // Close dialog with success
            DialogResult = true;

            // Get current application path
            string? appPath = Process.GetCurrentProcess().MainModule?.FileName;

            if (!string.IsNullOrEmpty(appPath))
            {
                // Start new instance
                Process.Start(new ProcessStartInfo(appPath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Environment.CurrentDirectory
                });

                // Shutdown current instance
                Environment.Exit(0);
            }
            else
            {
                throw new InvalidOperationException("Could not determine executable path");
            }
        }
        catch (Exception ex)
        {
            // Because ShowErrorResult sets IsSuccess to false, a later close no longer triggers
            // another restart through OnClosing.
            ErrorMessage = $"Fehler beim Neustart: {ex.Message}";
            ShowErrorResult(ErrorMessage);
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest suffix is reached. For example,
    /// 1536 gives "1.5 KB", 1023 gives "1023 B", and values beyond TB stay in TB. The "0.##" format
    /// keeps up to two decimals.
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int suffixIndex = 0;

        while (size >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            size /= 1024;
            suffixIndex++;
        }

        return $"{size:0.##} {suffixes[suffixIndex]}";
    }

    /// <summary>
    /// CallerMemberName fills in the calling setter's property name, so each setter calls this
    /// without arguments.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Stopping the timer here keeps a pending Tick from restarting the application after the
    /// window is gone.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _countdownTimer?.Stop();
        base.OnClosed(e);
    }

    /// <summary>
    /// After a success, closing is cancelled and replaced by an immediate restart. During the
    /// progress phase, closing is simply refused. In the confirmation or error state the window
    /// closes normally.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (IsSuccess && IsResultPhase)
        {
            // If success, trigger restart
            e.Cancel = true;
            RestartApplication();
        }
        else if (IsProgressPhase)
        {
            // The restore is still running; the window stays open until a result is shown.
            e.Cancel = true;
        }
        else
        {
            _countdownTimer?.Stop();
            base.OnClosing(e);
        }
    }

    #endregion
}
