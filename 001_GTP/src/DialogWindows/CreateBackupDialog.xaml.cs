/*
 * Runs a database backup as a dialog in three phases: confirmation, progress, and then a success
 * or error result. Each phase is switched by a bool property, and the window binds to its own
 * properties. The backup work itself is done by the caller's createAction delegate. The dialog
 * drives the phases around it, shows stepped progress, reads the written file's size and reports a
 * failure with the exception message. DialogResult is true only when the dialog is closed from the
 * success view.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using GTP.Extensions;
using Telerik.Windows.Controls;

namespace GTP.DialogWindows
{
    public partial class CreateBackupDialog : Window, INotifyPropertyChanged
    {
        private readonly string _backupName;
        private readonly string _backupPath;
        private readonly string _databasePath;
        /// <summary>
        /// This is called with the backup name, the backup path and the current AdditionalInfo
        /// text, in that order.
        /// </summary>
        private readonly Func<string, string, string, Task> _createAction;

        /// <summary>
        /// The dialog opens in the confirmation phase, and the phase setters below move it forward
        /// one flag at a time.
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

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsConfirmationPhase 
        { 
            get => _isConfirmationPhase; 
            set { _isConfirmationPhase = value; OnPropertyChanged(); } 
        }
        public bool IsProgressPhase 
        { 
            get => _isProgressPhase; 
            set { _isProgressPhase = value; OnPropertyChanged(); } 
        }
        public bool IsResultPhase 
        { 
            get => _isResultPhase; 
            set { _isResultPhase = value; OnPropertyChanged(); } 
        }
        public bool IsSuccess 
        { 
            get => _isSuccess; 
            set { _isSuccess = value; OnPropertyChanged(); } 
        }
        public bool IsError 
        { 
            get => _isError; 
            set { _isError = value; OnPropertyChanged(); } 
        }
        public double ProgressValue 
        { 
            get => _progressValue; 
            set { _progressValue = value; OnPropertyChanged(); } 
        }
        public string ProgressText 
        { 
            get => _progressText; 
            set { _progressText = value; OnPropertyChanged(); } 
        }
        public string ErrorMessage 
        { 
            get => _errorMessage; 
            set { _errorMessage = value; OnPropertyChanged(); } 
        }
        public string BackupName => _backupName;
        public string BackupPath => _backupPath;
        public string DatabasePath => _databasePath;
        /// <summary>
        /// This is computed on every read, so it shows the time the binding last evaluated rather
        /// than the time the dialog was created.
        /// </summary>
        public string CreationTime => DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
        
        public string BackupSize 
        { 
            get => _backupSize; 
            set { _backupSize = value; OnPropertyChanged(); } 
        }
        
        public string AdditionalInfo 
        { 
            get => _additionalInfo; 
            set { _additionalInfo = value; OnPropertyChanged(); } 
        }

		/// <summary>
		/// Fields are assigned before InitializeComponent and DataContext, so the first binding
		/// pass already sees the names and paths.
		/// </summary>
		public CreateBackupDialog(string backupName, string backupPath, string databasePath, Func<string, string, string, Task> createAction)
        {
            _backupName = backupName;
            _backupPath = backupPath;
            _databasePath = databasePath;
            _createAction = createAction;

            InitializeComponent();
            this.ApplyThemeTitleBar();
            DataContext = this;
        }

        /// <summary>
        /// Click handlers must return void, so the await happens here. StartCreateProcessAsync
        /// catches the exceptions from its steps itself.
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
                // GetDirectoryName returns null for a root path, and Directory.Exists(null) is
                // false, so no process is started in that case.
                var directory = Path.GetDirectoryName(_backupPath);
                if (Directory.Exists(directory))
                {
                    // The /select switch opens the folder with the backup file highlighted.
                    Process.Start("explorer.exe", $"/select,\"{_backupPath}\"");
                }
            }
            catch (Exception)
            {
                // Fehler ignorieren - Ordner kann nicht geöffnet werden
            }
        }

        private void CloseSuccessButton_Click(object sender, RoutedEventArgs e)
        {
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
                // Phase 2: Fortschritt anzeigen
                IsConfirmationPhase = false;
                IsProgressPhase = true;

                // Fortschritt: Datenbank lesen
                await UpdateProgressAsync(10, "Datenbank wird gelesen...");
                // The percentages and delays are fixed steps that pace the display. Only
                // _createAction below does backup work, between the 50 and 80 marks.
                await Task.Delay(300);

                // Fortschritt: Datei vorbereiten
                await UpdateProgressAsync(30, "Backup-Datei wird vorbereitet...");
                await Task.Delay(200);

                // Fortschritt: Kopieren
                await UpdateProgressAsync(50, "Daten werden kopiert...");

                // Backup durchführen
                await _createAction(_backupName, _backupPath, AdditionalInfo);

                // Fortschritt: Abschluss
                await UpdateProgressAsync(80, "Backup wird finalisiert...");
                // These steps are reached only if _createAction finished without throwing;
                // otherwise control jumps to the outer catch and the error view.
                await Task.Delay(300);

                // Fortschritt: Fertig
                await UpdateProgressAsync(100, "Backup erfolgreich erstellt!");
                await Task.Delay(500);

                // Dateigröße ermitteln
                try
                {
                    // Size lookup is kept apart from the backup result. A missing or unreadable
                    // file shows Unbekannt but still ends in the success view.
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

                // Erfolg anzeigen
                ShowSuccessResult();
            }
            catch (Exception ex)
            {
                // Fehler anzeigen
                ShowErrorResult(ex.Message);
            }
        }

        /// <summary>
        /// Sets both bound values and then yields for 50 ms, so the UI thread can render the change
        /// before the next step continues.
        /// </summary>
        private async Task UpdateProgressAsync(double value, string text)
        {
            ProgressValue = value;
            ProgressText = text;
            await Task.Delay(50); // UI aktualisieren lassen
        }

        private void ShowSuccessResult()
        {
            // The progress view is switched off and the result view on. IsSuccess and IsError are
            // always set as opposites.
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
            // Only the exception's Message is kept, not its type or stack.
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the TB unit is reached. 1536 bytes
        /// gives 1.5 KB, 5242880 gives 5 MB, and larger sizes stay in TB. The 0.## format drops
        /// trailing zeros and uses the current culture's decimal separator.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double dblBytes = bytes;
            int i = 0;
            while (dblBytes >= 1024 && i < suffix.Length - 1)
            {
                dblBytes /= 1024;
                i++;
            }
            return $"{dblBytes:0.##} {suffix[i]}";
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName supplies the calling property's name, so each setter raises its own
            // change notification.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
