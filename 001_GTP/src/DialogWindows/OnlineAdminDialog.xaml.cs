/*
 * Shows the online admin portal in an embedded WebView2 browser, titled with the tenant name.
 * Browser setup waits for the Loaded event, which initializes the WebView2 core, attaches a
 * completion handler and then opens the stored URL. Any failure is reported in a message box and
 * closes the window.
 */
using System;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using GTP.Extensions;
using GTP.Utils;

namespace GTP.DialogWindows;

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
            // CoreWebView2 is only usable after this await, so subscribing and navigating must
            // come after it.
            await WebView.EnsureCoreWebView2Async();
            WebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            WebView.CoreWebView2.Navigate(_url);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Fehler beim Laden der Online-Verwaltung:\n\n{ex.Message}", 
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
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
