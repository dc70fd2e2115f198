using GTP.Entities;
using GTP.Extensions;
using GTP.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace GTP.Views
{
    /// <summary>
    /// Ansicht für das Bearbeiten von Lehrkräften.
    /// </summary>
    public partial class TeacherEditView : Window
    {
        public TeacherEditView()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            // Event-Handler für DataContext-Wechsel registrieren
            DataContextChanged += OnDataContextChanged;

            // Nach dem Laden den Fokus setzen
            Loaded += (s, e) => NameTextBox.Focus();
        }

        /// <summary>
        /// Wird aufgerufen wenn das DataContext-Objekt wechselt.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing from the old view model stops a replaced view model from still closing
            // or refocusing this window.
            if (e.OldValue is TeacherEditViewModel oldVM)
            {
                oldVM.CloseRequested -= OnCloseRequested;
                oldVM.ContinueWithNextRequested -= OnContinueWithNextRequested;
            }

            if (e.NewValue is TeacherEditViewModel newVM)
            {
                newVM.CloseRequested += OnCloseRequested;
                newVM.ContinueWithNextRequested += OnContinueWithNextRequested;
            }
        }

        /// <summary>
        /// Behandelt die CloseRequested Anfrage.
        /// </summary>
        private void OnCloseRequested(object? sender, EventArgs e)
        {
            // Setting DialogResult works only when the window was opened with ShowDialog;
            // otherwise WPF throws.
            if (DataContext is TeacherEditViewModel vm)
                DialogResult = vm.DialogResult;

            // Close also runs when the context is no TeacherEditViewModel, leaving DialogResult
            // unset.
            Close();
        }

        /// <summary>
        /// Behandelt die ContinueWithNextRequested Anfrage.
        /// Setzt den Fokus zurück auf das Namensfeld nach dem Speichern.
        /// </summary>
        private void OnContinueWithNextRequested(object? sender, Teacher e)
        {
            // Fokus auf das Namensfeld setzen
            NameTextBox.Focus();
            // Text markieren für schnelle Eingabe
            NameTextBox.SelectAll();
        }

        /// <summary>
        /// Markiert den gesamten Text beim Betreten des TextBox-Feldes.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // All three text boxes share this handler; selecting everything lets typing replace
            // the current value.
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Behandelt Farbänderungen vom ColorButton.
        /// </summary>
        private void ColorButton_ColorChanged(object sender, RoutedPropertyChangedEventArgs<string> e)
        {
        }
    }
}
