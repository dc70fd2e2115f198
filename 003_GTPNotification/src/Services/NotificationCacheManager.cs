/*
 * Keeps a local cache of notification campaigns in the machine-wide application data folder. The
 * cache is one JSON file holding the campaign metadata list, plus a Content subfolder with one
 * file per campaign. Every metadata change is a full read-modify-write: LoadCachedCampaigns reads
 * the whole list, the caller edits it, and SaveCampaigns rewrites the whole file, so the last save
 * wins. Read failures come back as an empty list or null. The two Save methods rethrow write
 * failures as InvalidOperationException, while marking, deleting and cleanup swallow every
 * exception.
 */
using GTP.Notification.Models;
using Newtonsoft.Json;

namespace GTP.Notification.Services
{
    /// <summary>
    /// Service zur Verwaltung des lokalen Cache für alle Notification-Inhalte
    /// </summary>
    public class NotificationCacheManager
    {
        /// <summary>
        /// Root of the cache; it lives under CommonApplicationData, so every user account on the
        /// machine shares one cache.
        /// </summary>
        private readonly string _cacheDirectory;
        private readonly string _metadataFile;
        private readonly string _contentDirectory;

        /// <summary>
        /// The paths are fixed here and the directories are created at once, so later writes can
        /// assume both folders exist.
        /// </summary>
        public NotificationCacheManager(string applicationName = "Ganztagsplaner")
        {
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string gtpGroupPath = Path.Combine(commonAppData, "GTP");
            _cacheDirectory = Path.Combine(gtpGroupPath, "Notifications");
            _metadataFile = Path.Combine(_cacheDirectory, "campaigns.json");
            _contentDirectory = Path.Combine(_cacheDirectory, "Content");

            EnsureDirectoriesExist();
        }

        private void EnsureDirectoriesExist()
        {
            // Any I/O or permission error becomes InvalidOperationException, so constructing the
            // manager, or clearing the cache, fails at this point.
            try
            {
                if (!Directory.Exists(_cacheDirectory))
                {
                    Directory.CreateDirectory(_cacheDirectory);
                }

                if (!Directory.Exists(_contentDirectory))
                {
                    Directory.CreateDirectory(_contentDirectory);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Fehler beim Erstellen der Cache-Verzeichnisse: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Lädt alle gecachten Kampagnen
        /// </summary>
        public List<NotificationCampaign> LoadCachedCampaigns()
        {
            try
            {
                // A missing file, a JSON literal null (through the ?? below) and unreadable or
                // malformed JSON all give an empty list, so callers cannot tell these cases apart.
                if (!File.Exists(_metadataFile))
                {
                    return new List<NotificationCampaign>();
                }

                string json = File.ReadAllText(_metadataFile);
                return JsonConvert.DeserializeObject<List<NotificationCampaign>>(json) ?? new List<NotificationCampaign>();
            }
            catch (Exception)
            {
                return new List<NotificationCampaign>();
            }
        }

        /// <summary>
        /// Speichert alle Kampagnen-Metadaten
        /// </summary>
        public void SaveCampaigns(List<NotificationCampaign> campaigns)
        {
            try
            {
                // The whole list replaces the file; saving an empty list leaves "[]" rather than
                // deleting it.
                string json = JsonConvert.SerializeObject(campaigns, Formatting.Indented);
                File.WriteAllText(_metadataFile, json);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Fehler beim Speichern der Kampagnen-Metadaten: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Speichert den Content einer Kampagne in einer lokalen Datei
        /// </summary>
        public string SaveCampaignContent(string campaignId, string content, string fileExtension)
        {
            try
            {
                // Only the id is sanitized, not the extension; for example "promo/1" with ".json"
                // gives "promo1.json". Ids that differ only in stripped characters share one file,
                // and the later write replaces the earlier content.
                string filename = SanitizeFilename(campaignId) + fileExtension;
                string localPath = Path.Combine(_contentDirectory, filename);
                File.WriteAllText(localPath, content);
                // The full path is returned so the caller can store it as the campaign's
                // LocalFilePath.
                return localPath;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Fehler beim Speichern des Kampagneninhalts: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Lädt den Content einer gecachten Kampagne
        /// </summary>
        public string? LoadCampaignContent(string localFilePath)
        {
            try
            {
                // An empty path, a missing file or a read error all yield null.
                if (string.IsNullOrEmpty(localFilePath) || !File.Exists(localFilePath))
                {
                    return null;
                }

                return File.ReadAllText(localFilePath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Markiert eine Kampagne als angezeigt
        /// </summary>
        public void MarkCampaignAsShown(string campaignId)
        {
            try
            {
                // Works on a freshly loaded list, not on any copy a caller holds. An unknown id
                // leaves the file untouched, and a failed save is silently ignored.
                var campaigns = LoadCachedCampaigns();
                var campaign = campaigns.FirstOrDefault(c => c.CampaignId == campaignId);
                if (campaign != null)
                {
                    campaign.LastShown = DateTime.Now;
                    SaveCampaigns(campaigns);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Löscht eine Kampagne aus dem Cache
        /// </summary>
        public void DeleteCampaign(string campaignId)
        {
            try
            {
                var campaigns = LoadCachedCampaigns();
                var campaign = campaigns.FirstOrDefault(c => c.CampaignId == campaignId);
                if (campaign != null)
                {
                    // The content file is deleted before the metadata entry; if that delete
                    // throws, the catch skips the removal, so the entry stays in the list.
                    if (!string.IsNullOrEmpty(campaign.LocalFilePath) && File.Exists(campaign.LocalFilePath))
                    {
                        File.Delete(campaign.LocalFilePath);
                    }

                    campaigns.Remove(campaign);
                    SaveCampaigns(campaigns);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Bereinigt alte Kampagnen-Cache-Einträge
        /// </summary>
        public void CleanupOldCampaigns(int maxAgeDays = 90)
        {
            try
            {
                var campaigns = LoadCachedCampaigns();
                // With maxAgeDays 90, an entry whose reference date is 89 days old is kept, and
                // one 91 days old is dropped.
                var cutoffDate = DateTime.Now.AddDays(-maxAgeDays);

                var campaignsToKeep = new List<NotificationCampaign>();

                foreach (var campaign in campaigns)
                {
                    // LastShown takes precedence over LastDownloaded. A campaign last shown 100
                    // days ago is dropped even if it was downloaded yesterday. A date exactly at
                    // the cutoff is dropped, because the test is a strict >.
                    if ((campaign.LastShown ?? campaign.LastDownloaded) > cutoffDate)
                    {
                        campaignsToKeep.Add(campaign);
                    }
                    else
                    {
                        // A failed file delete does not stop the loop; the entry is still left out
                        // of the saved list.
                        try
                        {
                            if (!string.IsNullOrEmpty(campaign.LocalFilePath) && File.Exists(campaign.LocalFilePath))
                            {
                                File.Delete(campaign.LocalFilePath);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // The metadata is rewritten even when nothing was removed.
                SaveCampaigns(campaignsToKeep);
            }
            catch (Exception)
            {
            }
        }

        private string SanitizeFilename(string filename)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            // Invalid characters are removed, not replaced.
            return new string(filename.Where(c => !invalidChars.Contains(c)).ToArray());
        }

        public long GetCacheSizeBytes()
        {
            try
            {
                if (!Directory.Exists(_cacheDirectory))
                {
                    return 0;
                }

                var dirInfo = new DirectoryInfo(_cacheDirectory);
                // The total covers the metadata file and every content file below the cache root;
                // any error, such as a file vanishing mid-scan, gives 0.
                return dirInfo.GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public void ClearAllCache()
        {
            try
            {
                if (File.Exists(_metadataFile))
                {
                    File.Delete(_metadataFile);
                }

                if (Directory.Exists(_contentDirectory))
                {
                    // The recursive delete also removes files that no metadata entry refers to;
                    // the directories are recreated below so the manager stays usable.
                    Directory.Delete(_contentDirectory, true);
                }

                EnsureDirectoriesExist();
            }
            catch (Exception)
            {
            }
        }
    }
}
