/*
 * Shows video help in a WebView2 control. The constructor starts WebView2 setup without waiting
 * for it and hooks window closing so playback stops. Setup maps the first Resources folder found
 * next to the executing assembly or under the app base directory to the virtual host
 * "gtp-video.local", so pages can load local files through that host name. A click on a video item
 * passes the SimpleVideo in the item's Tag to the view model's selection command. Closing the
 * window or calling StopVideo navigates to about:blank, which unloads the page.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Extensions.DependencyInjection;
using GTP.Utils;
using GTP.Services;
using GTP.Extensions;
using GTP.ViewModels;

namespace GTP.DialogWindows;

public partial class VideoHelpDialog : Window
{
    public VideoHelpDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        // InitializeWebView is async void, so the constructor returns before CoreWebView2 exists;
        // StopVideo checks for null for that reason.
        InitializeWebView();
        this.Closing += VideoHelpDialog_Closing;
    }

    /// <summary>
    /// Read from DataContext on every access; if DataContext is unset or of another type, it is
    /// null and clicks do nothing.
    /// </summary>
    private VideoHelpViewModel? ViewModel => DataContext as VideoHelpViewModel;

    private async void InitializeWebView()
    {
        try
        {
            // CoreWebView2 can only be used after this completes; every setting and handler below
            // depends on it.
            await VideoWebView.EnsureCoreWebView2Async();

            // Map local folder to virtual host for video playback
            var resourcesPath = GetResourcesPath();
            // If no Resources folder exists, no mapping is made and gtp-video.local has no folder
            // to serve from.
            if (!string.IsNullOrEmpty(resourcesPath) && Directory.Exists(resourcesPath))
            {
                VideoWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "gtp-video.local",
                    resourcesPath,
                    CoreWebView2HostResourceAccessKind.Allow);
            }

            // Configure for video playback
            VideoWebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            VideoWebView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            VideoWebView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            VideoWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;

            // Allow media playback
            VideoWebView.CoreWebView2.PermissionRequested += (s, args) =>
            {
                args.State = CoreWebView2PermissionState.Allow;
            };

            VideoWebView.CoreWebView2.NavigationStarting += (s, args) =>
            {
                // Allow video to play in this WebView
            };

            // Apply the theme-aware scrollbar once a page has loaded
            VideoWebView.CoreWebView2.NavigationCompleted += (sender, args) =>
            {
                if (args.IsSuccess)
                {
                    // Runs only after successful navigations; failed loads skip it.
                    WebView2Helper.ApplyThemeAwareScrollbar(VideoWebView.CoreWebView2);
                }
            };
        }
        catch (Exception ex)
        {
            // Catching here matters because an exception leaving an async void method is rethrown
            // on the UI dispatcher.
            System.Diagnostics.Debug.WriteLine($"WebView2 initialization failed: {ex}");
            MessageBox.Show(
                $"Die Video-Hilfe konnte nicht initialisiert werden:\n{ex.Message}",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Example: for an assembly in C:\App this returns C:\App\Resources if that folder exists.
    /// Otherwise it tries BaseDirectory\Resources, and it returns null if neither exists or a
    /// lookup throws.
    /// </summary>
    private string? GetResourcesPath()
    {
        try
        {
            // Try to find the Resources folder relative to the executing assembly
            var assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (assemblyPath != null)
            {
                var resourcesPath = Path.Combine(assemblyPath, "Resources");
                if (Directory.Exists(resourcesPath))
                {
                    return resourcesPath;
                }
            }

            // Fallback: try current directory
            var currentDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
            if (Directory.Exists(currentDir))
            {
                return currentDir;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void VideoItem_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Only a Border sender whose Tag is a SimpleVideo triggers selection; any other sender
            // is ignored.
            if (sender is Border border && border.Tag is SimpleVideo video)
            {
                ViewModel?.SelectVideoCommand.Execute(video);
            }
        }
        catch (Exception)
        {
            // Silently handle video selection errors
        }
    }

    private void VideoHelpDialog_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        try
        {
            StopVideo();
        }
        catch (Exception)
        {
            // Silently handle cleanup errors
        }
    }

    /// <summary>
    /// Stops video playback
    /// </summary>
    public void StopVideo()
    {
        try
        {
            if (VideoWebView?.CoreWebView2 != null)
            {
                // Replacing the page ends any media it was playing; NavigationCompleted also fires
                // for this navigation.
                VideoWebView.CoreWebView2.Navigate("about:blank");
            }
        }
        catch (Exception)
        {
            // Silently handle video stop errors
        }
    }
}
