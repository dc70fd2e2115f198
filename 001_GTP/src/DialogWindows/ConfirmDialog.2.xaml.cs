using System;
using System.Windows;
using FontAwesome6;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    /// <summary>
    /// A reusable modal confirmation dialog with customizable icon, message, and buttons
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        /// <summary>
        /// Gets or sets the message of the dialog
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the callback invoked when the user makes a choice
        /// </summary>
        public Action<bool> ResultCallback { get; set; }

        /// <summary>
        /// Gets or sets the text for the confirm button (default: "Ja")
        /// </summary>
        public string ConfirmButtonText { get; set; } = "Ja";

        /// <summary>
        /// Gets or sets the text for the cancel button (default: "Nein")
        /// </summary>
        public string CancelButtonText { get; set; } = "Nein";

        /// <summary>
        /// Initializes a new instance of the ConfirmDialog class
        /// </summary>
        /// <param name="title">The dialog title</param>
        /// <param name="message">The confirmation message</param>
        /// <param name="confirmText">Custom text for confirm button (default: "Ja")</param>
        /// <param name="cancelText">Custom text for cancel button (default: "Nein")</param>
        /// <param name="icon">FontAwesome icon to display (default: Solid_CircleQuestion)</param>
        public ConfirmDialog(string title, string message,
            string confirmText = "Ja", string cancelText = "Nein",
            EFontAwesomeIcon icon = EFontAwesomeIcon.Solid_CircleQuestion)
        {
            InitializeComponent();

            // Set the theme-specific title bar color
            this.ApplyThemeTitleBar();

            Title = title;
            Message = message;
            ConfirmButtonText = confirmText;
            CancelButtonText = cancelText;

            // Set after the properties are assigned; they raise no change notification, so the
            // bindings only pick up values present when the binding first evaluates.
            DataContext = this;

            // Set the icon
            if (IconElement != null)
            {
                IconElement.Icon = icon;
            }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult first lets OnClosed tell a button choice from a title-bar close
            // and avoid invoking the callback a second time.
            DialogResult = true;
            // The callback runs before the window closes, so a caller's handler still sees the
            // dialog open.
            ResultCallback?.Invoke(true);
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            ResultCallback?.Invoke(false);
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // If user closes window via X button, invoke callback with false
            if (!DialogResult.HasValue)
            {
                // DialogResult only has a value after a button sets it, so any other way of
                // closing reports false exactly once; a Cancel button press already reported false
                // and is not repeated.
                ResultCallback?.Invoke(false);
            }
        }
    }
}
