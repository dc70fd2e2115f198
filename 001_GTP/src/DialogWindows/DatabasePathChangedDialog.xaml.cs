/*
 * Tells the user that the database location has changed and restarts the program, either from the
 * button or after a 60-second countdown. The window is its own data context. The path-derived
 * properties are computed from the path given to the constructor, and only the button caption
 * raises change notifications as the timer ticks. The countdown starts once the window has loaded.
 * Every route out of the window, including the frame's close button, goes through
 * RestartApplication, which launches a new instance of the running executable and ends this
 * process.
 */
using FontAwesome6;
using GTP.Config;
using GTP.Extensions;
using GTP.Services;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace GTP.DialogWindows
{
    public partial class DatabasePathChangedDialog : Window, INotifyPropertyChanged
    {
        private readonly string _newDatabasePath;
        /// <summary>
        /// Created when the window loads, and stopped on restart and when the window closes.
        /// </summary>
        private DispatcherTimer? _countdownTimer;
        /// <summary>
        /// Seconds left before the automatic restart; reset to 60 each time the countdown starts.
        /// </summary>
        private int _countdownSeconds = 60;
        /// <summary>
        /// Caption shown only until the window has loaded and the countdown replaces it.
        /// </summary>
        private string _restartButtonText = "Jetzt neu starten";
        /// <summary>
        /// Set while a restart is in progress, so a close request raised by it does not start another.
        /// </summary>
        private bool _isRestarting;
        /// <summary>
        /// Set once a restart has failed and the user was warned; the window may then close.
        /// </summary>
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

        // Network installation properties
        public DatabaseConnectionKind ConnectionKind => DatabasePathValidationService.ClassifyPath(_newDatabasePath);
        /// <summary>
        /// ConnectionKind classifies the path again on every read. Every kind other than Local
        /// counts as network, so NetworkShare and WebDav both show the network icon and exactly one
        /// of the two icons is visible.
        /// </summary>
        public bool IsNetworkPath => ConnectionKind != DatabaseConnectionKind.Local;
        public bool IsLocalPath => ConnectionKind == DatabaseConnectionKind.Local;

        /// <summary>
        /// Kinds without a case of their own fall back to the local title, as they do for the hint
        /// below.
        /// </summary>
        public string InstallationTypeTitle => ConnectionKind switch
        {
            DatabaseConnectionKind.NetworkShare => "Netzwerklaufwerk aktiviert",
            DatabaseConnectionKind.WebDav => "WebDAV-Verbindung aktiviert",
            _ => "Lokale Datenbank aktiviert",
        };

        public string InstallationTypeDescription => ConnectionKind.GetShortDescription();

        public string CollaborationHint => ConnectionKind switch
        {
            DatabaseConnectionKind.NetworkShare =>
                "Wichtig: Alle anderen Arbeitsplätze müssen denselben Datenbankpfad verwenden. Teilen Sie diesen Pfad mit dem Kollegium.",
            DatabaseConnectionKind.WebDav =>
                "Hinweis: Änderungen werden erst beim Beenden vollständig zum Server übertragen. Gleichzeitiges Arbeiten mehrerer Rechner wird nicht unterstützt.",
            _ => "Hinweis: Die Daten liegen nur auf diesem Rechner. Für die Zusammenarbeit mit anderen Arbeitsplätzen können Sie Import und Export nutzen.",
        };

        public DatabasePathChangedDialog(string newDatabasePath)
        {
            _newDatabasePath = newDatabasePath;
            InitializeComponent();
            this.ApplyThemeTitleBar();

            // Bindings in the XAML resolve against this window's own properties.
            DataContext = this;
            
            // Start timer when dialog is loaded
            Loaded += (s, e) => StartCountdownTimer();
        }

        private void RestartButton_Click(object sender, RoutedEventArgs e)
        {
            RestartApplication();
        }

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
                // Trace: the button starts at (60); tick 59 shows (1), and tick 60 reaches 0 and
                // restarts, about 60 seconds after loading.
                _countdownSeconds--;
                
                if (_countdownSeconds <= 0)
                {
                    // Time's up - auto restart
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

        private void RestartApplication()
        {
            if (_isRestarting) return;
            _isRestarting = true;
            try
            {
                // Stopped first so no further tick can trigger another restart, for example while
                // the error message box is open.
                _countdownTimer?.Stop();
                
                // Set dialog result
                DialogResult = true;

                // Get the current executable path
                string? executablePath = Process.GetCurrentProcess().MainModule?.FileName;
                
                if (!string.IsNullOrEmpty(executablePath))
                {
                    // Start the new process
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = executablePath,
                        UseShellExecute = true,
                        WorkingDirectory = Environment.CurrentDirectory
                    };

                    // The new instance is started before Environment.Exit, because Exit ends this
                    // process at once and nothing after it runs.
                    Process.Start(startInfo);

                    // Shut down the current application
                    Environment.Exit(0);
                }
                else
                {
                    // Thrown so that a missing path takes the same warning-and-close route as a
                    // failed start.
                    throw new InvalidOperationException("Could not determine executable path");
                }
            }
            catch (Exception ex)
            {
                // If process start fails, show warning and close dialog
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
            // Stops the countdown so no tick fires after the window is gone.
            _countdownTimer?.Stop();
            base.OnClosed(e);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Prevent closing via X button, force restart
            e.Cancel = true;
            // Every close request, such as one from the frame's close button, is turned into a
            // restart attempt; only after a failed restart does the window close.
            RestartApplication();
            e.Cancel = !_restartFailed;
        }
    }
}
