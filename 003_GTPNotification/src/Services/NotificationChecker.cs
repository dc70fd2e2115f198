/*
 * Downloads notification JSON from registered URLs, reconciles it with the local cache, and
 * decides whether a notification is due. At construction it removes cached entries of the legacy
 * kind and registers the single server URL. CheckForNotificationsAsync passes each URL through
 * ProcessNotificationUrl, which picks either the cached copy or the fresh download, updates the
 * cache, and returns a notification only when one is due or forced. The results are deduplicated
 * by campaign id and raised as NotificationAvailable events in priority order. The two Get methods
 * run the same path for the server URL, with forceShow true or false. All errors end as null or as
 * no event.
 */
using GTP.Notification.Models;
using GTP.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GTP.Notification.Services
{
    /// <summary>
    /// Event-Args für einheitliche Benachrichtigungen
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        /// <summary>
        /// The parsed notification a subscriber should display.
        /// </summary>
        public NotificationContent Notification { get; }

        public NotificationEventArgs(NotificationContent notification)
        {
            Notification = notification;
        }
    }

    /// <summary>
    /// Service zum Prüfen und Herunterladen einheitlicher Benachrichtigungen
    /// </summary>
    public class NotificationChecker : IDisposable
    {
        private readonly NotificationCacheManager _cacheManager;
        private readonly NotificationContentParser _contentParser;
        /// <summary>
        /// One client is used for the object's lifetime and released in Dispose; its timeout is set
        /// to 10 seconds in the constructor.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// The URLs to poll; AddNotificationUrl keeps it free of duplicates.
        /// </summary>
        private readonly List<string> _notificationUrls;

        public event EventHandler<NotificationEventArgs>? NotificationAvailable;

        public NotificationChecker(string applicationName = "Ganztagsplaner")
        {
            _cacheManager = new NotificationCacheManager(applicationName);
            _contentParser = new NotificationContentParser();
_httpClient = new HttpClient();
            _notificationUrls = [];

            _httpClient.Timeout = TimeSpan.FromSeconds(10);
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "Ganztagsplaner-NotificationChecker/2.1");

            AddNotificationsUrl();
        }

        private void AddNotificationsUrl()
        {
            // The legacy entries are pruned before any URL is registered or polled, so old entries
            // cannot be served from the cache.
            CleanupOldHtmlCampaigns();
            string notificationsUrl = $"{Consts.SERVER_BASE_URL}/notifications/notifications.json";
            AddNotificationUrl(notificationsUrl);
        }

        private void CleanupOldHtmlCampaigns()
        {
            try
            {
                var cachedCampaigns = _cacheManager.LoadCachedCampaigns();
                // An entry is removed if its type is Html, if its source URL contains
                // "/marketing/index-", or if its source URL does not end in ".json"
                // (case-insensitive). Entries of another type with no source URL are kept. Each
                // DeleteCampaign reloads and rewrites the metadata file.
                var oldHtmlCampaigns = cachedCampaigns.Where(c =>
                    c.ContentType == NotificationContentType.Html ||
                    (c.SourceUrl != null && c.SourceUrl.Contains("/marketing/index-")) ||
                    (c.SourceUrl != null && !c.SourceUrl.ToLower().EndsWith(".json"))
                ).ToList();

                if (oldHtmlCampaigns.Any())
                {
                    foreach (var campaign in oldHtmlCampaigns)
                    {
                        _cacheManager.DeleteCampaign(campaign.CampaignId);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void AddNotificationUrl(string url)
        {
            // Null or empty URLs are ignored; the comparison is exact, so URLs that differ only in
            // case are both added.
            if (!string.IsNullOrEmpty(url) && !_notificationUrls.Contains(url))
            {
                _notificationUrls.Add(url);
            }
        }

        public static string GetNotificationsUrl()
        {
            return $"{Consts.SERVER_BASE_URL}/notifications/notifications.json";
        }

        public async Task CheckForNotificationsAsync(bool forceShow = false)
        {
            // With nothing registered the method returns at once, and the age cleanup below is
            // skipped as well.
            if (_notificationUrls.Count == 0) return;

            try
            {
                // One list is shared by all URLs. ProcessNotificationUrl changes and saves it, so
                // later URLs see what earlier ones stored.
                var cachedCampaigns = _cacheManager.LoadCachedCampaigns();
                var notificationsToShow = new List<NotificationContent>();

                foreach (string url in _notificationUrls)
                {
                    try
                    {
                        var notification = await ProcessNotificationUrl(url, cachedCampaigns, forceShow);
                        if (notification != null)
                        {
                            notificationsToShow.Add(notification);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Keeps the lowest Priority value per campaign id, then sorts ascending. For
                // example "spring" at 2 and at 1, plus "x" at 3, give spring(1) then x(3). OrderBy
                // is stable, so ties keep the order in which they were found.
                var uniqueNotifications = notificationsToShow
                    .GroupBy(n => n.CampaignId)
                    .Select(g => g.OrderBy(n => n.Priority).First())
                    .OrderBy(n => n.Priority)
                    .ToList();

                foreach (var notification in uniqueNotifications)
                {
                    // Handlers run synchronously here. An exception from a handler reaches the
                    // outer catch, so the remaining notifications are not raised and the cleanup
                    // is skipped.
                    NotificationAvailable?.Invoke(this, new NotificationEventArgs(notification));
                }

                _cacheManager.CleanupOldCampaigns(90);
            }
            catch (Exception)
            {
            }
        }

        private async Task<NotificationContent?> ProcessNotificationUrl(string url, List<NotificationCampaign> cachedCampaigns, bool forceShow)
        {
            try
            {
                // A 404 means the notification was withdrawn, so its cached entry is removed.
                using var response = await _httpClient.GetAsync(url);

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    var existing = cachedCampaigns.FirstOrDefault(c => c.SourceUrl == url);
                    if (existing != null)
                    {
                        // DeleteCampaign already saves a file without the entry. The shared
                        // in-memory list is then pruned and saved again so that later URLs and the
                        // final cleanup match the file.
                        _cacheManager.DeleteCampaign(existing.CampaignId);
                        cachedCampaigns.Remove(existing);
                        _cacheManager.SaveCampaigns(cachedCampaigns);
                    }
                    return null;
                }

                // Other failure statuses throw into the outer catch and return null without
                // touching the cache.
                response.EnsureSuccessStatusCode();

                string content = await response.Content.ReadAsStringAsync();
                // When the header is missing, "now" is used. The cached LastModified is then
                // normally older, so the fresh download path below is taken.
                DateTime lastModified = response.Content.Headers.LastModified?.DateTime ?? DateTime.Now;
                NotificationContentType contentType = NotificationContentType.Json;

                // A URL not ending in ".json" is dropped after the download, and the cache is not
                // touched.
                if (!url.ToLower().EndsWith(".json"))
                {
                    return null;
                }

                string? campaignId = null;
                // A parse failure here only means no id was found; the id then comes from the URL.
                try
                {
                    var preParsedNotification = _contentParser.ParseJsonContent(content);
                    campaignId = preParsedNotification?.CampaignId;
                }
                catch (Exception)
                {
                }

                if (string.IsNullOrEmpty(campaignId))
                {
                    campaignId = GenerateCampaignIdFromUrl(url);
                }

                var cachedCampaign = cachedCampaigns.FirstOrDefault(c => c.CampaignId == campaignId);
                if (cachedCampaign != null)
                {
                    // The cached copy is used only if it is at least as new as the server's and
                    // IsLocalFileUpToDate holds. If it is due or forced, it is parsed from disk.
                    // An empty or missing cached file falls through to the download path. If it is
                    // not due, null is returned and the cache is unchanged.
                    if (cachedCampaign.LastModified >= lastModified && cachedCampaign.IsLocalFileUpToDate)
                    {
                        if (forceShow || cachedCampaign.ShouldShow)
                        {
                            string? cachedContent = _cacheManager.LoadCampaignContent(cachedCampaign.LocalFilePath);
                            if (!string.IsNullOrEmpty(cachedContent))
                            {
                                return ParseContent(cachedContent, cachedCampaign.ContentType, campaignId);
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                }

                // An existing entry object is reused, so fields such as LastShown survive the
                // refresh.
                var freshCampaign = cachedCampaign ?? new NotificationCampaign();
                freshCampaign.CampaignId = campaignId;
                freshCampaign.SourceUrl = url;
                freshCampaign.ContentType = contentType;
                freshCampaign.LastModified = lastModified;
                freshCampaign.LastDownloaded = DateTime.Now;

                var parsedNotification = ParseContent(content, contentType, campaignId);
                if (parsedNotification != null)
                {
                    freshCampaign.SuppressionDays = parsedNotification.SuppressionDays;
                    freshCampaign.Title = parsedNotification.Title;
                    // A 150-character message is stored as its first 100 characters plus "...",
                    // 103 in all; a message of exactly 100 characters is stored unchanged.
                    freshCampaign.Description = parsedNotification.Message?.Length > 100
                        ? parsedNotification.Message.Substring(0, 100) + "..."
                        : parsedNotification.Message;
                }

                // contentType is always Json here, so the file always gets ".json".
                string fileExtension = contentType == NotificationContentType.Html ? ".html" : ".json";
                freshCampaign.LocalFilePath = _cacheManager.SaveCampaignContent(campaignId, content, fileExtension);

                if (cachedCampaign == null)
                {
                    cachedCampaigns.Add(freshCampaign);
                }

                // The metadata is saved before the show decision, so a download is recorded even
                // when nothing is shown.
                _cacheManager.SaveCampaigns(cachedCampaigns);

                if (forceShow || freshCampaign.ShouldShow)
                {
                    return parsedNotification ?? ParseContent(content, contentType, campaignId);
                }

                return null;
            }
            catch (Exception)
            {
                // Timeouts, HTTP errors, parse exceptions and cache write errors all end here as
                // null.
                return null;
            }
        }

        /// <summary>
        /// Returns null for blank content, throws for invalid JSON, and otherwise fills in the
        /// given id when the JSON has none.
        /// </summary>
        private NotificationContent? ParseContent(string content, NotificationContentType contentType, string campaignId)
        {
            var notification = _contentParser.ParseJsonContent(content);

            if (notification != null)
            {
                if (string.IsNullOrEmpty(notification.CampaignId))
                {
                    notification.CampaignId = campaignId;
                }

                return notification;
            }
            else
            {
                return null;
            }
        }

        private string GenerateCampaignIdFromUrl(string url)
        {
            try
            {
                var uri = new Uri(url);
                var filename = Path.GetFileNameWithoutExtension(uri.Segments.Last());
                return $"url_{filename}_{uri.Host}".Replace(".", "_");
            }
            catch
            {
                // A URL that cannot be parsed gets an id from the hex form of its string hash.
                return $"url_{url.GetHashCode():X}";
            }
        }

        public void MarkNotificationAsShown(string campaignId)
        {
            _cacheManager.MarkCampaignAsShown(campaignId);
        }

        public void CleanupCache(int maxAgeDays = 90)
        {
            _cacheManager.CleanupOldCampaigns(maxAgeDays);
        }

        public void ClearCompleteCache()
        {
            _cacheManager.ClearAllCache();
        }

        public async Task<NotificationContent?> GetCurrentNotificationAsync()
        {
            try
            {
                var cachedCampaigns = _cacheManager.LoadCachedCampaigns();
                string notificationsUrl = GetNotificationsUrl();
                // forceShow true returns the notification whenever the content parses, whether or
                // not it is due.
                return await ProcessNotificationUrl(notificationsUrl, cachedCampaigns, forceShow: true);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<NotificationContent?> GetNotificationForStartupAsync()
        {
            try
            {
                var cachedCampaigns = _cacheManager.LoadCachedCampaigns();
                string notificationsUrl = GetNotificationsUrl();
                // forceShow false returns a notification only when ShouldShow allows it, or null.
                return await ProcessNotificationUrl(notificationsUrl, cachedCampaigns, forceShow: false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
