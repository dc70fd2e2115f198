using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace GTP.ViewModels
{
    /// <summary>
    /// Base class for all ViewModels providing common loading functionality
    /// </summary>
    public abstract partial class ViewModelBase : ObservableObject
    {
        protected readonly Microsoft.Extensions.Logging.ILogger? avb;

        /// <summary>
        /// The logger handed to the constructor, for derived view models that log through the base.
        /// </summary>
        protected Microsoft.Extensions.Logging.ILogger? _logger => avb;

        /// <summary>
        /// Indicates whether the ViewModel is currently loading data
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Message shown during loading operations
        /// </summary>
        [ObservableProperty]
        private string _loadingMessage = "Daten werden geladen...";

        /// <summary>
        /// Indicates whether tab switching is allowed (used by ViewModels with unsaved changes)
        /// </summary>
        [ObservableProperty]
        private bool _canSwitchTabs = true;

        /// <summary>
        /// Message explaining why tab switching is blocked (if any)
        /// </summary>
        [ObservableProperty]
        private string _tabSwitchBlockedReason = "";

        protected ViewModelBase(Microsoft.Extensions.Logging.ILogger? logger)
        {
            avb = logger;
        }

        /// <summary>
        /// Event fired when tab switch permission changes
        /// </summary>
        public event EventHandler<TabSwitchAllowedChangedEventArgs>? TabSwitchAllowedChanged;

        /// <summary>
        /// Sets tab switch permission and notifies listeners
        /// </summary>
        protected void SetTabSwitchAllowed(bool canSwitch, string reason = "")
        {
            CanSwitchTabs = canSwitch;
            TabSwitchBlockedReason = reason;
            TabSwitchAllowedChanged?.Invoke(this, new TabSwitchAllowedChangedEventArgs
            {
                CanSwitchTabs = canSwitch,
                Reason = reason,
                SourceViewModel = this
            });
        }

        /// <summary>
        /// Called when the loading state changes. Override in derived classes to react to loading state changes.
        /// </summary>
        /// <param name="isLoading">True if loading has started, false if loading has finished</param>
        protected virtual void OnLoadingStateChanged(bool isLoading)
        {
        }

        /// <summary>
        /// Command to manually close the loading state and hide loading indicators
        /// </summary>
        [RelayCommand]
        public void CloseLoading()
        {
            IsLoading = false;
            avb?.LogWarning("Loading indicator was manually closed by user");
        }

        /// <summary>
        /// Command to open PDF viewer (shared functionality for all ViewModels)
        /// </summary>
        [RelayCommand]
        public void ShowPdf()
        {
            try
            {
                var pdfWindow = new PDFWindow(Application.Current.MainWindow);
                pdfWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                avb?.LogError(ex, "Fehler beim Öffnen des PDF-Viewers");
                // PDF viewer could not be opened; the user is told, but no exception is thrown
                // since this is a non-critical operation
                GTP.Services.DialogService.ShowError($"Fehler beim Öffnen des PDF-Viewers:\n{ex.Message}");
            }
        }
        [RelayCommand]
        public async Task CheckForUpdate()
        {
            try
            {
                await ExecuteWithLoadingAsync(async () =>
                {
                    await Utils.UpdateChecker.CheckForUpdateAsync(true, true);
                }, "Update wird geprüft...");
            }
            catch (Exception ex)
            {
                avb?.LogError(ex, "Fehler beim Prüfen auf Updates");
            }
        }

        /// <summary>
        /// Helper method to execute async operations with loading state management
        /// </summary>
        protected async Task ExecuteWithLoadingAsync(Func<Task> operation, string? message = null)
        {
            // Only set loading if it's not already true (for nested calls)
            bool wasAlreadyLoading = IsLoading;
            string previousMessage = LoadingMessage;
            
            try
            {
                if (!wasAlreadyLoading)
                {
                    IsLoading = true;
                }
                
                if (!string.IsNullOrEmpty(message))
                {
                    LoadingMessage = message;
                }
                
                await operation();
            }
            finally
            {
                if (!wasAlreadyLoading)
                {
                    IsLoading = false;
                    LoadingMessage = "Daten werden geladen...";
                }
                else
                {
                    // Restore previous loading message for nested calls
                    LoadingMessage = previousMessage;
                }
            }
        }

        /// <summary>
        /// Helper method to execute async operations with loading state management and return value
        /// </summary>
        protected async Task<T> ExecuteWithLoadingAsync<T>(Func<Task<T>> operation, string? message = null)
        {
            // Only set loading if it's not already true (for nested calls)
            bool wasAlreadyLoading = IsLoading;
            string previousMessage = LoadingMessage;
            
            try
            {
                if (!wasAlreadyLoading)
                {
                    IsLoading = true;
                }
                
                if (!string.IsNullOrEmpty(message))
                {
                    LoadingMessage = message;
                }
                
                return await operation();
            }
            finally
            {
                if (!wasAlreadyLoading)
                {
                    IsLoading = false;
                    LoadingMessage = "Daten werden geladen...";
                }
                else
                {
                    // Restore previous loading message for nested calls
                    LoadingMessage = previousMessage;
                }
            }
        }

        /// <summary>
        /// Method for initializing based on existing data without database access.
        /// Should check if the DataContext already contains loaded data.
        /// </summary>
        protected virtual Task InitializeWithExistingDataAsync()
        {
            // Default implementation for ViewModels that don't need initialization
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Method for loading data from the database when necessary.
        /// </summary>
        protected virtual async Task LoadDataAsync()
        {
            // Default implementation for ViewModels that don't need data
            await Task.CompletedTask;
        }
        
        /// <summary>
        /// Called when IsLoading property changes. Triggers OnLoadingStateChanged virtual method.
        /// </summary>
        partial void OnIsLoadingChanged(bool value)
        {
            OnLoadingStateChanged(value);
        }
    }

    /// <summary>
    /// Event arguments for tab switch permission changes
    /// </summary>
    public class TabSwitchAllowedChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Whether tab switching is now allowed
        /// </summary>
        public bool CanSwitchTabs { get; set; }
        
        /// <summary>
        /// Reason why tab switching is blocked (empty if allowed)
        /// </summary>
        public string Reason { get; set; } = "";
        
        /// <summary>
        /// ViewModel that triggered the change
        /// </summary>
        public ViewModelBase? SourceViewModel { get; set; }
    }
}
