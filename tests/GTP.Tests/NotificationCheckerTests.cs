using GTP.Notification.Models;
using GTP.Notification.Services;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// The notification jobs against the stand-in server, which serves
/// stubs/Server/files/notifications/*.json at GTP_SERVER_BASE_URL.
/// </summary>
[Collection("MachineFolders")]
public sealed class NotificationCheckerTests : IAsyncLifetime
{
    private readonly NotificationCacheManager _cache = new();

    public async Task InitializeAsync()
    {
        await ServerStandIn.StartAsync();
        _cache.ClearAllCache();
    }

    public Task DisposeAsync()
    {
        _cache.ClearAllCache();
        return Task.CompletedTask;
    }

    // MainWindow asks for the startup notification; the notification dialog marks it shown;
    // the About view asks for the current one.
    [Fact]
    public async Task StartupNotification_IsSuppressedAfterShown_ButStillCurrent()
    {
        var checker = new NotificationChecker();

        var notification = await checker.GetNotificationForStartupAsync();
        Assert.NotNull(notification);
        Assert.Equal("stand-in-news-1", notification.CampaignId);
        Assert.Equal("Neu im Ganztagsplaner", notification.Title);

        checker.MarkNotificationAsShown(notification.CampaignId);

        Assert.Null(await checker.GetNotificationForStartupAsync());
        Assert.Equal("stand-in-news-1", (await checker.GetCurrentNotificationAsync())?.CampaignId);
    }

    // The console example checks the default URL and special-offer.json, then lists the cache.
    [Fact]
    public async Task ConsoleExampleCheck_RaisesBothNotificationsAndCachesThem()
    {
        var checker = new NotificationChecker("Test");
        var raised = new List<NotificationContent>();
        checker.NotificationAvailable += (_, e) => raised.Add(e.Notification);
        checker.AddNotificationUrl($"{GTP.Common.Consts.SERVER_BASE_URL}/notifications/special-offer.json");

        await checker.CheckForNotificationsAsync(forceShow: false);

        Assert.Equal(["stand-in-news-1", "stand-in-offer-1"], raised.Select(n => n.CampaignId));
        Assert.Equal("Beispiel eines zweiten Nachrichtenkanals, wie ihn das Konsolenbeispiel abfragt.", raised[1].Message);
        Assert.Equal(["stand-in-news-1", "stand-in-offer-1"],
            new NotificationCacheManager("Test").LoadCachedCampaigns().Select(c => c.CampaignId).Order());
    }
}
