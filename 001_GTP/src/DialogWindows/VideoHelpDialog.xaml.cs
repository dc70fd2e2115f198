/*
 * Hosts a WebView2 that plays help videos. The video list and selection come from a
 * VideoHelpViewModel that is set as DataContext from outside. The constructor starts WebView2
 * setup without waiting for it; once the core exists, the local Resources folder is served under
 * the virtual host gtp-video.local, so pages can load bundled files by that name. Clicking a video
 * item passes its SimpleVideo to the view model's select command. Closing the window navigates to
 * about:blank to stop playback. A failed WebView2 setup is logged and shown to the user; other
 * failures in these steps are swallowed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GTP.Extensions;
using GTP.Services;
using GTP.Utils;

namespace GTP.DialogWindows;

/// <summary>
/// Video-Hilfe Dialog - zeigt das Handbuch passend zur aktuellen Ansicht
/// </summary>
public partial class VideoHelpDialog : Window
{
    /// <summary>
    /// Konstruktor
    /// </summary>
    public VideoHelpDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        // InitializeWebView is async void, so the constructor returns before the core is ready,
        // and any exception is reported from inside it.
        InitializeWebView();

        // Window-Close-Event für Video-Stopp
        Closing += VideoHelpDialog_Closing;
    }

    /// <summary>
    /// ViewModel holen
    /// </summary>
    private ViewModels.VideoHelpViewModel? ViewModel => DataContext as ViewModels.VideoHelpViewModel;

    /// <summary>
    /// WebView2 mit virtuellem Host für Resources-Ordner initialisieren
    /// </summary>
    private async void InitializeWebView()
    {
        try
        {
            // CoreWebView2 is null until this completes, so every setting below must come after
            // it.
            await VideoWebView.EnsureCoreWebView2Async();

            // Virtuelles Host-Mapping fuer den Resources-Ordner setzen
            var resourcesPath = GetResourcesPath();
            // Without a Resources folder no mapping is set, and the virtual host has nothing to
            // serve.
            if (!string.IsNullOrEmpty(resourcesPath) && Directory.Exists(resourcesPath))
            {
                VideoWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "gtp-video.local",
                    resourcesPath,
                    Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
            }

            // Autofill deaktivieren
            VideoWebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            VideoWebView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;

            // DevTools aktivieren
            VideoWebView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            VideoWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;

            // Berechtigungsanfragen automatisch erlauben
            VideoWebView.CoreWebView2.PermissionRequested += (sender, args) =>
            {
                // Every permission request from any loaded page is granted without asking the
                // user.
                args.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow;
            };

            // This handler runs after every navigation, including the about:blank used to stop a
            // video. Failed navigations keep the default scrollbar.
            VideoWebView.CoreWebView2.NavigationCompleted += (sender, args) =>
            {
                // Scrollbar-Theme anwenden nach erfolgreicher Navigation
                if (args.IsSuccess)
                {
                    WebView2Helper.ApplyThemeAwareScrollbar(VideoWebView.CoreWebView2);
                }
            };
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"WebView2 initialization failed: {ex}");
            MessageBox.Show(
                $"Die Video-Hilfe konnte nicht initialisiert werden:\n{ex.Message}",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Ermittelt den Pfad zum Resources-Ordner
    /// </summary>
    private string? GetResourcesPath()
    {
        try
        {
            // Versuche zuerst im Programmverzeichnis
            var basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The null-forgiving operator assumes a directory was returned; a null would throw
            // into the catch, which yields null.
            var resourcesPath = Path.Combine(basePath!, "Resources");

            if (Directory.Exists(resourcesPath))
            {
                return resourcesPath;
            }

            // Alternativ: Basisverzeichnis der Anwendung
            var altPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
            if (Directory.Exists(altPath))
            {
                return altPath;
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
            // Items are Borders whose Tag holds a SimpleVideo; any other sender is ignored.
            if (sender is Border border && border.Tag is SimpleVideo video)
            {
                ViewModel?.SelectVideoCommand.Execute(video);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Handler: Dialog wird geschlossen
    /// </summary>
    private void VideoHelpDialog_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        try
        {
            // Video stoppen
            StopVideo();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Video stoppen durch Navigation zu about:blank
    /// </summary>
    public void StopVideo()
    {
        try
        {
            // The null-conditional calls cover a window that closes before the core has finished
            // initialising.
            VideoWebView?.CoreWebView2?.Navigate("about:blank");
        }
        catch (Exception)
        {
        }
    }
}
