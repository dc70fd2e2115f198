using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.DialogWindows;
using GTP.Gui;
using GTP.Services;
using GTP.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace GTP.ViewModels;

/// <summary>
/// ViewModel für Hilfe-Menü-Operationen
/// </summary>
public partial class HelpViewModel : ObservableObject
{
    private readonly IServiceProvider _serviceProvider;

    public HelpViewModel(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    // ===============================
    // Relay Commands
    // ===============================

    /// <summary>
    /// Zeigt den Hilfe-Tab im MainWindow an
    /// </summary>
    [RelayCommand]
    private void NavigateToHelpTab(bool openHandbook = false)
    {
        try
        {
            // When there is no main window or it is another type, nothing happens and no error is
            // shown.
            if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.NavigateToHelp(openHandbook);
            }
        }
        catch (Exception ex)
        {
            DialogService.ShowError($"Fehler beim Öffnen der Hilfe: {ex.Message}", "Hilfe-Fehler");
        }
    }

    /// <summary>
    /// Zeigt den Hilfe-Dialog an
    /// </summary>
    [RelayCommand]
    private void ShowHelp(string? context = null)
    {
        // An empty context is treated like null and opens the default help page.
        try
        {
            // Use context-aware constructor if a specific help page should be shown
            var dialog = !string.IsNullOrEmpty(context) 
                ? new HelpMainDialog(context) 
                : new HelpMainDialog();
                
            dialog.Owner = WindowHelper.GetSafeOwner();
            dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            // ShowDialog blocks until the dialog closes.
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            DialogService.ShowError($"Fehler beim Öffnen der Hilfe: {ex.Message}", "Hilfe-Fehler");
        }
    }

    /// <summary>
    /// Zeigt den Hilfe-Dialog an (Alias für ShowHelp)
    /// </summary>
    [RelayCommand]
    private void ShowPdf()
    {
        // Delegate to ShowHelp - same functionality
        ShowHelp();
    }

    /// <summary>
    /// Zeigt den Video-Hilfe-Dialog an
    /// </summary>
    [RelayCommand]
    private void ShowVideoHelp()
    {
        try
        {
            // GetRequiredService throws when no ISimpleVideoService is registered; the catch below
            // then opens the plain help dialog instead.
            var videoService = _serviceProvider.GetRequiredService<ISimpleVideoService>();
            var viewModel = new VideoHelpViewModel(videoService);
            
            var dialog = new VideoHelpDialog
            {
                DataContext = viewModel,
                Owner = WindowHelper.GetSafeOwner(),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            // Any exception, including one raised while the video dialog is open, ends in the
            // help-dialog fallback without an error message.
            dialog.ShowDialog();
        }
        catch (Exception)
        {
            // Fallback auf Help-Dialog
            ShowHelp();
        }
    }

    /// <summary>
    /// Zeigt das Community Forum im Browser an
    /// </summary>
    [RelayCommand]
    private void ShowCommunityForum()
    {
        try
        {
            // UseShellExecute must be true on .NET 8 so the URL opens in the default browser; with
            // it false, Process.Start treats the URL as an executable path and throws.
            const string communityForumUrl = "https://community.example/";
            
            // Öffne den Link im Standardbrowser
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = communityForumUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            DialogService.ShowError($"Fehler beim Öffnen des Community Forums: {ex.Message}", "Browser-Fehler");
        }
    }
}
