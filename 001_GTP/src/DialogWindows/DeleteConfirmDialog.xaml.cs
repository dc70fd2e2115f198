/*
 * Asks the user to confirm deleting one named record, with an optional warning line. The window
 * binds to its own notifying properties. The outcome is reported both through DialogResult and
 * through ResultCallback, which receives true only from the delete button.
 */
using GTP.Extensions;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace GTP.DialogWindows
{
    public partial class DeleteConfirmDialog : Window, INotifyPropertyChanged
    {
        private string _mainMessage;
        private string _objectName;
        private string _warningMessage;
        private bool _hasWarning;

        public event PropertyChangedEventHandler PropertyChanged;

        public string MainMessage
        {
            get => _mainMessage;
            set
            {
                _mainMessage = value;
                OnPropertyChanged(nameof(MainMessage));
            }
        }

        public string ObjectName
        {
            get => _objectName;
            set
            {
                _objectName = value;
                OnPropertyChanged(nameof(ObjectName));
            }
        }

        public string WarningMessage
        {
            get => _warningMessage;
            set
            {
                _warningMessage = value;
                OnPropertyChanged(nameof(WarningMessage));
                // Derived here so the warning text block is shown only for a non-empty warning; a
                // null or empty warning hides it.
                HasWarning = !string.IsNullOrEmpty(value);
            }
        }

        public bool HasWarning
        {
            get => _hasWarning;
            private set
            {
                _hasWarning = value;
                OnPropertyChanged(nameof(HasWarning));
            }
        }

        /// <summary>
        /// Called with false by the cancel button, and also when the window closes without either
        /// button having set a result.
        /// </summary>
        public Action<bool> ResultCallback { get; set; }

        public DeleteConfirmDialog(string objectName, string warningMessage = null, string mainMessage = null)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            // Set DataContext for bindings
            DataContext = this;

            // Set default values
            ObjectName = objectName ?? "Unbekannter Datensatz";
            WarningMessage = warningMessage;
            MainMessage = mainMessage ?? "Möchten Sie diesen Datensatz wirklich löschen?";
        }

        /// <summary>
        /// In the XAML both Enter and Escape go to Cancel, so deleting needs an explicit click on
        /// this button.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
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
            // A null result means neither button was used, for example when the frame's close
            // button was clicked, so the callback still learns of the cancellation.
            if (DialogResult == null)
            {
                ResultCallback?.Invoke(false);
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
