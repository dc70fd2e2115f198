/*
 * Exercises the portal services behind several dialogs against a fresh OnlinePortal for each test:
 * configuration sync, consent topics, class and per-child documents, file validation and
 * cancellation notices. Each test calls a service the way the named view model does. It then reads
 * the result back from the server's API and, where the app keeps a record, from the local store.
 * Pdf is a small byte array with a PDF header, used as document content throughout.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GTP.Config;
using GTP.Entities;
using GTP.Helpers;
using GTP.Models;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Types;
using GTP.ViewModels;
using GTPPersistence.Repositories;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// The portal's configuration, consent topics, document store and cancellation
/// notices, through the services their dialogs call.
/// </summary>
[Collection("MachineFolders")]
public class OnlineParentServicesTests
{
    private static readonly byte[] Pdf = "%PDF-1.4 Elternbrief"u8.ToArray();

    [Fact]
    public async Task Configuration_IsSentToTheServer_AndAConflictCanTakeTheServersValues()
    {
        await using var portal = await OnlinePortal.StartAsync();
        // The client reads this same configuration object, so editing it changes what
        // SyncConfigurationAsync compares and sends.
        var local = portal.Configuration;
        (local.OnlineShowOfferingRooms, local.OnlineTitle, local.OnlineSelectionDeadline) = (true, "Anmeldung für 2025/26", new DateTime(2025, 7, 15));
        local.OfferingTimes[OfferingType.AG] = new OfferingTimeConfiguration { StartTime = "14:00", DurationMinutes = 90 };

        // AdministrationViewModel.SyncOnlineConfigurationAsync: nothing on the server yet, so the local values are sent.
        Assert.Null(await portal.Client.GetServerConfigurationAsync());
        // The first sync uploads and reports Updated. The second finds the server already equal
        // and reports Updated false.
        var first = await portal.Client.SyncConfigurationAsync();
        var second = await portal.Client.SyncConfigurationAsync();
        Assert.Equal((true, true, false), (first.Success, first.Updated, second.Updated));
        Assert.True((await portal.Client.GetServerConfigurationAsync()).IsEquivalentTo(OnlineParentAppConfigurationDto.FromConfiguration(local)));

        // Changed locally: the server's values differ; the user takes them over.
        local.OnlineTitle = "Entwurf";
        local.OfferingTimes[OfferingType.AG] = new OfferingTimeConfiguration { StartTime = "13:30", DurationMinutes = 60 };
        var server = await portal.Client.GetServerConfigurationAsync();
        // The server still holds the first sync's values, so it differs from the locally edited
        // title and AG time.
        Assert.False(server.IsEquivalentTo(OnlineParentAppConfigurationDto.FromConfiguration(local)));
        // ApplyToConfiguration writes the server's values into local, bringing back the earlier
        // title and the AG's start time and duration.
        server.ApplyToConfiguration(local);
        Assert.Equal(("Anmeldung für 2025/26", "14:00", 90), (local.OnlineTitle, local.OfferingTimes[OfferingType.AG].StartTime, local.OfferingTimes[OfferingType.AG].DurationMinutes));
    }

    [Fact]
    public async Task ConsentTopics_TheActiveOnesArePublished_AndReadBackWithTheirStatus()
    {
        await using var portal = await OnlinePortal.StartAsync();
        portal.Configuration.ConsentTopics = new List<ConsentTopicConfig>
        {
            new() { Key = "fotos", Title = "Fotos ", Text = " Fotos auf der Homepage.", IsActive = true },
            new() { Key = "presse", Title = "Presse", Text = "Berichte in der Zeitung.", IsActive = false }
        };

        var dialog = portal.Get<ConsentManagementDialogViewModel>();
        // The dialog lists every configured topic, active or not, in configured order.
        Assert.Equal(new[] { "fotos", "presse" }, dialog.Topics.Select(t => t.Key));
        // PublishTopicsAsync: the active topics, trimmed.
        var api = portal.Get<ConsentApiService>();
        // Only active topics are sent, with title and text trimmed, so "presse" stays local.
        var result = await api.PublishTopicsAsync(dialog.Topics.Where(t => t.IsActive)
            .Select(t => new ConsentTopicDto { Key = t.Key, Title = t.Title?.Trim(), Text = t.Text?.Trim() }).ToList());

        Assert.True(result.Success, result.Message);
        // One active topic was published, and the server reports the ApiKey as the tenant.
        Assert.Equal((1, portal.Client.ApiKey), (result.ActiveTopics, result.Tenant));
        var topic = Assert.Single(await api.GetTopicsAsync());
        Assert.Equal(("fotos", "Fotos", "Fotos auf der Homepage."), (topic.Key, topic.Title, topic.Text));
        // No parent has answered yet, so the status for a code is empty.
        Assert.Empty(await api.GetStatusAsync("ABCDE-FGHJK-LMNPQ-RSTUV"));
    }

    [Fact]
    public async Task ClassDocument_IsPublishedForTheClassCodes_StampedLocally_AndWithdrawn()
    {
        await using var portal = await OnlinePortal.StartAsync();
        var (_, _, mia, _) = await portal.RegisteredSchoolAsync();
        var documents = portal.Get<DocumentRepository>();
        await documents.AddAsync(new Document
        {
            Title = "Elternbrief", FileName = "Elternbrief.pdf", ContentType = "application/pdf", FileSize = Pdf.Length, Content = Pdf,
            Scope = (int)DocumentScope.SchoolClass, SchoolClassId = mia.SchoolClassId, CreatedBy = "Frau Sand", CreatedAt = DateTime.Now
        });
        var stored = Assert.Single(await documents.GetAllInfosAsync());

        // DocumentManagementDialogViewModel.PublishItemSilentAsync: the codes of the class's children.
        var codes = (await portal.Data.GetAllStudentsAsync()).Where(s => s.SchoolClassId == stored.SchoolClassId)
            .Select(s => s.OnlineRegistrationCode).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
        var api = portal.Get<DocumentApiService>();
        var result = await api.PublishAsync(stored.Title, stored.FileName, stored.ContentType, await documents.GetContentAsync(stored.Id), codes, stored.Note);
        Assert.True(result.Success, result.Message);
        // The server's document id is stored locally with a timestamp, and GetAllInfosAsync then
        // reports it as OnlineDocumentId.
        await documents.SetOnlinePublicationAsync(stored.Id, result.Id, DateTime.Now);

        var online = Assert.Single(await api.GetDocumentsAsync());
        Assert.Equal((result.Id, "Elternbrief", "Elternbrief.pdf", 2), (online.Id, online.Title, online.FileName, online.AudienceCount));
        Assert.Equal(result.Id, Assert.Single(await documents.GetAllInfosAsync()).OnlineDocumentId);

        // RemoveOnlineCopySecureAsync: delete, check it is gone; a second delete (404) counts as done.
        Assert.True((await api.DeleteAsync(result.Id)).Success);
        Assert.Empty(await api.GetDocumentsAsync());
        // Deleting a document that is already gone still reports success.
        Assert.True((await api.DeleteAsync(result.Id)).Success);
    }

    [Fact]
    public async Task ChildDocument_GoesEncryptedForTheFirstParentAddressAndTheChildsCodeOnly()
    {
        await using var portal = await OnlinePortal.StartAsync();
        var (_, _, mia, _) = await portal.RegisteredSchoolAsync();

        // PublishStudentDocumentEncryptedSilentAsync.
        var code = StudentCodeGenerator.NormalizeCode(mia.OnlineRegistrationCode);
        var email = DocumentEncryptionService.NormalizeEmail(ParentEmailHelper.Primary(mia.Email));
        // Encrypt returns the encrypted bytes together with a salt and a hash of the address,
        // which go along as DocumentProtectionInfo.
        var encrypted = DocumentEncryptionService.Encrypt(Pdf, email, code);
        var result = await portal.Get<DocumentApiService>().PublishAsync("Zeugnis", "Zeugnis.pdf", "application/pdf", encrypted.EncryptedBytes,
            new List<string> { code }, null, new DocumentProtectionInfo { EmailHashSalt = encrypted.EmailHashSalt, EmailHash = encrypted.EmailHash });

        Assert.True(result.Success, result.Message);
        var held = (await portal.ServerAsync("documents"))[0]!;
        // The server reports one recipient, the encrypted flag, and a size of Pdf.Length + 44. So
        // it holds the encrypted bytes, not the plain ones.
        Assert.Equal((1, true, Pdf.Length + 44L), ((int)held["audienceCount"]!, (bool)held["encrypted"]!, (long)held["size"]!));
        // The first eight plain bytes must not appear anywhere in the encrypted output.
        Assert.True(encrypted.EncryptedBytes.AsSpan().IndexOf(Pdf.AsSpan(0, 8)) < 0);
        // The parents' portal compares a salted hash of the first address, lower-cased.
        var salt = Convert.FromBase64String(encrypted.EmailHashSalt);
        // The hash is SHA-256 over the salt followed by the UTF-8 address, in Base64. The literal
        // is the expected normalised form of Mia's first parent address.
        Assert.Equal(encrypted.EmailHash, Convert.ToBase64String(SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes("mama.roth@example.org")])));
    }

    [Theory]
    [InlineData("Elternbrief.pdf", new byte[] { 0x89, 0x50, 0x4E, 0x47 }, "Der Datei-Inhalt passt nicht zur Datei-Endung.")]
    [InlineData("setup.exe", new byte[] { 0x4D, 0x5A }, "Dieser Dateityp ist nicht erlaubt.")]
    [InlineData("leer.pdf", new byte[0], "Die Datei ist leer und kann nicht abgelegt werden.")]
    public void Document_WrongFile_IsRefusedBeforeItIsStored(string fileName, byte[] content, string message)
    {
        // In the first case the .pdf name does not match its bytes, in the second the extension is
        // not allowed, and in the third there are no bytes. Only the start of each message is
        // checked.
        Assert.False(DocumentFileValidator.TryValidate(fileName, content, out _, out var error));
        Assert.StartsWith(message, error);
    }

    [Fact]
    public async Task CancellationNotice_IsPublishedUntilTheDaysEnd_ListedAndWithdrawn()
    {
        await using var portal = await OnlinePortal.StartAsync();
        var api = portal.Get<AnnouncementApiService>();
        // until is the last second of today.
        var until = DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59);

        // CancellationNoticeViewModel.PublishOnlineAnnouncementAsync.
        var published = await api.PublishAsync("CANCELLATION", "Ausfall: Fußball am 01.12.2025", "Das Angebot \"Fußball\" (FB) fällt leider aus.", until);

        Assert.True(published.Success, published.Message);
        // The feed URL lives on the parent portal with a token, and GetFeedUrlAsync must return
        // the same URL.
        Assert.StartsWith(portal.StandIn.ParentPortalUrl + "/feed?token=", published.FeedUrl);
        Assert.Equal(published.FeedUrl, (await api.GetFeedUrlAsync()).FeedUrl);
        var listed = Assert.Single(await api.GetAnnouncementsAsync());
        // The "CANCELLATION" passed to PublishAsync must come back as TypeCancellation, active,
        // with ValidUntil equal to until.
        Assert.Equal((published.Id, AnnouncementApiService.TypeCancellation, true, until), (listed.Id, listed.Type, listed.Active, listed.ValidUntil));

        Assert.True((await api.DeactivateAsync(published.Id)).Success);
        // Deactivating keeps the notice in the list but marks it inactive.
        Assert.False(Assert.Single(await api.GetAnnouncementsAsync()).Active);
        // An id one past the published one is unknown to the server, and the failure message
        // carries NotFound.
        var unknown = await api.DeactivateAsync(published.Id + 1);
        Assert.Equal((false, "Fehler beim Zurückziehen: NotFound"), (unknown.Success, unknown.Message));
    }
}
