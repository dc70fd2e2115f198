/*
 * Offers two console routines for the notification cache under the application name
 * "Ganztagsplaner". One empties the cache through a NotificationChecker, and the other reads it
 * back through a NotificationCacheManager, listing each campaign and the total size. Each routine
 * catches any exception and prints only its message, so neither throws to its caller.
 */
using System;
using GTP.Notification.Services;
using GTP.Notification.Models;

namespace GTP.Notification.Examples
{
    /// <summary>
    /// Test-Klasse für Cache-Management
    /// </summary>
    public static class CacheClearTest
    {
        /// <summary>
        /// Öffentliche Methode zum Cache-Löschen für Tests
        /// </summary>
        public static void ClearCache()
        {
            try
            {
                Console.WriteLine("=== Cache-Clear Test ===");
                // The using block disposes the checker when the block ends, including when
                // ClearCompleteCache throws and control passes to the catch below.
                using (var checker = new NotificationChecker("Ganztagsplaner"))
                {
                    Console.WriteLine("Lösche kompletten Cache...");
                    checker.ClearCompleteCache();
                    
                    // This success text depends only on ClearCompleteCache returning without an
                    // exception; the cache contents are not read back afterwards.
                    Console.WriteLine("Cache erfolgreich geleert!");
                    Console.WriteLine("Beim nächsten App-Start wird kein alter Cache verwendet.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fehler beim Cache-Löschen: {ex.Message}");
            }
        }

        /// <summary>
        /// Zeigt Cache-Informationen an
        /// </summary>
        public static void ShowCacheInfo()
        {
            try
            {
                Console.WriteLine("=== Cache-Informationen ===");
                var cacheManager = new NotificationCacheManager("Ganztagsplaner");
                
                var campaigns = cacheManager.LoadCachedCampaigns();
                Console.WriteLine($"Anzahl gecachte Kampagnen: {campaigns.Count}");
                
                foreach (var campaign in campaigns)
                {
                    Console.WriteLine($"- {campaign.CampaignId} ({campaign.SourceUrl})");
                    Console.WriteLine($"  Letztes Download: {campaign.LastDownloaded}");
                    // LastShown is null for a campaign that has never been displayed, and ?? then
                    // prints "Nie" instead of an empty string.
                    Console.WriteLine($"  Letzte Anzeige: {campaign.LastShown?.ToString() ?? "Nie"}");
                    Console.WriteLine();
                }
                
                var cacheSize = cacheManager.GetCacheSizeBytes();
                // The N0 format adds the culture's group separators and no decimals; under an
                // English culture 1234567 prints as 1,234,567.
                Console.WriteLine($"Cache-Größe: {cacheSize:N0} Bytes");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fehler beim Anzeigen der Cache-Info: {ex.Message}");
            }
        }
    }
}
