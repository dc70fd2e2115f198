/*
 * Collects an absence reason and an optional time of day in a modal dialog. The caller shows it
 * with ShowDialog, checks for true, then reads the trimmed values from Reason and EventTime;
 * showTime false hides the time row.
 */
using GTP.Extensions;
using GTP.Windows;
using System;
using System.Windows;

namespace GTP
{
    public partial class AttendanceStatusDialog : Window
    {
        public AttendanceStatusDialog(Window mainWindow, string title, string message,
            string? initialReason = null, string? initialTime = null, bool showTime = true)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            try
            {
                if (mainWindow != null)
                    Owner = mainWindow;
            }
            catch (Exception)
            {
                // Owner-Fenster ist nicht mehr verfügbar, ignorieren
            }

            // This is set after the owner attempt, because CenterOwner can only apply when an
            // owner was actually set.
            WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

            TitleTextBlock.Text = title;
            MessageTextBlock.Text = message;
            ReasonTextBox.Text = initialReason ?? "";
            TimeTextBox.Text = initialTime ?? "";

            // Zeitfeld ausblenden, wenn nicht benötigt
            if (!showTime)
            {
                TimeLabelTextBlock.Visibility = Visibility.Collapsed;
                TimeInputBorder.Visibility = Visibility.Collapsed;
            }
        }

        public string Reason => ReasonTextBox.Text?.Trim() ?? "";
        /// <summary>
        /// Parses with TimeSpan.TryParse and keeps only the hour and minute parts. So "8:5" becomes
        /// "08:05", "1.08:30" drops its day and gives "08:30", and a bare "8" reads as eight days
        /// and gives "00:00"; blank or unparsable text yields an empty string.
        /// </summary>
        public string EventTime
        {
            get
            {
                var raw = TimeTextBox.Text?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(raw)) return "";
                if (!TimeSpan.TryParse(raw, out var ts))
                    return "";
                return $"{ts.Hours:00}:{ts.Minutes:00}";
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
