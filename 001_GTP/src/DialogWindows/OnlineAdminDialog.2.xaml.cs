/*
 * Shows a web administration page for a tenant inside a WebView2 control. The constructor only
 * stores the URL and sets the title; navigation starts once the window has loaded, and each
 * successful navigation reapplies the theme-aware scrollbar.
 */
using System;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using GTP.Extensions;
using GTP.Utils;

namespace GTP.DialogWindows;

/// <summary>
/// Dialog zur Anzeige der Online-Admin-Seite in einem WebView2 Control
/// </summary>
public partial class OnlineAdminDialog : Window
{
    private readonly string _url;

    public OnlineAdminDialog(Window owner, string url, string tenantName)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        Owner = owner;
        _url = url;
        Title = $"Online-Verwaltung - {tenantName}";

        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // CoreWebView2 is null until this completes, so subscribing and navigating must come
            // after it; any failure is shown to the user and the dialog closes.
            await WebView.EnsureCoreWebView2Async();
            WebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            WebView.CoreWebView2.Navigate(_url);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Fehler beim Laden der Online-Verwaltung:\n\n{ex.Message}",
                "Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Close();
        }
    }

    private void CoreWebView2_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        // Failed loads get no scrollbar styling.
        if (e.IsSuccess)
        {
            WebView2Helper.ApplyThemeAwareScrollbar(WebView.CoreWebView2);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
