/*
 * Runs an interactive console check of the notification system. It prints the configured server
 * base URL and the derived notifications URL, creates a NotificationChecker and attaches a handler
 * that prints every reported notification with its actions. It then adds one extra URL and awaits
 * a single check. The handler is attached before that check, so it is already in place for
 * anything the check reports. Afterwards a separate NotificationCacheManager under the same "Test"
 * name lists the cached campaigns. The checker is disposed before the program waits for a key.
 */
using System;
using System.Threading.Tasks;
using GTP.Notification.Services;
using GTP.Notification.Models;
using GTP.Common;

namespace GTP.Notification.Examples
{
    /// <summary>
    /// Einfacher Test für das Notification-System
    /// </summary>
    public class ConsoleTest
    {
        /// <summary>
        /// Haupttestmethode
        /// </summary>
        public static async Task Main(string[] args)
        {
            Console.WriteLine("=== GTP.Notification System Test ===");
            Console.WriteLine();

            // Zeige Konfiguration
            Console.WriteLine($"SERVER_BASE_URL: {Consts.SERVER_BASE_URL}");
            Console.WriteLine();

            // Automatisch generierte URLs
            Console.WriteLine("Automatisch verwendete Notifications-URL:");
            string notificationsUrl = NotificationChecker.GetNotificationsUrl();
            Console.WriteLine($"  {notificationsUrl}");
            Console.WriteLine();

            // Notification-Checker initialisieren
            Console.WriteLine("Erstelle NotificationChecker...");
            // The cache listing further down creates its manager with this same "Test" name.
            var checker = new NotificationChecker("Test");

            // Event-Handler registrieren
            checker.NotificationAvailable += (sender, e) =>
            {
                Console.WriteLine();
                Console.WriteLine("=== NOTIFICATION GEFUNDEN ===");
                Console.WriteLine($"Titel: {e.Notification.Title}");
                Console.WriteLine($"Kampagnen-ID: {e.Notification.CampaignId}");
                Console.WriteLine($"Kategorie: {e.Notification.Category}");
                Console.WriteLine($"Priorität: {e.Notification.Priority}");
                Console.WriteLine($"Unterdrückung: {e.Notification.SuppressionDays} Tage");
                Console.WriteLine($"Nachricht: {e.Notification.Message}");
                
                // Actions starts as an empty list in NotificationContent; with no actions, the
                // "Aktionen:" header is left out.
                if (e.Notification.Actions.Count > 0)
                {
                    Console.WriteLine("Aktionen:");
                    foreach (var action in e.Notification.Actions)
                    {
                        // Only actions with IsPrimary set get the " (Primär)" suffix; all others
                        // print their label directly followed by the URL.
                        string primary = action.IsPrimary ? " (Primär)" : "";
                        Console.WriteLine($"  - {action.Label}{primary}: {action.Url}");
                    }
                }
                Console.WriteLine("=============================");
                Console.WriteLine();
            };

            // Teste beide URLs (automatisch + manuell)
            Console.WriteLine("Füge zusätzliche Test-URLs hinzu...");
            // This URL is checked in addition to the one from GetNotificationsUrl. The next line
            // rebuilds the same string for display, so both lines have to change together.
            checker.AddNotificationUrl($"{Consts.SERVER_BASE_URL}/notifications/special-offer.json");
            Console.WriteLine($"Zusätzliche Test-URL: {Consts.SERVER_BASE_URL}/notifications/special-offer.json");

            Console.WriteLine();
            Console.WriteLine("Prüfe Notifications...");

            // Manuelle Prüfung ausführen
            try
            {
                // With forceShow false, the check follows the usual rules and does not force a
                // fresh check.
                await checker.CheckForNotificationsAsync(forceShow: false);
                Console.WriteLine("Notification-Prüfung abgeschlossen.");
            }
            catch (Exception ex)
            {
                // Only the message is printed, and execution goes on to the cache listing even
                // when the check failed.
                Console.WriteLine($"Fehler bei Notification-Prüfung: {ex.Message}");
            }

            // Cache-Informationen anzeigen
            Console.WriteLine();
            Console.WriteLine("Cache-Informationen:");
            var cacheManager = new NotificationCacheManager("Test");
            var campaigns = cacheManager.LoadCachedCampaigns();
            Console.WriteLine($"Anzahl gecachter Kampagnen: {campaigns.Count}");
            foreach (var campaign in campaigns)
            {
                // Shown times use day.month.year with 24-hour hours and minutes; a campaign never
                // shown prints "Nie".
                Console.WriteLine($"  - {campaign.CampaignId} (Zuletzt gezeigt: {campaign.LastShown?.ToString("dd.MM.yyyy HH:mm") ?? "Nie"})");
            }

            // Cleanup
            checker.Dispose();
            
            Console.WriteLine();
            Console.WriteLine("Test abgeschlossen. Drücken Sie eine Taste zum Beenden...");
            // Keeps the console window open until a key is pressed; the checker was already
            // disposed above.
            Console.ReadKey();
        }
    }
}
