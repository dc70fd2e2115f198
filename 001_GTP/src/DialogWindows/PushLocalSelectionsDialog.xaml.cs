/*
 * Runs the screen that pushes local selections. It takes its view model from the service provider,
 * binds to it and passes itself to it as DialogWindow. The data loads after the window is loaded.
 * Each change to the view model's LogMessages collection keeps the log view scrolled to its newest
 * entry.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class PushLocalSelectionsDialog : Window
    {
        private readonly PushLocalSelectionsDialogViewModel _viewModel;

        public PushLocalSelectionsDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            _viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<PushLocalSelectionsDialogViewModel>();
            DataContext = _viewModel;
            _viewModel.DialogWindow = this;

            // Any change to the collection triggers the handler, including removals and clears,
            // not only added entries.
            _viewModel.LogMessages.CollectionChanged += LogMessages_CollectionChanged;

            Loaded += async (s, e) =>
            {
                await Dispatcher.Yield();
                await _viewModel.LoadDataAsync();
            };
        }

        private void LogMessages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The scroll is queued at Background priority so the new log entry is measured first;
            // scrolling immediately would use the old extent.
            Dispatcher.InvokeAsync(() =>
            {
                LogScrollViewer.ScrollToBottom();
            }, DispatcherPriority.Background);
        }
    }
}
