/*
 * Exercises NotificationCacheManager against its real cache folder on the machine. The tests cover
 * saving campaign lists and content files, suppressing a campaign after it has been shown,
 * cleaning up campaigns by age, and clearing everything. Both the constructor and Dispose clear
 * the cache, so each test starts empty and leaves nothing behind.
 */
using GTP.Notification.Models;
using GTP.Notification.Services;
using Xunit;

namespace GTP.Tests;

// The notification cache always lives in CommonApplicationData/GTP/Notifications and cannot be
// redirected, so these tests run in the MachineFolders collection and leave the cache empty.
[Collection("MachineFolders")]
public sealed class NotificationCacheManagerTests : IDisposable
{
    private readonly NotificationCacheManager _cache = new();

    public NotificationCacheManagerTests() => _cache.ClearAllCache();

    public void Dispose() => _cache.ClearAllCache();

    [Fact]
    public void SavedCampaignsAndContentAreLoadedAgain()
    {
        // The content file name is built from the campaign id without the '/': "c/1" becomes
        // "c1.json".
        var path = _cache.SaveCampaignContent("c/1", "{\"title\":\"A\"}", ".json");
        _cache.SaveCampaigns([new NotificationCampaign { CampaignId = "c/1", LocalFilePath = path, LastDownloaded = DateTime.Now }]);

        var campaign = Assert.Single(_cache.LoadCachedCampaigns());
        Assert.Equal("c/1", campaign.CampaignId);
        Assert.Equal("c1.json", Path.GetFileName(path));
        Assert.Equal("{\"title\":\"A\"}", _cache.LoadCampaignContent(campaign.LocalFilePath));
        // Asking for a content file that does not exist returns null.
        Assert.Null(_cache.LoadCampaignContent(path + ".fehlt"));
    }

    [Fact]
    public void ShownCampaign_IsSuppressedForItsSuppressionDays()
    {
        _cache.SaveCampaigns(
        [
            new NotificationCampaign { CampaignId = "neu", SuppressionDays = 7 },
            new NotificationCampaign { CampaignId = "alt", SuppressionDays = 7, LastShown = DateTime.Now.AddDays(-8) }
        ]);
        // Both can be shown at first: one has never been shown, and the other was shown 8 days
        // ago, beyond its 7 suppression days.
        Assert.All(_cache.LoadCachedCampaigns(), c => Assert.True(c.ShouldShow));

        // After this the campaign counts as shown now, so when the list is loaded again it falls
        // inside its 7 days.
        _cache.MarkCampaignAsShown("neu");

        var campaigns = _cache.LoadCachedCampaigns();
        Assert.False(campaigns.Single(c => c.CampaignId == "neu").ShouldShow);
        Assert.True(campaigns.Single(c => c.CampaignId == "alt").ShouldShow);
    }

    [Fact]
    public void Cleanup_DropsCampaignsNotShownOrDownloadedWithinMaxAge()
    {
        var oldPath = _cache.SaveCampaignContent("gezeigt-alt", "{}", ".json");
        _cache.SaveCampaigns(
        [
            new NotificationCampaign { CampaignId = "gezeigt-alt", LocalFilePath = oldPath, LastDownloaded = DateTime.Now, LastShown = DateTime.Now.AddDays(-100) },
            new NotificationCampaign { CampaignId = "geladen-alt", LastDownloaded = DateTime.Now.AddDays(-91) },
            new NotificationCampaign { CampaignId = "geladen-neu", LastDownloaded = DateTime.Now.AddDays(-89) }
        ]);

        // With 90 days, shown 100 days ago is dropped even though it was downloaded today,
        // downloaded 91 days ago is dropped, and 89 days ago is kept.
        _cache.CleanupOldCampaigns(90);

        Assert.Equal("geladen-neu", Assert.Single(_cache.LoadCachedCampaigns()).CampaignId);
        // Dropping a campaign also deletes its content file.
        Assert.False(File.Exists(oldPath));
    }

    [Fact]
    public void ClearAllCache_RemovesCampaignsAndContent()
    {
        var path = _cache.SaveCampaignContent("c1", "{}", ".json");
        _cache.SaveCampaigns([new NotificationCampaign { CampaignId = "c1", LocalFilePath = path }]);

        _cache.ClearAllCache();

        Assert.Empty(_cache.LoadCachedCampaigns());
        Assert.False(File.Exists(path));
        // After clearing, new content can still be saved, so the folder is still usable.
        Assert.True(File.Exists(_cache.SaveCampaignContent("c2", "{}", ".json")));
    }
}
