/*
 * Runs a modal, three-stage import dialog (backup, SQL import, data reload) in which each stage
 * advances its progress bar and status texts over timed delays, then shows either a success or an
 * error panel. ShowImportDialog starts StartImportProcessAsync from the Loaded event, and that
 * method awaits the stage methods strictly one after another. Every delay observes the shared
 * cancellationTokenSource. Cancel, Retry and OnClosed all act on that token source, and Retry
 * swaps in a fresh one before it reruns the stages. Each time a section or result panel becomes
 * active, a fire-and-forget scroll brings it into view.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using GTP.Services;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class MusterschuleProgressDialog : Window
    {
        private readonly IWelcomeService _welcomeService;
        private readonly ILogger<MusterschuleProgressDialog> _logger;
        /// <summary>
        /// Not readonly, because RetryButton_Click replaces it; each delay reads the current
        /// instance through this field or a token copied from it when a stage starts.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public MusterschuleProgressDialog(IWelcomeService welcomeService, ILogger<MusterschuleProgressDialog> logger)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            _welcomeService = welcomeService;
            _logger = logger;
            cancellationTokenSource = new CancellationTokenSource();
        }

        public static void ShowImportDialog(Window owner, IWelcomeService welcomeService, ILogger<MusterschuleProgressDialog> logger)
        {
            // ShowDialog blocks until the window closes, so the owner and the Loaded handler must
            // be set up before it is called.
            var dialog = new MusterschuleProgressDialog(welcomeService, logger)
            {
                Owner = owner
            };

            // Start the import process when dialog is shown
            dialog.Loaded += async (s, e) => await dialog.StartImportProcessAsync();

            dialog.ShowDialog();
        }

        private async Task StartImportProcessAsync()
        {
            // Cancellation reaches this method as the TaskCanceledException from Task.Delay, which
            // is an OperationCanceledException. The stage methods' exception filters let it pass
            // unwrapped, so it lands in the first catch. Every other failure arrives already
            // wrapped with a German stage prefix, and its message is shown in the error panel.
            try
            {
                // Step 1: Create Backup
                await CreateBackupAsync();

                // Step 2: Import SQL Data
                await ImportSqlDataAsync();

                // Step 3: Load Data
                await LoadDataAsync();

                // Show success
                ShowSuccess();
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Musterschule import was cancelled by user");
                // CancelButton_Click has usually closed the window already; this also covers
                // cancellation triggered by OnClosed while a delay was pending.
                Close();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during Musterschule import process");
                ShowError($"Fehler beim Import: {ex.Message}");
            }
        }

        private async Task CreateBackupAsync()
        {
            try
            {
                // Activate backup section
                ActivateSection(BackupSection, BackupIcon);
                // The three stage methods share one pattern: activate the section, set its texts,
                // advance the bar, mark it complete, and wrap any non-cancellation exception with
                // a stage-specific message.
                BackupStatusText.Text = "Backup wird erstellt...";
                BackupDetailText.Text = "Aktuelle Daten werden gesichert...";

                // Simulate backup progress
                for (int i = 0; i <= 100; i += 10)
                {
                    BackupProgressBar.Value = i;
                    // With a step of 10, i runs 0..100 in 11 iterations of about 100 ms each.
                    // Values 0–50 (six steps) show the analysis text, 60–80 (three) the creation
                    // text, and 90–100 (two) the finalising text.
                    if (i <= 50)
                    {
                        BackupDetailText.Text = "Datenbank wird analysiert...";
                    }
                    else if (i <= 80)
                    {
                        BackupDetailText.Text = "Backup wird erstellt...";
                    }
                    else
                    {
                        BackupDetailText.Text = "Backup wird finalisiert...";
                    }
                    
                    await Task.Delay(100, cancellationTokenSource.Token);
                }

                BackupStatusText.Text = "Backup abgeschlossen";
                BackupDetailText.Text = "Daten erfolgreich gesichert";
                CompleteSection(BackupSection, BackupIcon);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The inner exception is kept so the log entry written in StartImportProcessAsync
                // still has the original stack trace.
                throw new Exception($"Backup fehlgeschlagen: {ex.Message}", ex);
            }
        }

        private async Task ImportSqlDataAsync()
        {
            try
            {
                // Activate SQL section
                ActivateSection(SqlSection, SqlIcon);
                SqlStatusText.Text = "SQL-Import läuft...";
                SqlDetailText.Text = "Musterschule-Datenbank wird geladen...";

                // Simulate SQL import progress
                var token = cancellationTokenSource.Token;
                // The loop runs on a thread-pool thread, so every control access goes through
                // Dispatcher.InvokeAsync. Awaiting each call keeps i unchanged until the UI update
                // has run.
                await Task.Run(async () =>
                {
                    // Step 5 gives 21 iterations of about 80 ms each. Texts change at 20, 60 and
                    // 90 percent.
                    for (int i = 0; i <= 100; i += 5)
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            SqlProgressBar.Value = i;
                        });
                        
                        if (i <= 20)
                        {
                            await Dispatcher.InvokeAsync(() => SqlDetailText.Text = "SQL-Skript wird geladen...");
                        }
                        else if (i <= 60)
                        {
                            await Dispatcher.InvokeAsync(() => SqlDetailText.Text = "Datenbank wird aktualisiert...");
                        }
                        else if (i <= 90)
                        {
                            await Dispatcher.InvokeAsync(() => SqlDetailText.Text = "Änderungen werden übernommen...");
                        }
                        else
                        {
                            await Dispatcher.InvokeAsync(() => SqlDetailText.Text = "SQL-Import abgeschlossen");
                        }
                        
                        await Task.Delay(80, token);
                    }
                });

                // The await on Task.Run resumes on the UI thread, so the controls can be set
                // directly again here.
                SqlStatusText.Text = "SQL-Import abgeschlossen";
                SqlDetailText.Text = "Musterschule-Daten erfolgreich importiert";
                CompleteSection(SqlSection, SqlIcon);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new Exception($"SQL-Import fehlgeschlagen: {ex.Message}", ex);
            }
        }

        private async Task LoadDataAsync()
        {
            try
            {
                // Activate data section
                ActivateSection(DataSection, DataIcon);
                DataStatusText.Text = "Daten werden aktualisiert...";
                DataDetailText.Text = "Entitäten werden neu geladen...";

                // Simulate data loading progress  
                var loadingSteps = new[]
                {
                    ("Lehrkräfte werden geladen...", 25),
                    ("Klassen werden geladen...", 50),
                    ("Schüler werden geladen...", 75),
                    ("Angebote werden geladen...", 100)
                };

                // Each step animates from wherever the bar currently stands to its target in
                // increments of 2, then snaps to the exact target. For example, from 0 to 25 the
                // bar takes the values 0, 2, …, 24 and is then set to 25; the next step starts at
                // 25 and runs 25, 27, …, 49 before being set to 50.
                foreach (var (message, progress) in loadingSteps)
                {
                    DataDetailText.Text = message;
                    var currentProgress = DataProgressBar.Value;
                    
                    for (double p = currentProgress; p <= progress; p += 2)
                    {
                        DataProgressBar.Value = p;
                        await Task.Delay(30, cancellationTokenSource.Token);
                    }
                    
                    DataProgressBar.Value = progress;
                    // A 200 ms pause holds each message on screen before the next step replaces
                    // it.
                    await Task.Delay(200, cancellationTokenSource.Token);
                }

                DataStatusText.Text = "Daten-Aktualisierung abgeschlossen";
                DataDetailText.Text = "Alle Entitäten erfolgreich geladen";
                CompleteSection(DataSection, DataIcon);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new Exception($"Daten-Laden fehlgeschlagen: {ex.Message}", ex);
            }
        }

        private void ShowSuccess()
        {
            this.HeaderIcon.Icon = FontAwesome6.EFontAwesomeIcon.Solid_CircleCheck;
            this.HeaderSubtitle.Text = "Musterschule wurde erfolgreich importiert!";
            
            this.SuccessSection.Visibility = Visibility.Visible;
            // Swapping Cancel for Close leaves "Fertig" as the only action; CloseButton_Click
            // returns DialogResult true.
            this.CancelButton.Visibility = Visibility.Collapsed;
            this.CloseButton.Visibility = Visibility.Visible;
            this.CloseButton.Content = "Fertig";
            
            ScrollToActiveSection(SuccessSection);
        }

        private void ShowError(string errorMessage)
        {
            this.HeaderIcon.Icon = FontAwesome6.EFontAwesomeIcon.Solid_CircleXmark;
            this.HeaderSubtitle.Text = "Fehler beim Import";
            
            this.ErrorMessageText.Text = errorMessage;
            this.ErrorSection.Visibility = Visibility.Visible;
            this.CancelButton.Visibility = Visibility.Collapsed;
            // Retry is offered only here; RetryButton_Click hides it again through ResetUI.
            this.RetryButton.Visibility = Visibility.Visible;
            this.CloseButton.Visibility = Visibility.Visible;
            
            ScrollToActiveSection(ErrorSection);
        }

        private void ActivateSection(FrameworkElement section, FrameworkElement icon)
        {
            // The animation runs from 0.5 to 1.0 over 300 ms. Because FillBehavior.Stop drops the
            // animated value afterwards, the local value set here (1.0) is what remains once the
            // pulse ends.
            section.Opacity = 1.0;
            // Add subtle activation animation
            var pulseAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0.5,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(300),
                FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
            };
            section.BeginAnimation(OpacityProperty, pulseAnimation);
            
            // Smooth scroll to the active section
            ScrollToActiveSection(section);
        }

        private void CompleteSection(FrameworkElement section, FrameworkElement icon)
        {
            // No animation needed - section remains active
        }

        /// <summary>
        /// This method is async void and its callers do not await it, so scrolling runs alongside
        /// the next stage. The catch keeps a layout exception from escaping an async void method.
        /// </summary>
        private async void ScrollToActiveSection(FrameworkElement targetSection)
        {
            try
            {
                // Wait a moment for layout updates
                await Task.Delay(200);
                
                // DataSection and the two result panels sit at the bottom of the content, so they
                // are scrolled to ScrollableHeight after an extra 100 ms of layout time. If
                // ScrollableHeight is 0, there is nothing to scroll and control falls through to
                // the element-based scroll.
                if (MainScrollViewer != null && targetSection != null)
                {
                    // Handle bottom elements specially to ensure full visibility
                    if (targetSection == DataSection || targetSection == SuccessSection || targetSection == ErrorSection)
                    {
                        // Wait a bit more for bottom elements to be fully rendered
                        await Task.Delay(100);
                        
                        // Force scroll to absolute bottom for these elements
                        double maxScrollPosition = MainScrollViewer.ScrollableHeight;
                        
                        if (maxScrollPosition > 0)
                        {
                            // Smooth scroll to maximum position
                            await SmoothScrollToPosition(maxScrollPosition);
                            return; // Exit early for bottom elements
                        }
                    }
                    
                    // Use the regular scrolling for other elements
                    await SmoothScrollToElement(targetSection);
                }
            }
            catch (Exception)
            {
                // Silently fail if scrolling fails - not critical
            }
        }

        /// <summary>
        /// The offset moves in 20 equal steps of about 20 ms each, roughly 400 ms in total. For
        /// example, from 0 to 300 the step size is 15 and the offsets run 15, 30, …, 300.
        /// </summary>
        private async Task SmoothScrollToPosition(double targetPosition)
        {
            try
            {
                var currentOffset = MainScrollViewer.VerticalOffset;
                var scrollDistance = targetPosition - currentOffset;
                var steps = 20; // Number of animation steps
                var stepSize = scrollDistance / steps;
                
                for (int i = 0; i < steps; i++)
                {
                    var newOffset = currentOffset + (stepSize * (i + 1));
                    MainScrollViewer.ScrollToVerticalOffset(newOffset);
                    await Task.Delay(20); // 20ms between steps for smooth animation
                }
                
                // Ensure we reach exactly the target position
                MainScrollViewer.ScrollToVerticalOffset(targetPosition);
            }
            catch (Exception)
            {
                // Silently fail if scrolling fails - not critical
            }
        }

        private async Task SmoothScrollToElement(FrameworkElement targetElement)
        {
            try
            {
                // Get the position of the target element relative to the ScrollViewer
                var elementPosition = targetElement.TransformToAncestor(MainScrollViewer)
                    .Transform(new System.Windows.Point(0, 0));
                
                // Calculate the target scroll position
                double targetOffset = elementPosition.Y + MainScrollViewer.VerticalOffset;
                
                // Add some padding to show a bit of context above
                double topPadding = 40;
                // Math.Max keeps the target from going negative when the element is near the top
                // of the content.
                double targetScrollOffset = Math.Max(0, targetOffset - topPadding);
                
                // Smart scrolling logic: check if the entire element can be visible
                double elementHeight = targetElement.ActualHeight;
                double viewportHeight = MainScrollViewer.ActualHeight;
                
                // If the element is shorter than the viewport, try to scroll it into full view
                if (elementHeight < viewportHeight * 0.6) // ~60% threshold to ensure comfortable viewing
                {
                    // Calculate optimal scroll position to center the element vertically
                    double idealTopPosition = Math.Max(0, targetOffset - ((viewportHeight - elementHeight) / 2));
                    targetScrollOffset = idealTopPosition;
                }
                
                var currentOffset = MainScrollViewer.VerticalOffset;
                var scrollDistance = targetScrollOffset - currentOffset;
                var steps = 20; // Number of animation steps
                var stepSize = scrollDistance / steps;
                
                for (int i = 0; i < steps; i++)
                {
                    var newOffset = currentOffset + (stepSize * (i + 1));
                    MainScrollViewer.ScrollToVerticalOffset(newOffset);
                    await Task.Delay(20); // 20ms between steps for smooth animation
                }
                
                // Ensure we end at exactly the right position
                MainScrollViewer.ScrollToVerticalOffset(targetScrollOffset);
            }
            catch (Exception)
            {
                // Fallback: just try to bring the element into view
                targetElement.BringIntoView();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling makes the pending Task.Delay throw, which ends the running stage. Setting
            // DialogResult to false marks the dialog as cancelled.
            cancellationTokenSource.Cancel();
            DialogResult = false;
            Close();
        }

        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // The old token source is disposed and replaced before the stages start again, so the
            // new run's delays observe a fresh token.
            ResetUI();
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = new CancellationTokenSource();
            await StartImportProcessAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }

        private void ResetUI()
        {
            BackupSection.Opacity = 1.0;
            // Later sections stay dimmed at 0.5 until ActivateSection raises each one to full
            // opacity.
            SqlSection.Opacity = 0.5;
            DataSection.Opacity = 0.5;
            
            SuccessSection.Visibility = Visibility.Collapsed;
            ErrorSection.Visibility = Visibility.Collapsed;

            BackupProgressBar.Value = 0;
            SqlProgressBar.Value = 0;
            DataProgressBar.Value = 0;

            BackupStatusText.Text = "Backup wird vorbereitet...";
            BackupDetailText.Text = "Aktuelle Daten werden gesichert...";
            
            SqlStatusText.Text = "SQL-Import vorbereitet";
            SqlDetailText.Text = "Wartet auf Backup...";
            
            DataStatusText.Text = "Daten-Aktualisierung vorbereitet";
            DataDetailText.Text = "Wartet auf SQL-Import...";

            HeaderIcon.Icon = FontAwesome6.EFontAwesomeIcon.Solid_School;
            HeaderSubtitle.Text = "Die Musterschule wird vorbereitet und importiert...";

            CancelButton.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Collapsed;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling first stops any pending delay before the token source is disposed, so an
            // import still in progress does not keep updating the closed window.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            base.OnClosed(e);
        }
    }
}
