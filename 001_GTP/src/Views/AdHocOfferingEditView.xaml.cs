/*
 * Editor window for an ad-hoc offering that closes itself when its view model asks to, and takes
 * over the view model's dialog result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GTP.ViewModels;
using GTP.Extensions;

namespace GTP.Views
{
    public partial class AdHocOfferingEditView : Window
    {
        public AdHocOfferingEditView()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            this.DataContextChanged += OnDataContextChanged;

            // Focus first field when loaded
            this.Loaded += (s, e) =>
            {
                AcronymTextBox?.Focus();
            };
        }

        /// <summary>
        /// Moves the CloseRequested subscription from the old view model to the new one, so a
        /// replaced view model can no longer close this window.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is AdHocOfferingEditViewModel oldVm)
            {
                oldVm.CloseRequested -= OnCloseRequested;
            }

            if (e.NewValue is AdHocOfferingEditViewModel newVm)
            {
                newVm.CloseRequested += OnCloseRequested;
            }
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            if (DataContext is AdHocOfferingEditViewModel vm)
            {
                // Setting DialogResult requires the window to have been shown with ShowDialog;
                // otherwise it throws.
                DialogResult = vm.DialogResult;
            }
            Close();
        }
        /// <summary>
        /// Selects the whole text on focus, so typing replaces it.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }
    }
}
