/*
 * Replays the calls that the weekly-offering dialogs make against a fresh OnlinePortal for each
 * test. It then checks the server through the client's read methods and the local store through
 * ReadBackAsync. SchoolAsync seeds two offerings and two children, Mia and Ben, and returns the
 * AG, the lunch offering and both children. RegisteredSchoolAsync also puts both children's codes
 * on the server and stamps them as uploaded. Each test disposes its portal with await using. Tests
 * in the MachineFolders collection run one after another rather than in parallel.
 */
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Helpers;
using GTP.Services.OnlineParentApp;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Codes, parents' weekly choices and the weekly offerings on the parent portal,
/// through the calls the dialogs make, against the stand-in.
/// </summary>
[Collection("MachineFolders")]
public class OnlineCodesAndChoicesTests
{
    [Fact]
    public async Task Codes_MissingCodesAreCreatedOnceAndStored_ExistingOnesKept()
    {
        // Mia's code is saved before the service runs, so only Ben lacks one and generated must be
        // 1.
        await using var portal = await OnlinePortal.StartAsync();
        var (_, _, mia, ben) = await portal.SchoolAsync();
        mia.OnlineRegistrationCode = "ABCDE-FGHJK-LMNPQ-RSTUV";
        await portal.Data.UpdateStudentOnlineRegistrationFieldsAsync(new[] { mia });

        var codes = portal.Get<StudentCodeManagementService>();
        var (generated, _) = await codes.EnsureAllStudentsHaveCodesAsync(portal.Data);

        Assert.Equal(1, generated);
        var stored = (await portal.ReadBackAsync()).StudentsCollection.ToDictionary(s => s.FirstName, s => s.OnlineRegistrationCode);
        Assert.Equal("ABCDE-FGHJK-LMNPQ-RSTUV", stored["Mia"]);
        // Ben's new code is not fixed by the test, so only its format is checked.
        Assert.True(StudentCodeGenerator.IsValidCode(stored["Ben"]));
        // A second run finds every child coded and generates nothing.
        Assert.Equal(0, (await codes.EnsureAllStudentsHaveCodesAsync(portal.Data)).generatedCodes);
    }

    [Fact]
    public async Task RegisterCodes_SendsTheCodesTheServerLacks_AndMarksTheChildrenUploaded()
    {
        await using var portal = await OnlinePortal.StartAsync();
        await portal.SchoolAsync();
        var codes = portal.Get<StudentCodeManagementService>();

        // RegisterStudentCodesDialogViewModel: LoadDataAsync, then RegisterAsync.
        var pending = await codes.GetStudentsNotOnlineAsync(portal.Data, portal.Client);
        // After SchoolAsync both children have codes but the server has none, so pending holds
        // both and two codes are registered.
        var result = await portal.Client.RegisterStudentCodesAsync(pending, portal.Data);

        Assert.True(result.Success, result.Message);
        Assert.Equal(2, result.StudentCodesCount);
        var onServer = await portal.Client.GetRegisteredCodesAsync();
        Assert.Equal(pending.Select(s => s.OnlineRegistrationCode).Order(), onServer.Order());
        // Registration also writes back locally: every child ends with IsOnlineRegistrationActive
        // set.
        Assert.All((await portal.ReadBackAsync()).StudentsCollection, s => Assert.True(s.IsOnlineRegistrationActive));
        // Asking again returns nothing, because every local code is now on the server.
        Assert.Empty(await codes.GetStudentsNotOnlineAsync(portal.Data, portal.Client));
    }

    [Fact]
    public async Task RegisterCodes_ChildrenWithoutCode_SendNothing()
    {
        await using var portal = await OnlinePortal.StartAsync();

        // Ida has no OnlineRegistrationCode, so nothing is left to send. The call fails with this
        // message, and the server's code list stays empty.
        var result = await portal.Client.RegisterStudentCodesAsync(new List<Student> { new() { FirstName = "Ida" } }, portal.Data);

        Assert.False(result.Success);
        Assert.Equal("Keine Codes zum Registrieren vorhanden", result.Message);
        Assert.Empty(await portal.Client.GetRegisteredCodesAsync());
    }

    [Fact]
    public async Task PushChoices_OverwriteTheServersChoices_WhichImportStatusAndPlannerRead()
    {
        await using var portal = await OnlinePortal.StartAsync();
        var (ag, lunch, mia, _) = await portal.RegisteredSchoolAsync();
        // The participations are stored locally, but the DTOs below are built by hand, as the
        // dialog does. Only the AG goes into them and lunch is left out.
        mia.AddParticipation(new Participation { Offering = ag, OfferingId = ag.Id });
        mia.AddParticipation(new Participation { Offering = lunch, OfferingId = lunch.Id });
        await portal.Data.UpdateStudentAsync(mia);

        // PushLocalSelectionsDialogViewModel: the code upper-cased, only public offerings.
        var selections = new List<ParentSelectionDto>
        {
            new() { StudentCode = mia.OnlineRegistrationCode.ToUpperInvariant(), SelectedOfferingIds = new List<int> { ag.Id } },
            new() { StudentCode = "UNBEK-ANNTE-RCODE-22222", SelectedOfferingIds = new List<int> { ag.Id } }
        };
        // The first batch holds Mia's code in upper case and one unknown code. The expected counts
        // of 1 saved, 1 created, 0 updated and 1 skipped show that case is ignored. They also show
        // that the unknown code is skipped without failing the batch.
        var first = await portal.Client.PushLocalSelectionsAsync(selections);
        // Sending Mia's entry again replaces her row: 1 saved, 0 created, 1 updated.
        var second = await portal.Client.PushLocalSelectionsAsync(selections.Take(1).ToList());

        Assert.True(first.Success, first.Message);
        Assert.Equal((1, 1, 0, 1), (first.Saved, first.Created, first.Updated, first.Skipped));
        Assert.Equal((1, 0, 1, 0), (second.Saved, second.Created, second.Updated, second.Skipped));
        // What the import, the status view and the wish planner read back.
        var online = Assert.Single(await portal.Client.GetParentSelectionsAsync());
        Assert.Equal(mia.OnlineRegistrationCode, online.StudentCode, ignoreCase: true);
        Assert.Equal(new[] { ag.Id }, online.SelectedOfferingIds);
        // The planner needs only a map from offering id to OfferingWishInfo. Here the map holds
        // just the AG.
        var offerings = new Dictionary<int, OfferingWishInfo> { [ag.Id] = new(ag.Id, ag.Acronym, ag.Name, ag.Day, ag.OfferingType, ag.MaxParticipants) };
        // An id listed in SelectedOfferingIds is classed as FirstWish. BuildWeek then gives one
        // entry, whose first wish displays as name plus acronym in parentheses.
        Assert.Equal(OfferingWishRelation.FirstWish,
            OfferingWishPlanner.Classify(online.SelectedOfferingIds, online.AgSecondWishOfferingIds, online.AgThirdWishOfferingIds, offerings, ag.Id).Relation);
        Assert.Equal("Fußball (FB)", Assert.Single(OfferingWishPlanner.BuildWeek(online.SelectedOfferingIds, online.AgSecondWishOfferingIds, online.AgThirdWishOfferingIds, offerings)).FirstWish!.Display);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RetractChoices_DeletesChoicesAndOptionallyCodes_AndResetsTheUploadFlags(bool includeCodes)
    {
        await using var portal = await OnlinePortal.StartAsync();
        var (ag, _, mia, _) = await portal.RegisteredSchoolAsync();
        // One selection is pushed first so there is something to delete.
        await portal.Client.PushLocalSelectionsAsync(new List<ParentSelectionDto> { new() { StudentCode = mia.OnlineRegistrationCode, SelectedOfferingIds = new List<int> { ag.Id } } });

        // RetractSelectionsDialogViewModel: the children with an upload stamp.
        var uploaded = (await portal.Data.GetAllStudentsAsync()).Where(s => s.OnlineRegistrationUploadedAt.HasValue).ToList();
        // Both registered children carry an upload stamp, so both are in uploaded and both stamps
        // are cleared in the data service.
        var result = await portal.Client.RetractAllSelectionsAsync(includeCodes, portal.Data, uploaded);

        Assert.True(result.Success, result.Message);
        // The one pushed selection is deleted either way. Codes are deleted only when includeCodes
        // is set, and then there are two, Mia's and Ben's.
        Assert.Equal((1, includeCodes ? 2 : 0), (result.DeletedSelections, result.DeletedStudentCodes));
        Assert.Empty(await portal.Client.GetParentSelectionsAsync());
        Assert.Equal(includeCodes ? 0 : 2, (await portal.Client.GetRegisteredCodesAsync()).Count);
        // The upload stamps are reset in both cases, even when the codes stay on the server.
        Assert.All((await portal.ReadBackAsync()).StudentsCollection, s => Assert.Null(s.OnlineRegistrationUploadedAt));
    }

    [Fact]
    public async Task PublishOfferings_NoPublicOffering_SaysSoAndCannotPublish()
    {
        await using var portal = await OnlinePortal.StartAsync();
        var (ag, _, _, _) = await portal.SchoolAsync();
        // The lunch offering is not public either (see the publish test below), so hiding the AG
        // leaves no public offering.
        ag.IsPublic = false;
        await portal.Data.UpdateOfferingAsync(ag);

        var dialog = portal.Get<PublishOfferingsDialogViewModel>();
        await dialog.LoadDataAsync();

        Assert.Empty(dialog.UploadItems);
        Assert.True(dialog.HasError);
        Assert.False(dialog.CanPublish);
        // Only the beginning of the error message is checked.
        Assert.StartsWith("Es wurden keine öffentlichen Angebote gefunden.", dialog.ErrorMessage);
    }

    [Fact]
    public async Task PublishOfferings_SendsOfferingsAndCodes_StampsThem_AndShowsHowManyChose()
    {
        await using var portal = await OnlinePortal.StartAsync();
        var (ag, _, mia, _) = await portal.RegisteredSchoolAsync();

        // PublishOfferingsDialogViewModel.PublishAsync: its rows and the children with codes.
        var dialog = portal.Get<PublishOfferingsDialogViewModel>();
        await dialog.LoadDataAsync();
        var students = (await portal.Data.GetAllStudentsAsync()).Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode)).ToList();
        // The offerings come from the dialog's UploadItems, so the test sends exactly the rows the
        // dialog would.
        var result = await portal.Client.PublishOfferingsAsync(dialog.UploadItems.Select(i => i.Offering).ToList(), students, portal.Data);

        Assert.True(result.Success, result.Message);
        // The server had no offerings before, so the AG counts as added and nothing as unchanged.
        // Mia's and Ben's codes go along, which gives 2.
        Assert.Equal((1, 0, 2), (result.OfferingSyncStats.Added, result.OfferingSyncStats.Unchanged, result.StudentCodesCount));
        var stored = (await portal.ReadBackAsync()).OfferingsCollection.ToDictionary(o => o.Acronym);
        Assert.NotNull(stored["FB"].OnlinePublishedAt);
        // The lunch offering was not among UploadItems, so it keeps no publish stamp.
        Assert.Null(stored["M"].OnlinePublishedAt);
        Assert.Equal(1L, (await portal.Client.GetStatsAsync()).PublishedOfferings);

        // ViewOnlineOfferingsDialogViewModel: what is online, with the children who chose it.
        await portal.Client.PushLocalSelectionsAsync(new List<ParentSelectionDto> { new() { StudentCode = mia.OnlineRegistrationCode, SelectedOfferingIds = new List<int> { ag.Id } } });
        var view = portal.Get<ViewOnlineOfferingsDialogViewModel>();
        await view.LoadDataAsync();
        // The AG lands in Monday_Type3, the column for its day and offering type. SelectionsCount
        // 1 is Mia's single pushed choice, and no class restriction shows as "Alle Klassen".
        var item = Assert.Single(view.Monday_Type3);
        Assert.Equal(("FB", 1L, 2, "Alle Klassen"), (item.Acronym, item.SelectionsCount, item.Offering.MaxParticipants, item.AllowedClassesDisplay));
        Assert.Equal((1, 1), (view.TotalOfferingsCount, view.TotalSelectionsCount));
    }

    [Fact]
    public async Task RetractOfferings_CountsWhatIsOnline_DeletesIt_AndClearsThePublishedStamps()
    {
        await using var portal = await OnlinePortal.StartAsync();
        var (ag, _, mia, _) = await portal.RegisteredSchoolAsync();
        await portal.Client.PushLocalSelectionsAsync(new List<ParentSelectionDto> { new() { StudentCode = mia.OnlineRegistrationCode, SelectedOfferingIds = new List<int> { ag.Id } } });
        // The AG gets a local publish stamp without being published, so the server reports 0
        // published offerings. The retract still has to clear the local stamp.
        ag.OnlinePublishedAt = DateTime.Now.AddDays(-1);
        await portal.Data.UpdateOfferingAsync(ag);

        // RetractOfferingsDialogViewModel.LoadDataAsync (its constructor touches WPF).
        var stats = await portal.Client.GetStatsAsync();
        Assert.Equal((0L, 1L), (stats.PublishedOfferings, stats.ParentSelections));
        // The server reports the client's ApiKey as the tenant.
        Assert.Equal(portal.Client.ApiKey, stats.Tenant);

        // RetractAsync: the children with an upload stamp, the offerings with a publish stamp.
        var students = (await portal.Data.GetAllStudentsAsync()).Where(s => s.OnlineRegistrationUploadedAt.HasValue).ToList();
        var offerings = (await portal.Data.GetAllOfferingsAsync()).Where(o => o.OnlinePublishedAt.HasValue).ToList();
        // true also deletes the codes, and the two code deletions are Mia's and Ben's.
        var result = await portal.Client.RetractAllOfferingsAsync(true, portal.Data, students, offerings);

        Assert.True(result.Success, result.Message);
        Assert.Equal((1, 2), (result.DeletedSelections, result.DeletedStudentCodes));
        Assert.Equal(0L, (await portal.Client.GetStatsAsync()).ParentSelections);
        Assert.Empty(await portal.Client.GetRegisteredCodesAsync());
        Assert.Empty(await portal.Client.GetPublishedOfferingsWithStatsAsync());
        var stored = await portal.ReadBackAsync();
        Assert.All(stored.OfferingsCollection, o => Assert.Null(o.OnlinePublishedAt));
        Assert.All(stored.StudentsCollection, s => Assert.Null(s.OnlineRegistrationUploadedAt));
    }

    [Fact]
    public async Task PublishOfferings_WithoutDataService_StillSendsTheOfferings()
    {
        await using var portal = await OnlinePortal.StartAsync();
        var (ag, _, _, _) = await portal.SchoolAsync();

        // dataService is optional; without it the class names are sent empty.
        var result = await portal.Client.PublishOfferingsAsync(new List<Offering> { ag }, new List<Student>());

        Assert.True(result.Success, result.Message);
        Assert.Equal(1L, (await portal.Client.GetStatsAsync()).PublishedOfferings);
    }
}
