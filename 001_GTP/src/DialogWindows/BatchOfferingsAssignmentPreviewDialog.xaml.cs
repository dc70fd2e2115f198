/*
 * Shows a modal preview of a batch assignment and closes when its view model raises
 * CloseRequested. It first copies the view model's DialogResult so the caller's ShowDialog returns
 * it, and it moves the event handler along whenever the DataContext changes.
 */
using System;
using System.Windows;
using GTP.ViewModels;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Interaction logic for BatchOfferingsAssignmentPreviewDialog.xaml
    /// </summary>
    public partial class BatchOfferingsAssignmentPreviewDialog : Window
    {
        public BatchOfferingsAssignmentPreviewDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            // Subscribe to ViewModel events
            this.DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is BatchOfferingsAssignmentPreviewViewModel oldViewModel)
            {
                oldViewModel.CloseRequested -= OnCloseRequested;
            }

            if (e.NewValue is BatchOfferingsAssignmentPreviewViewModel newViewModel)
            {
                newViewModel.CloseRequested += OnCloseRequested;
            }
        }

        private void OnCloseRequested(object? sender, EventArgs e)
        {
            if (DataContext is BatchOfferingsAssignmentPreviewViewModel viewModel)
            {
                // The caller starts execution only when this value is true.
                DialogResult = viewModel.DialogResult;
            }
            
            Close();
        }
    }
}
