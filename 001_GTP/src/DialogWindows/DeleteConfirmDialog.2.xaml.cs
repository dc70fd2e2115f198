/*
 * Asks the user to confirm deleting a named record and reports the answer through DialogResult and
 * an optional ResultCallback. The constructor sets DataContext first, then fills the bound
 * properties, using German default texts when the name or main message is null. Setting
 * WarningMessage also updates HasWarning. Delete reports true and cancel reports false. A close
 * with no DialogResult reports false from OnClosed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Modern delete confirmation dialog with clear warning messaging
    /// </summary>
    public partial class DeleteConfirmDialog : Window, INotifyPropertyChanged
    {
        private string _mainMessage;
        private string _objectName;
        private string _warningMessage;
        private bool _hasWarning = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public string MainMessage
        {
            get => _mainMessage;
            set
            {
                _mainMessage = value;
                OnPropertyChanged();
            }
        }

        public string ObjectName
        {
            get => _objectName;
            set
            {
                _objectName = value;
                OnPropertyChanged();
            }
        }

        public string WarningMessage
        {
            get => _warningMessage;
            set
            {
                _warningMessage = value;
                OnPropertyChanged();
                // Derived on every set. For example, a null or empty warning from the constructor
                // leaves HasWarning false, which hides the warning area.
                HasWarning = !string.IsNullOrEmpty(value);
            }
        }

        public bool HasWarning
        {
            get => _hasWarning;
            private set
            {
                _hasWarning = value;
                OnPropertyChanged();
            }
        }

        public Action<bool> ResultCallback { get; set; }

        public DeleteConfirmDialog(string objectName, string warningMessage = null, string mainMessage = null)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            DataContext = this;

            // Assigned after DataContext, so each setter's change notification reaches the
            // bindings.
            ObjectName = objectName ?? "Unbekannter Datensatz";
            WarningMessage = warningMessage;
            MainMessage = mainMessage ?? "Möchten Sie diesen Datensatz wirklich löschen?";
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            // DialogResult is set before the callback, so OnClosed finds a value and does not
            // invoke the callback a second time.
            ResultCallback?.Invoke(true);
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            // Reports false once here. OnClosed skips its fallback because DialogResult already
            // has a value.
            ResultCallback?.Invoke(false);
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            
            // Ensure result callback is called even if dialog is closed via X button
            if (!DialogResult.HasValue)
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
