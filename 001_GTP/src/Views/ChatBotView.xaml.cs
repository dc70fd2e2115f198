/*
 * Resolves the chat view model from the application's service provider when the control loads,
 * makes it the data context and initializes it if it is not yet initialized. It then subscribes a
 * stored handler that scrolls the chat to the end whenever messages are added, and detaches that
 * same handler on unload, so each later load subscribes afresh. Load failures are written to debug
 * output and shown in a message box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Specialized;
using GTP.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GTP.Views;

public partial class ChatBotView : UserControl
{
    // Declare ViewModel first without assigning it
    private ChatBotViewModel _viewModel;
    private NotifyCollectionChangedEventHandler _collectionChangedHandler;

    public ChatBotView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Being async void, any exception not caught here would escape to the dispatcher, so the whole
    /// load sequence sits in the try block.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var serviceProvider = ((App)Application.Current).ServiceProvider;
            _viewModel = serviceProvider.GetRequiredService<ChatBotViewModel>();
                      
            DataContext = _viewModel;
            
            if (!_viewModel.IsInitialized)
            {
                await _viewModel.InitializeAsync();
            }
            
            if (_viewModel != null)
            {
                // Kept in a field because OnUnloaded needs this exact delegate to unsubscribe.
                _collectionChangedHandler = new NotifyCollectionChangedEventHandler((s, args) =>
                {
                    if (args.Action == NotifyCollectionChangedAction.Add)
                    {
                        // Posting at Background priority and then waiting 50 ms delays the scroll,
                        // so it runs after the newly added message has had a chance to be laid
                        // out.
                        Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            await Task.Delay(50);
                            ChatScrollViewer?.ScrollToEnd();
                        }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                });
                
                _viewModel.ChatMessages.CollectionChanged += _collectionChangedHandler;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Chat view failed to load: {ex}");
            MessageBox.Show($"Der Chat konnte nicht geladen werden: {ex.Message}", "Chat", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null && _collectionChangedHandler != null)
        {
            _viewModel.ChatMessages.CollectionChanged -= _collectionChangedHandler;
            _collectionChangedHandler = null;
        }
    }
}
