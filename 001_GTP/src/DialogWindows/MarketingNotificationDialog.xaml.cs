/*
 * Shows one news or marketing notification from the notification library (title, text, figures,
 * features, highlight and action buttons). An action opens its http(s) address in the browser and
 * closes the dialog when the action says so; "später erinnern" closes without marking. Every other
 * way of closing marks the campaign as shown, so NotificationChecker suppresses it for its
 * suppression days.
 */
using System.Diagnostics;
using System.Windows;
using GTP.Extensions;
using GTP.Notification.Models;
using GTP.Notification.Services;

namespace GTP.DialogWindows;

public partial class MarketingNotificationDialog : Window
{
    private readonly NotificationContent _notification;
    private readonly NotificationChecker? _notificationChecker;
    private bool _remindLater;

    public MarketingNotificationDialog(NotificationContent notification, NotificationChecker? notificationChecker)
    {
        _notification = notification;
        _notificationChecker = notificationChecker;
        InitializeComponent();
        this.ApplyThemeTitleBar();
        DataContext = notification;

        // HTML content is shown as plain text when the notification has no message of its own.
        MessageText.Text = !string.IsNullOrWhiteSpace(notification.Message)
            ? notification.Message
            : HtmlToText(notification.HtmlContent);
        HighlightBorder.Visibility = notification.Highlight != null ? Visibility.Visible : Visibility.Collapsed;
        // The plain close button is only needed when the notification brings no buttons of its own.
        CloseButton.Visibility = notification.Actions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        Closed += (s, e) =>
        {
            if (!_remindLater)
            {
                _notificationChecker?.MarkNotificationAsShown(_notification.CampaignId);
            }
        };
    }

    /// <summary>
    /// Shows the notification modally over the given window.
    /// </summary>
    public static void ShowMarketingDialog(NotificationContent notification, NotificationChecker? notificationChecker, Window? owner)
    {
        if (notification == null) return;

        var dialog = new MarketingNotificationDialog(notification, notificationChecker);
        if (owner != null && owner.IsLoaded)
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        dialog.ShowDialog();
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: NotificationAction action }) return;

        switch (action.ActionType)
        {
            case NotificationActionType.RemindLater:
                _remindLater = true;
                Close();
                return;
            case NotificationActionType.Close:
                Close();
                return;
        }

        if (Uri.TryCreate(action.Url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Link der Benachrichtigung konnte nicht geöffnet werden");
            }
        }

        if (action.ClosesNotification)
        {
            Close();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static string HtmlToText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;

        var document = new HtmlAgilityPack.HtmlDocument();
        document.LoadHtml(html);
        return System.Net.WebUtility.HtmlDecode(document.DocumentNode.InnerText).Trim();
    }
}
