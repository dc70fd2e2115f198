using System;
using System.Threading.Tasks;
using System.Windows;
using GTP.Notification.Services;
using GTP.Notification.Models;

namespace GTP.Notification.Examples
{
    /// <summary>
    /// Beispiel für die Verwendung des Notification-Systems
    /// </summary>
    public class NotificationUsageExample
    {
        private NotificationChecker _notificationChecker;

        /// <summary>
        /// Initialisiert das Notification-System
        /// </summary>
        public async Task InitializeNotificationSystemAsync()
        {
            // NotificationChecker erstellen
            _notificationChecker = new NotificationChecker("Ganztagsplaner");

            // Zusätzliche Spezial-URLs hinzufügen
            _notificationChecker.AddNotificationUrl($"{Common.Consts.SERVER_BASE_URL}/notifications/special-offer.json");

            // Event-Handler für Notifications registrieren
            _notificationChecker.NotificationAvailable += OnNotificationAvailable;

            // Beim Start prüfen
            await _notificationChecker.CheckForNotificationsAsync(forceShow: false);
        }

        /// <summary>
        /// Wird aufgerufen, wenn eine neue Notification verfügbar ist
        /// </summary>
        private void OnNotificationAvailable(object sender, NotificationEventArgs e)
        {
            var notification = e.Notification;

            // Im UI-Thread ausführen
            if (Application.Current != null)
            {
                // The event can be raised off the UI thread, and WPF dialogs must be created on
                // the dispatcher thread; InvokeAsync returns without waiting for the dialog.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ShowNotificationDialog(notification);
                });
            }
            else
            {
                // Falls keine Dispatcher-Verfügbarkeit
                Console.WriteLine($"Notification: {notification.Title}");
                Console.WriteLine($"Message: {notification.Message}");
                Console.WriteLine($"Campaign ID: {notification.CampaignId}");
                
                // Zeige alle verfügbaren Aktionen
                foreach (var action in notification.Actions)
                {
                    Console.WriteLine($"Action: {action.Label} -> {action.Url}");
                }
            }
        }

        /// <summary>
        /// Zeigt den Notification-Dialog an
        /// </summary>
        private void ShowNotificationDialog(NotificationContent notification)
        {
            // Verwende Standard-MessageBox als Fallback
            var result = MessageBox.Show(
                $"{notification.Message}\n\nMöchten Sie mehr erfahren?",
                notification.Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            
            if (result == MessageBoxResult.Yes)
            {
                // Zeige primäre Aktion
                var primaryAction = notification.Actions.Find(a => a.IsPrimary) ?? 
                                   (notification.Actions.Count > 0 ? notification.Actions[0] : null);
                
                // Only absolute http or https links reach the shell, so a "#" placeholder, an
                // empty URL or another scheme never launches a process.
                if (primaryAction != null && !string.IsNullOrEmpty(primaryAction.Url) && primaryAction.Url != "#" &&
                    IsWebUrl(primaryAction.Url))
                {
                    try
                    {
                        // UseShellExecute is needed on .NET to open a URL in the default browser,
                        // because the URL is not an executable.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = primaryAction.Url,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        // Failing to launch the browser is only logged, so the notification is
                        // still marked as shown below.
                        Console.WriteLine($"Fehler beim Öffnen der URL: {ex.Message}");
                    }
                }
            }
            
            // Als angezeigt markieren
            _notificationChecker?.MarkNotificationAsShown(notification.CampaignId);
        }

        /// <summary>
        /// Prüft, ob die URL eine absolute http- oder https-Adresse ist
        /// </summary>
        private static bool IsWebUrl(string url)
        {
            // A relative path or a string that fails to parse returns false.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Manuelle Prüfung durchführen
        /// </summary>
        public async Task CheckForNotificationsManuallyAsync()
        {
            // Before initialization no checker exists and this call does nothing; forceShow true
            // asks for a check regardless of the normal rules.
            if (_notificationChecker != null)
                await _notificationChecker.CheckForNotificationsAsync(forceShow: true);
        }

        /// <summary>
        /// Cache bereinigen
        /// </summary>
        public void CleanupCache()
        {
            // The 30 passed here is the age limit given to the checker's cache cleanup.
            _notificationChecker?.CleanupCache(30);
        }

        /// <summary>
        /// Zeigt die verwendeten URLs an
        /// </summary>
        public void ShowNotificationsUrl()
        {
            string notificationsUrl = NotificationChecker.GetNotificationsUrl();
            Console.WriteLine($"Notifications-URL: {notificationsUrl}");
        }

        /// <summary>
        /// Resourcen freigeben
        /// </summary>
        public void Dispose()
        {
            _notificationChecker?.Dispose();
        }
    }

    /// <summary>
    /// Beispiel-App-Klasse
    /// </summary>
    public class ExampleApp : Application
    {
        private NotificationUsageExample _notificationExample;

        /// <summary>
        /// async void is the only form allowed when overriding OnStartup, so an exception after the
        /// await reaches the dispatcher instead of a caller.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Notification-System initialisieren
            _notificationExample = new NotificationUsageExample();
            
            // Zeige URLs an
            _notificationExample.ShowNotificationsUrl();
            
            await _notificationExample.InitializeNotificationSystemAsync();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The null check covers an exit that happens before OnStartup has created the example.
            _notificationExample?.Dispose();
            base.OnExit(e);
        }
    }
}
