using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Telerik.Windows.Controls;
using Microsoft.Extensions.Logging;
using GTP.Config;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;
using GTP.Extensions;
using System.Runtime.CompilerServices;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Modern dialog for database path changes with countdown timer and restart functionality
    /// </summary>
    public partial class DatabasePathChangedDialog : Window, INotifyPropertyChanged
    {
        private readonly string _newDatabasePath;
        private DispatcherTimer? _countdownTimer;
        private int _countdownSeconds = 60;
        private string _restartButtonText = "Jetzt neu starten";
        private bool _isRestarting;
        private bool _restartFailed;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string NewDatabasePath => _newDatabasePath;

        public string RestartButtonText
        {
            get => _restartButtonText;
            set
            {
                _restartButtonText = value;
                OnPropertyChanged(nameof(RestartButtonText));
            }
        }

        /// <summary>
        /// Checked on each read, which queries drive information for drive-letter paths.
        /// </summary>
        public bool IsNetworkPath => IsNetworkLocation(_newDatabasePath);
        public bool IsLocalPath => !IsNetworkPath;

        public string InstallationTypeTitle
        {
            get
            {
                return IsLocalPath switch
                {
                    true => "Einzelplatzinstallation aktiviert",
                    false => "Mehrbenutzerbetrieb aktiviert"
                };
            }
        }

        public string InstallationTypeDescription
        {
            get
            {
                return IsLocalPath switch
                {
                    true => "Die Datenbank befindet sich lokal auf diesem Computer und ist nur von diesem Arbeitsplatz aus zugänglich.",
                    false => "Die Datenbank befindet sich auf einem Netzwerkshare und kann von mehreren Arbeitsplätzen gleichzeitig genutzt werden."
                };
            }
        }

        public string CollaborationHint
        {
            get
            {
                return IsLocalPath switch
                {
                    true => "Hinweis: Für die Zusammenarbeit mit anderen Arbeitsplätzen stehen Ihnen die Import- und Export-Funktionen zur Verfügung, um Daten auszutauschen.",
                    false => "Wichtig: Alle anderen Arbeitsplätze müssen den exakt gleichen Datenbankpfad verwenden, um kollaborativ arbeiten zu können. Teilen Sie diesen Pfad mit allen Benutzern."
                };
            }
        }

        public DatabasePathChangedDialog(string newDatabasePath)
        {
            _newDatabasePath = newDatabasePath;
            
            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            DataContext = this;

            // Start countdown timer when dialog loads
            Loaded += (s, e) => StartCountdownTimer();
        }

        private void RestartButton_Click(object sender, RoutedEventArgs e)
        {
            RestartApplication();
        }

        /// <summary>
        /// Checks if the given path is a network location (UNC path or mapped network drive)
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <returns>True if the path is a network location, false otherwise</returns>
        private bool IsNetworkLocation(string? path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return false;

                // Check for UNC path (\\server\share)
                if (path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
                    return true;

                // Check if it's a mapped network drive
                if (System.IO.Path.IsPathRooted(path) && path.Length >= 2 && path[1] == ':')
                {
                    var driveLetter = path[0];
                    var driveInfo = new DriveInfo(driveLetter.ToString());
                    
                    if (driveInfo.IsReady && driveInfo.DriveType == DriveType.Network)
                        return true;
                }

                return false;
            }
            catch (Exception)
            {
                // If we can't determine, assume it's not a network path
                return false;
            }
        }

        /// <summary>
        /// Starts the countdown timer that will automatically restart the application after 60 seconds
        /// </summary>
        private void StartCountdownTimer()
        {
            _countdownSeconds = 60;
            UpdateRestartButtonText();

            _countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            _countdownTimer.Tick += (sender, e) =>
            {
                // The first tick comes one second after Start, so the button shows 60 down to 1
                // before the restart fires at 0.
                _countdownSeconds--;
                
                if (_countdownSeconds <= 0)
                {
                    _countdownTimer?.Stop();
                    RestartApplication();
                }
                else
                {
                    UpdateRestartButtonText();
                }
            };

            _countdownTimer.Start();
        }

        /// <summary>
        /// Updates the restart button text with the remaining countdown
        /// </summary>
        private void UpdateRestartButtonText()
        {
            RestartButtonText = $"Jetzt neu starten ({_countdownSeconds})";
        }

        /// <summary>
        /// Restarts the application
        /// </summary>
        private void RestartApplication()
        {
            if (_isRestarting) return;
            _isRestarting = true;
            try
            {
                // Stop the countdown timer
                _countdownTimer?.Stop();
                
                // Setting DialogResult on a modal window also begins closing it, which enters
                // OnClosing.
                DialogResult = true;

                // Get current process info
                var currentProcess = Process.GetCurrentProcess();
                var executablePath = currentProcess.MainModule?.FileName;

                if (!string.IsNullOrEmpty(executablePath))
                {
                    // Start new instance
                    var startInfo = new ProcessStartInfo(executablePath)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Environment.CurrentDirectory
                    };

                    Process.Start(startInfo);

                    // Shut down current instance
                    Environment.Exit(0);
                }
                else
                {
                    throw new InvalidOperationException("Could not determine executable path");
                }
            }
            catch (Exception ex)
            {
                _restartFailed = true;
                MessageBox.Show(
                    $"Fehler beim Neustart: {ex.Message}\n\nBitte starten Sie die Anwendung manuell neu.",
                    "Neustart fehlgeschlagen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                DialogResult = false;
                // Deferred, because Close may not be called while the window is already closing.
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stop timer when dialog is closed
            _countdownTimer?.Stop();
            base.OnClosed(e);
        }

        /// <summary>
        /// Every close request, including the X button and Alt+F4, is turned into a restart
        /// attempt; only after a failed restart does the window close.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Prevent closing without action
            e.Cancel = true;
            
            // If user tries to close without clicking restart button, trigger restart
            RestartApplication();
            e.Cancel = !_restartFailed;
        }
    }
}
