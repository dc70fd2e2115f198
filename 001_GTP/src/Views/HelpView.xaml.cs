/*
 * Code-behind for a help screen with two WebView2 controls: a video view that can serve files from
 * a local Resources folder under a virtual host name, and a handbook view that renders chapter
 * HTML passed as strings. The constructor starts both WebView initializations without awaiting
 * them, then hooks Unloaded and DataContextChanged. While a SimpleVideoHelpViewModel is the
 * DataContext, each change of its HandbookHtmlContent, and each chapter click, pushes that HTML
 * into the handbook view. Click handlers read the bound item from the clicked Border's Tag and
 * pass it to the matching view-model command.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GTP.Models;
using GTP.Services;
using GTP.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace GTP.Views
{
    public partial class HelpView : UserControl
    {
        #region Constructor & Privat Properties

        public HelpView()
        {
            // Must run first so the named WebView controls exist before their initialization
            // starts.
            InitializeComponent();
            // Both calls are async void, so the constructor returns before either core is ready;
            // later code checks CoreWebView2 for null for that reason.
            InitializeWebView();
            InitializeHandbookWebView();

            // Blanking the video view on unload ends playback when the view leaves the visual
            // tree.
            this.Unloaded += HelpView_Unloaded;
            
            // DataContext-Bindung hinzufügen
            this.DataContextChanged += HelpView_DataContextChanged;
        }

        // DataContext-Changed Handler
        private void HelpView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribe von alter ViewModel
            if (e.OldValue is SimpleVideoHelpViewModel oldViewModel)
            {
                // Detaching from the replaced view model stops it from driving this view and from
                // holding a reference to it through the event.
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            // Subscribe zu neuer ViewModel
            if (e.NewValue is SimpleVideoHelpViewModel newViewModel)
            {
                newViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        // ViewModel Property Changed Handler
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Wenn der HandbookHtmlContent aktualisiert wird
            if (e.PropertyName == nameof(SimpleVideoHelpViewModel.HandbookHtmlContent) &&
                ViewModel != null)
            {
                // Only HandbookHtmlContent changes matter here; null or empty content is ignored
                // inside LoadHandbookHtml.
                LoadHandbookHtml(ViewModel.HandbookHtmlContent);
            }
        }

        // Property für einfaches ViewModel
        private SimpleVideoHelpViewModel ViewModel => DataContext as SimpleVideoHelpViewModel;

        #endregion

        #region Initialization

        private async void InitializeWebView()
        {
            try
            {
                // CoreWebView2 is null until this await completes, so every setting below depends
                // on it.
                await VideoWebView.EnsureCoreWebView2Async();

                var resourcesPath = GetResourcesPath();
                // GetResourcesPath returns an empty string when neither candidate folder exists,
                // and then no mapping is made, so gtp-video.local URLs will not resolve.
                if (!string.IsNullOrEmpty(resourcesPath) && Directory.Exists(resourcesPath))
                {
                    // Requests to the gtp-video.local host name are answered with files from the
                    // Resources folder.
                    VideoWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        "gtp-video.local",
                        resourcesPath,
                        CoreWebView2HostResourceAccessKind.Allow);
                }

                VideoWebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                VideoWebView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                // Developer tools stay enabled here, unlike in the handbook view.
                VideoWebView.CoreWebView2.Settings.AreDevToolsEnabled = true;
                VideoWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;

                VideoWebView.CoreWebView2.PermissionRequested += (sender, args) =>
                {
                    // Each permission request raised by content in the video view is granted
                    // without a prompt.
                    args.State = CoreWebView2PermissionState.Allow;
                };

                VideoWebView.CoreWebView2.NavigationStarting += (sender, args) =>
                {
                };

                VideoWebView.CoreWebView2.NavigationCompleted += (sender, args) =>
                {
                    // The scrollbar helper runs only after a successful navigation, and again
                    // after each later one, since each navigation loads a new document.
                    if (args.IsSuccess)
                    {
                       GTP.Utils.WebView2Helper.ApplyThemeAwareScrollbar(VideoWebView.CoreWebView2);
                    }
                };
            }
            catch (Exception ex)
            {
                ShowFallbackHelp();
            }
        }

        private async void InitializeHandbookWebView()
        {
            try
            {
                // Settings below can only be set once this await has created the core.
                await HandbookWebView.EnsureCoreWebView2Async();

                // Konfiguriere WebView für HTML-Inhalte
                HandbookWebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                HandbookWebView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                HandbookWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                HandbookWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                // Zoom controls are left on for reading chapter text.
                HandbookWebView.CoreWebView2.Settings.IsZoomControlEnabled = true;

                // Fires for the placeholder and for every chapter loaded with NavigateToString, so
                // the scrollbar helper is applied to each new document.
                HandbookWebView.CoreWebView2.NavigationCompleted += (sender, args) =>
                {
                    if (args.IsSuccess)
                    {
                        GTP.Utils.WebView2Helper.ApplyThemeAwareScrollbar(HandbookWebView.CoreWebView2);
                    }
                };

                // Lade Platzhalter-HTML
                HandbookWebView.NavigateToString(@"<html><body style='font-family: Segoe UI; padding: 50px; text-align: center; color: #7F8C8D;'>Wählen Sie ein Kapitel aus der Liste aus.</body></html>");
            }
            catch (Exception ex)
            {
                // Failure is only traced; LoadHandbookHtml calls EnsureCoreWebView2Async again
                // before navigating.
                System.Diagnostics.Trace.TraceError($"Handbook WebView2 initialization failed: {ex}");
            }
        }

        private string GetResourcesPath()
        {
            try
            {
                // The executing assembly's directory is tried first; if the location is empty, the
                // check below skips it and the base directory is tried next.
                var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(assemblyPath))
                {
                    var resourcesPath = Path.Combine(assemblyPath, "Resources");
                    if (Directory.Exists(resourcesPath))
                    {
                        return resourcesPath;
                    }
                }

                // Fallback when the assembly directory is unknown or has no Resources subfolder.
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var fallbackPath = Path.Combine(baseDir, "Resources");
                if (Directory.Exists(fallbackPath))
                {
                    return fallbackPath;
                }

                // An empty string means no folder was found; the caller tests IsNullOrEmpty.
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Exceptions from the path APIs also yield an empty string, so video setup goes on
                // without a folder mapping.
                return string.Empty;
            }
        }

        private void ShowFallbackHelp()
        {
            try
            {
            }
            catch (Exception ex)
            {
            }
        }

        #endregion

        #region Event Handlers

        // Video Click Handler für einfaches ViewModel
        private void VideoItem_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only a Border whose Tag holds the bound item is handled; ViewModel is null, and
                // nothing runs, when the DataContext is not a SimpleVideoHelpViewModel.
                if (sender is Border border && border.Tag is SimpleVideo video)
                {
                    ViewModel?.SelectVideoCommand.Execute(video);
                }
            }
            catch (Exception ex)
            {
            }
        }

        // Suchergebnis Click Handler für einfaches ViewModel
        private void SearchResultItem_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Border border && border.Tag is HandbookSearchResult searchResult)
                {
                    ViewModel?.SelectSearchResultCommand.Execute(searchResult);
                }
            }
            catch (Exception ex)
            {
            }
        }

        // Chapter Click Handler für einfaches ViewModel
        private void ChapterItem_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Border border && border.Tag is HandbookChapter chapter)
                {
                    // The command runs before the load below, so the HTML read afterwards is
                    // whatever the command left in HandbookHtmlContent.
                    ViewModel?.SelectChapterCommand.Execute(chapter);
                    
                    // HTML direkt in Handbook WebView laden nach Chapter-Auswahl
                    if (ViewModel != null && !string.IsNullOrEmpty(ViewModel.HandbookHtmlContent))
                    {
                        // Loads the content directly as well as through ViewModel_PropertyChanged,
                        // so the current chapter is shown whether or not a change notification
                        // fired.
                        LoadHandbookHtml(ViewModel.HandbookHtmlContent);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        private async void LoadHandbookHtml(string htmlContent)
        {
            try
            {
                // Null or empty content leaves the page currently shown in place.
                if (string.IsNullOrEmpty(htmlContent))
                {
                    return;
                }

                // Stelle sicher, dass WebView2 initialisiert ist
                if (HandbookWebView?.CoreWebView2 == null)
                {
                    // Covers a load requested before the constructor's initialization has finished
                    // creating the core.
                    await HandbookWebView.EnsureCoreWebView2Async();
                }

                if (HandbookWebView?.CoreWebView2 != null)
                {
                    // Stelle sicher, dass die Navigation im UI-Thread erfolgt
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // NavigateToString replaces the whole handbook document with the given
                        // HTML.
                        HandbookWebView.NavigateToString(htmlContent);
                    });
                }
            }
            catch (Exception ex)
            {
                // Fallback: Zeige Fehlermeldung in WebView
                var errorHtml = $@"
<html>
<head><meta charset='utf-8'></head>
<body style='font-family: Segoe UI; padding: 50px; text-align: center;'>
    <h2 style='color: #E74C3C;'>Fehler beim Laden des Handbuchs</h2>
    <p>Das Kapitel konnte nicht angezeigt werden.</p>
    <p style='color: #7F8C8D; font-size: 12px;'>Bitte versuchen Sie ein anderes Kapitel oder kontaktieren Sie den Support.</p>
</body>
</html>";
                
                // This runs inside the catch block; if the WebView itself failed, this call can
                // throw again, so it is guarded by its own handler.
                try
                {
                    HandbookWebView?.NavigateToString(errorHtml);
                }
                catch (Exception innerEx)
                {
                    System.Diagnostics.Trace.TraceError($"Handbook error page could not be shown: {innerEx}");
                }
            }
        }
       
        private void HelpView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unloading blanks the video page through StopVideo.
                StopVideo();
            }
            catch (Exception ex)
            {
            }
        }

        public void StopVideo()
        {
            try
            {
                if (VideoWebView?.CoreWebView2 != null)
                {
                    // Replacing the page with about:blank unloads it along with any playing media;
                    // if the core never initialized, nothing happens.
                    VideoWebView.CoreWebView2.Navigate("about:blank");
                }
            }
            catch (Exception ex)
            {
            }
        }

        #endregion
    }
}
