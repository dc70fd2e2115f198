/*
 * Drives a backup dialog through a confirmation, a progress and a result phase by switching bound
 * boolean flags, with the window itself as DataContext. The constructor stores the backup name,
 * the target path, the database path and a caller-supplied asynchronous action. The create button
 * runs StartCreateProcessAsync, which hides the confirmation, posts staged progress values around
 * one call to that action, and reads the written file's size. It then switches to the success
 * result, or to the error result with the exception message if any step throws. Each result button
 * sets DialogResult and closes the window.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Modern dialog for creating database backups with three-phase flow
    /// Phase 1: Confirmation with backup details
    /// Phase 2: Progress indicator during backup creation
    /// Phase 3: Success or error result
    /// </summary>
    public partial class CreateBackupDialog : Window, INotifyPropertyChanged
    {
        private readonly string _backupName;
        private readonly string _backupPath;
        private readonly string _databasePath;
        /// <summary>
        /// The action receives the backup name, the backup path and AdditionalInfo, in that order.
        /// The database path is never passed to it and is only exposed for display.
        /// </summary>
        private readonly Func<string, string, string, Task> _createAction;
        
        /// <summary>
        /// The dialog starts in the confirmation phase. Each transition below clears the previous
        /// phase flag as it sets the next, so the bindings show one phase at a time.
        /// </summary>
        private bool _isConfirmationPhase = true;
        private bool _isProgressPhase = false;
        private bool _isResultPhase = false;
        private bool _isSuccess = false;
        private bool _isError = false;
        private double _progressValue = 0;
        private string _progressText = "Vorbereitung...";
        private string _errorMessage = string.Empty;
        private string _backupSize = string.Empty;
        private string _additionalInfo = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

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

        // Confirmation phase properties
        public string BackupName => _backupName;
        public string BackupPath => _backupPath;
        public string DatabasePath => _databasePath;
        /// <summary>
        /// Computed from the clock on every read, so it shows when the binding read it, not when
        /// the backup file was written. The format is day.month.year with 24-hour time.
        /// </summary>
        public string CreationTime => DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
        
        public string BackupSize
        {
            get => _backupSize;
            set
            {
                _backupSize = value;
                OnPropertyChanged();
            }
        }

        public string AdditionalInfo
        {
            get => _additionalInfo;
            set
            {
                _additionalInfo = value;
                OnPropertyChanged();
            }
        }

        public CreateBackupDialog(string backupName, string backupPath, string databasePath, Func<string, string, string, Task> createAction)
        {
            _backupName = backupName;
            _backupPath = backupPath;
            _databasePath = databasePath;
            _createAction = createAction;
            
            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            // Assigned after InitializeComponent so the XAML bindings resolve against this window.
            // Each setter above raises PropertyChanged with its own property name through
            // CallerMemberName.
            DataContext = this;
        }

        /// <summary>
        /// Exceptions from the backup steps are caught inside StartCreateProcessAsync and turned
        /// into the error phase, so none reach this async void handler.
        /// </summary>
        private async void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            await StartCreateProcessAsync();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var directory = Path.GetDirectoryName(_backupPath);
                if (Directory.Exists(directory))
                {
                    // The /select switch opens Explorer on the containing folder with the backup
                    // file highlighted. The path is quoted so that spaces in it survive.
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{_backupPath}\"");
                }
            }
            catch (Exception)
            {
                // Silently fail - user can navigate manually if needed
            }
        }

        private void CloseSuccessButton_Click(object sender, RoutedEventArgs e)
        {
            // Only this button returns true. Cancel and the error close both return false, so a
            // caller can read true as a completed backup.
            DialogResult = true;
            Close();
        }

        private void CloseErrorButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async Task StartCreateProcessAsync()
        {
            try
            {
                // Switch to progress phase
                IsConfirmationPhase = false;
                IsProgressPhase = true;

                // Simulate progress updates while performing actual backup
                await UpdateProgressAsync(10, "Datenbank wird gelesen...");
                await Task.Delay(300);

                await UpdateProgressAsync(30, "Backup-Datei wird vorbereitet...");
                await Task.Delay(200);

                // The percentages are fixed stages, not measured progress, and the real work runs
                // only between 50 and 80. The delays add about 1.55 s per run: 300 + 200 + 300 +
                // 500 ms, plus 50 ms for each of the five updates.
                await UpdateProgressAsync(50, "Daten werden kopiert...");

                // Perform actual backup operation
                await _createAction.Invoke(_backupName, _backupPath, AdditionalInfo);

                await UpdateProgressAsync(80, "Backup wird finalisiert...");
                await Task.Delay(300);

                await UpdateProgressAsync(100, "Backup erfolgreich erstellt!");
                await Task.Delay(500);

                // Get file size for success message
                try
                {
                    // Read after the action has finished. A missing file or an IO error sets the
                    // size to "Unbekannt", but the success phase is still shown.
                    var fileInfo = new FileInfo(_backupPath);
                    if (fileInfo.Exists)
                    {
                        BackupSize = FormatFileSize(fileInfo.Length);
                    }
                    else
                    {
                        BackupSize = "Unbekannt";
                    }
                }
                catch
                {
                    BackupSize = "Unbekannt";
                }

                // Switch to success phase
                ShowSuccessResult();
            }
            catch (Exception ex)
            {
                // Switch to error phase
                ShowErrorResult(ex.Message);
            }
        }

        /// <summary>
        /// Sets the value before the text, then yields 50 ms so the UI can render the stage before
        /// the next one starts.
        /// </summary>
        private async Task UpdateProgressAsync(double value, string text)
        {
            ProgressValue = value;
            ProgressText = text;
            await Task.Delay(50);
        }

        private void ShowSuccessResult()
        {
            // IsSuccess and IsError are set as a pair, so only one result panel is visible.
            IsProgressPhase = false;
            IsResultPhase = true;
            IsSuccess = true;
            IsError = false;
        }

        private void ShowErrorResult(string errorMessage)
        {
            IsProgressPhase = false;
            IsResultPhase = true;
            IsSuccess = false;
            IsError = true;
            ErrorMessage = errorMessage;
        }

        private string FormatFileSize(long bytes)
        {
            // Divides by 1024 until the value drops below 1024 or TB is reached. For example,
            // 1,572,864 bytes goes to 1536 KB and then 1.5 MB, giving "1.5 MB". Zero bytes gives
            // "0 B", and larger sizes stay in TB.
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            // The "0.##" format drops trailing zeros, and its decimal separator follows the
            // current culture.
            return $"{len:0.##} {sizes[order]}";
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
