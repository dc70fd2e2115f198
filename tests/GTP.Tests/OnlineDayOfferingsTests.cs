/*
 * Tests day offerings (AdHocOffering) on the parent portal: publishing, the daily-choice monitor,
 * cancelling one child's choice, the poster link, resetting daily data and the daily-choice
 * history. PublishedAsync builds the shared state: the registered school plus one public and one
 * non-public day offering, published through the same dialog rows the app uses. It returns the
 * public offering and Mia for later steps. Today follows the real calendar, so several
 * expectations take a different branch when the tests run at the weekend.
 */
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Models;
using GTP.Services.OnlineParentApp;
using GTP.Types;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Day offerings on the parent portal: publish, monitor and cancel daily choices,
/// poster, reset, and the daily-choice history, through the calls the commands make.
/// </summary>
[Collection("MachineFolders")]
public class OnlineDayOfferingsTests
{
    /// <summary>Today as the program's Day, or null at the weekend.</summary>
    private static Day? Today => DateTime.Today.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday
        ? null
        : (Day)((int)DateTime.Today.DayOfWeek - 1);

    /// <summary>The registered school, a public day offering "SF" and a non-public one; published.</summary>
    private static async Task<(AdHocOffering Fest, Student Mia)> PublishedAsync(OnlinePortal portal)
    {
        var (_, _, mia, _) = await portal.RegisteredSchoolAsync();
        // The public offering goes on today when it is a weekday and on Friday otherwise, so it
        // always falls into a weekday column.
        var fest = await portal.Data.AddAdHocOfferingAsync(new AdHocOffering
        {
            Acronym = "SF", Name = "Sommerfest", Emoji = "🎉", Day = Today ?? Day.FRIDAY, StartTime = "14:00", EndTime = "16:00", MaxParticipants = 20, IsPublic = true
        });
        // IsPublic is not set here, and the dialog is expected to leave this offering out.
        await portal.Data.AddAdHocOfferingAsync(new AdHocOffering { Acronym = "XX", Name = "Intern", Day = Day.MONDAY, StartTime = "08:00", EndTime = "09:00" });
        var dialog = portal.Get<PublishAdHocOfferingsDialogViewModel>();
        await dialog.LoadDataAsync();
        var students = (await portal.Data.GetAllStudentsAsync()).Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode)).ToList();
        // As with weekly offerings, the call sends the dialog's UploadItems together with the
        // children who have codes.
        var result = await portal.Client.PublishAdHocOfferingsAsync(dialog.UploadItems.Select(i => i.AdHocOffering).ToList(), students, portal.Data);
        Assert.True(result.Success, result.Message);
        return (fest, mia);
    }

    [Fact]
    public async Task PublishDayOfferings_SendsThePublicOnes_AndStampsThemPublished()
    {
        await using var portal = await OnlinePortal.StartAsync();
        await PublishedAsync(portal);

        var online = Assert.Single(await portal.Client.GetAdHocOfferingsWithStatsAsync());
        // Nobody has chosen yet, so SelectionsCount is 0.
        Assert.Equal(("SF", "🎉", "14:00", 20, 0L), (online.Acronym, online.Emoji, online.StartTime, online.MaxParticipants, online.SelectionsCount));
        var stored = (await portal.ReadBackAsync()).AdHocOfferingsCollection.ToDictionary(o => o.Acronym);
        Assert.NotNull(stored["SF"].OnlinePublishedAt);
        Assert.Null(stored["XX"].OnlinePublishedAt);

        // Publishing the same again changes nothing on the server.
        var again = await portal.Client.PublishAdHocOfferingsAsync(new List<AdHocOffering> { stored["SF"] }, new List<Student>(), portal.Data);
        Assert.Equal((0, 0, 0, 1), (again.OfferingSyncStats.Added, again.OfferingSyncStats.Updated, again.OfferingSyncStats.Deleted, again.OfferingSyncStats.Unchanged));
    }

    [Fact]
    public async Task DailyChoices_ShowsTheDayOfferings_AndWhoHasNotChosenToday()
    {
        await using var portal = await OnlinePortal.StartAsync();
        var (fest, mia) = await PublishedAsync(portal);
        // Mia goes to an AG today, so she is expected to choose today.
        var ag = (await portal.Data.GetAllOfferingsAsync()).Single(o => o.Acronym == "FB");
        // The AG moves to today, or to Monday at the weekend, so that on a weekday Mia has an
        // activity on the current day.
        ag.Day = Today ?? Day.MONDAY;
        await portal.Data.UpdateOfferingAsync(ag);
        mia.AddParticipation(new Participation { Offering = ag, OfferingId = ag.Id });
        await portal.Data.UpdateStudentAsync(mia);

        var dialog = portal.Get<ViewDailySelectionsDialogViewModel>();
        await dialog.LoadDataAsync();

        Assert.False(dialog.HasError, dialog.ErrorMessage);
        // One day offering is online and no choices exist yet.
        Assert.Equal((1, 0), (dialog.TotalOfferingsCount, dialog.TotalSelectionsCount));
        // The columns array is indexed by the Day value, so MONDAY to FRIDAY must map to 0 to 4.
        // For example, a Wednesday gives DayOfWeek 3, then Day 2 through Today, then
        // dialog.Wednesday.
        var column = new[] { dialog.Monday, dialog.Tuesday, dialog.Wednesday, dialog.Thursday, dialog.Friday }[(int)fest.Day];
        Assert.Equal("SF", Assert.Single(column).Acronym);
        // On a weekday Mia has an AG today but no choice, so one child is missing. At the weekend
        // no one is expected to choose.
        Assert.Equal(Today.HasValue ? 1 : 0, dialog.MissingSelectionsCount);
        Assert.EndsWith("/online/tageswahl", dialog.ServerUrl);
    }

    [Theory]
    [InlineData("  ", false, "Der Anmelde-Code fehlt.")]
    [InlineData("ABCDE-FGHJK-LMNPQ-RSTUV", true, "Die heutige Wahl wurde storniert.")]
    public async Task CancelDailyChoice_SendsTheChildsCode(string code, bool success, string message)
    {
        await using var portal = await OnlinePortal.StartAsync();

        // A whitespace-only code is refused with a message. A well-formed code gets the success
        // message, although nothing was chosen on this fresh server.
        var result = await portal.Client.DeleteDailySelectionAsync(code);

        Assert.Equal((success, message), (result.Success, result.Message));
    }

    [Fact]
    public async Task DailyChoices_ServerUnreachable_ShowsWhichServerAndEmptyColumns()
    {
        // Nothing is expected to listen on port 1. The dialog must report the error together with
        // the configured URL and leave its columns empty.
        await using var portal = await OnlinePortal.StartAsync("http://127.0.0.1:1/online");

        var dialog = portal.Get<ViewDailySelectionsDialogViewModel>();
        await dialog.LoadDataAsync();

        Assert.True(dialog.HasError);
        Assert.StartsWith("Server nicht erreichbar", dialog.ErrorMessage);
        Assert.Contains("http://127.0.0.1:1/online", dialog.ErrorMessage);
        Assert.Empty(dialog.Monday);
    }

    [Fact]
    public async Task Poster_UrlCarriesTheServersPosterKey()
    {
        await using var portal = await OnlinePortal.StartAsync();

        var url = await portal.Client.GetAdHocPosterUrlAsync();

        // The key is read from the server's raw JSON, so the test checks that the client builds
        // ParentPortalUrl + "/poster?key=" + that key.
        var key = (string)(await portal.ServerAsync("adhoc-offerings/poster-key"))["posterKey"]!;
        Assert.Equal(portal.StandIn.ParentPortalUrl + "/poster?key=" + key, url);
    }

    [Fact]
    public async Task ResetDailyData_DeletesChoicesHistoryAndDayOfferings()
    {
        await using var portal = await OnlinePortal.StartAsync();
        await PublishedAsync(portal);
        // The demo seed writes history rows and reports how many in Rows.
        var seeded = await portal.Client.SeedDailySelectionHistoryDemoAsync();

        var choices = await portal.Client.RetractDailySelectionsAsync();
        var history = await portal.Client.DeleteDailySelectionHistoryAsync();
        var offerings = await portal.Client.RetractAdHocOfferingsAsync();

        Assert.True(choices.Success && offerings.Success);
        // No daily choices were made, so none are deleted. The history delete returns the seeded
        // row count, and SF is the one day offering removed.
        Assert.Equal(0, choices.DeletedSelections);
        Assert.Equal(seeded.Rows, history);
        Assert.Equal(1, offerings.DeletedOfferings);
        Assert.Empty(await portal.Client.GetAdHocOfferingsWithStatsAsync());
        // The history read covers the last 28 days up to today.
        Assert.Empty(await portal.Client.GetDailySelectionHistoryAsync(DateTime.Today.AddDays(-28), DateTime.Today));
    }

    [Fact]
    public async Task History_ReadsTheDays_MarksOneNotHeld_AndDeletesARange()
    {
        await using var portal = await OnlinePortal.StartAsync();
        var (fest, _) = await PublishedAsync(portal);
        var seeded = await portal.Client.SeedDailySelectionHistoryDemoAsync();
        Assert.True(seeded.Success && seeded.Seeded);
        var (from, to) = (DateTime.Today.AddDays(-28), DateTime.Today);

        // ReportViewModel: the last four weeks.
        var rows = await portal.Client.GetDailySelectionHistoryAsync(from, to);
        Assert.Equal(seeded.Rows, rows.Count);
        // Every seeded row belongs to the SF offering.
        Assert.All(rows, r => Assert.Equal((fest.Id, "SF"), (r.OfferingExternalId, r.Acronym)));

        // The detail dialog toggles the newest day; ReportViewModel.SetHistoryDayStatusAsync sends
        // the opposite of the day's state and reloads.
        DailySelectionHistoryReportItem Item(List<DailySelectionHistoryRowDto> r) => new()
        {
            OfferingExternalId = fest.Id, Acronym = "SF",
            Points = r.Select(x => new HistoryChartPoint { Date = x.Date, Value = x.SelectionCount, NotHeld = x.Cancelled }).ToList()
        };
        // The callback sends the opposite of the day's NotHeld as its new status. On success it
        // rebuilds the item from a fresh history read, and on failure it returns null.
        var detail = new DailySelectionHistoryDetailDialogViewModel(Item(rows), async (id, day, reason) =>
            await portal.Client.SetDailySelectionHistoryStatusAsync(day.Date, id, !day.NotHeld, reason)
                ? Item(await portal.Client.GetDailySelectionHistoryAsync(from, to))
                : null);
        // The date of the first listed day is kept, so the same day can be found again after the
        // reload.
        var day = detail.Days[0].Date;
        await detail.ToggleDayCommand.ExecuteAsync(detail.Days[0]);

        // After the reload the first day is the same date and is now marked not held, from the
        // server's Cancelled flag.
        Assert.Equal((day, true), (detail.Days[0].Date, detail.Days[0].NotHeld));
        Assert.True(Assert.Single(await portal.Client.GetDailySelectionHistoryAsync(day, day)).Cancelled);
        // Deleting a one-day range removes exactly one row, so the four-week history shrinks by
        // one.
        Assert.Equal(1, await portal.Client.DeleteDailySelectionHistoryAsync(day, day));
        Assert.Equal(seeded.Rows - 1, (await portal.Client.GetDailySelectionHistoryAsync(from, to)).Count);
    }
}
