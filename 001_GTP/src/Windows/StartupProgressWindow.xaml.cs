/*
 * Startup splash showing a status line, a step counter, a filling bar and three pulsing dots.
 * UpdateProgress and SetMotivationalMessage may be called from any thread, since both first move
 * onto the window's dispatcher. The dot timer runs from construction until the window closes.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace GTP.Windows
{
    /// <summary>
    /// Splash window showing the startup progress.
    /// </summary>
    public partial class StartupProgressWindow : Window
    {
        /// <summary>
        /// Progress is counted against this many steps, and both the counter text and the bar width
        /// divide by it.
        /// </summary>
        internal const int TotalStartupSteps = 18;
        private int _totalSteps = TotalStartupSteps;
        private int _currentStep;
        private DispatcherTimer? _animationTimer;

        public StartupProgressWindow()
        {
            InitializeComponent();
            StartDotAnimation();
        }

        public void SetMotivationalMessage(string message)
        {
            // Invoke blocks the calling thread until the UI thread has run this same method, where
            // CheckAccess then passes.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetMotivationalMessage(message));
                return;
            }
            try { MotivationalMessage.Text = message; } catch (Exception) { }
        }

        public void UpdateProgress(string stepName, int completedSteps)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateProgress(stepName, completedSteps));
                return;
            }
            try
            {
                StatusText.Text = stepName;
                _currentStep = completedSteps;
                ProgressText.Text = $"{completedSteps} / {_totalSteps}";

                // Update progress bar width relative to parent width
                var parent = ProgressBar.Parent as System.Windows.Controls.Border;
                // This is skipped before layout, while ActualWidth is still zero, so early calls
                // change only the texts. A track 432 wide at 9 of 18 steps gives a bar 216 wide.
                if (parent != null && parent.ActualWidth > 0)
                {
                    double fullWidth = parent.ActualWidth;
                    double targetWidth = fullWidth * completedSteps / _totalSteps;
                    ProgressBar.Width = targetWidth;
                }
            }
            catch (Exception) { }
        }

        private void StartDotAnimation()
        {
            // Every 400 ms the bright dot moves one place, cycling through indices 0, 1 and 2 by
            // the modulo.
            _animationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            int dotIndex = 0;
            _animationTimer.Tick += (s, e) =>
            {
                Dot1.Opacity = dotIndex == 0 ? 1.0 : 0.3;
                Dot2.Opacity = dotIndex == 1 ? 1.0 : 0.3;
                Dot3.Opacity = dotIndex == 2 ? 1.0 : 0.3;
                dotIndex = (dotIndex + 1) % 3;
            };
            _animationTimer.Start();
        }

        protected override void OnClosed(EventArgs e)
        {
            _animationTimer?.Stop();
            base.OnClosed(e);
        }
    }
}
