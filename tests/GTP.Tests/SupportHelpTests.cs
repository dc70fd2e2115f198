using System.IO.Compression;
using GTP.Common;
using GTP.Notification.Models;
using GTP.Notification.Services;
using GTP.Services;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Help, news and updates: the services below the help view, the news dialog and the update dialogs.
/// </summary>
public sealed class SupportHelpTests
{
    private static string HandbookFolder => Path.Combine(AppContext.BaseDirectory, "Handbuch");

    // "Jetzt herunterladen" in UpdateAvailableDialog opens DownloadProgressDialog with
    // SERVER_BASE_URL/download-track.php?direct=1; the dialog's code saves update.zip in a
    // GTP_Update_* temp folder, unpacks it and looks for the one setup .exe (not run here).
    [Fact]
    public async Task UpdateDownload_IsAZipWithOneSetupExe()
    {
        await ServerStandIn.StartAsync();
        var folder = Directory.CreateTempSubdirectory("GTP_Update_").FullName;
        try
        {
            using (var response = await new HttpClient().GetAsync(Consts.SERVER_BASE_URL + "/download-track.php?direct=1"))
            {
                response.EnsureSuccessStatusCode();
                await File.WriteAllBytesAsync(Path.Combine(folder, "update.zip"), await response.Content.ReadAsByteArrayAsync());
            }
            ZipFile.ExtractToDirectory(Path.Combine(folder, "update.zip"), Path.Combine(folder, "extracted"), true);

            var setup = Assert.Single(Directory.GetFiles(Path.Combine(folder, "extracted"), "*.exe", SearchOption.AllDirectories));
            Assert.Equal("Ganztagsplaner-Setup.exe", Path.GetFileName(setup));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    // The video list of the help view comes from Resources/videos.json next to the program;
    // entries without a file or address are left out; local files play through the virtual host.
    [Fact]
    public async Task HelpVideos_AreListedFilteredAndSearched()
    {
        var resources = Path.Combine(AppContext.BaseDirectory, "Resources");
        var created = !Directory.Exists(resources);
        var configuration = Path.Combine(Directory.CreateDirectory(resources).FullName, "videos.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "Support", "videos.json"), configuration, true);
        try
        {
            var service = new SimpleVideoService();

            var all = await service.GetAllVideosAsync();
            Assert.Equal(["Erste Schritte", "Angebote veröffentlichen"], all.Select(v => v.Title));
            Assert.Equal(["https://gtp-video.local/erste%20schritte.mp4", "https://videos.example/online"], all.Select(v => v.EmbedUrl));
            Assert.Equal(["Erste Schritte"], (await service.GetVideosByCategoryAsync("Einführung")).Select(v => v.Title));
            Assert.Equal(2, (await service.GetVideosByCategoryAsync("Alle")).Count);
            Assert.Equal(["Angebote veröffentlichen"], (await service.SearchVideosAsync("ELTERN")).Select(v => v.Title));
        }
        finally
        {
            File.Delete(configuration);
            if (created)
                Directory.Delete(resources);
        }
    }

    // A handbook search hit in the help view opens its chapter as HTML through
    // MarkdownService, scrolled to the section that was found.
    [Fact]
    public void HandbookHit_OpensItsChapterAsHtmlAtTheSection()
    {
        var hit = new HandbookSearchService().SearchHandbook("löschen", HandbookFolder)
            .First(r => r.ChapterNumber == "04");
        var markdown = new MarkdownService(new SupportConfiguration());

        var html = markdown.ConvertToHtmlWithAnchor(hit.FilePath, hit.SectionHeading);

        Assert.Equal("Kinder löschen", hit.SectionHeading);
        Assert.Contains("<title>Ganztagsplaner Handbuch - 04_SCHUELER_VERWALTEN.md</title>", html);
        Assert.Contains(">Kinder löschen</h2>", html);
        Assert.Contains("var searchText = 'Kinder löschen';", html);
        Assert.Contains("Datei nicht gefunden: fehlt.md", markdown.ConvertToHtml(Path.Combine(HandbookFolder, "fehlt.md")));
    }

    // HelpMainDialog searches the built-in help topics and opens the best one.
    [Fact]
    public void HelpTopics_AreSearchedByRelevance()
    {
        var help = new HelpContentService();

        var results = help.SearchContent("Kinder suchen");

        Assert.NotEmpty(results);
        Assert.Equal(results.OrderByDescending(r => r.Relevance).Select(r => r.ContentKey), results.Select(r => r.ContentKey));
        Assert.Equal(results[0].Title, help.GetContent(results[0].ContentKey).Title);
        Assert.Empty(help.SearchContent("   "));
        Assert.Null(help.GetContent("gibt-es-nicht"));
    }
}

/// <summary>
/// News and manual: the notification cache and the temp folder are the machine's own.
/// </summary>
[Collection("MachineFolders")]
public sealed class SupportNewsAndManualTests
{
    // "Neuigkeiten" in the About view: NotificationChecker.GetCurrentNotificationAsync gives
    // MarketingNotificationDialog its data context; the dialog binds these values, and its
    // "Später" button (RemindLater) leaves the campaign unmarked.
    [Fact]
    public async Task News_GivesTheDialogItsData()
    {
        await ServerStandIn.StartAsync();
        var cache = new NotificationCacheManager();
        cache.ClearAllCache();
        try
        {
            var news = await new NotificationChecker().GetCurrentNotificationAsync();

            Assert.NotNull(news);
            Assert.Equal(("Neu im Ganztagsplaner", "Nachricht vom Stand-in-Server", "Neu", "🎉"), (news.Title, news.Subtitle, news.Badge, news.Icon));
            Assert.Equal(("Hinweis", "Beispielinhalt für Tests"), (news.Highlight.Title, news.Highlight.Description));
            Assert.Equal(("1", "Beispiel"), (news.Stats[0].Number, news.Stats[0].Label));
            Assert.Equal("Lokal", Assert.Single(news.Features).Title);
            Assert.Equal([NotificationActionType.RemindLater, NotificationActionType.Close], news.Actions.Select(a => a.ActionType));
        }
        finally
        {
            cache.ClearAllCache();
        }
    }

    // PDFWindow shows ManualService.GetManualUrl: the manual embedded in the program, copied
    // to the temp folder; if that fails, the newest Handbuch_V*.pdf next to the program; else the
    // online manual of the configuration.
    [Fact]
    public void Manual_IsTheEmbeddedPdf_ElseALocalFile_ElseTheOnlineUrl()
    {
        var configuration = new SupportConfiguration();
        var manual = new ManualService(configuration);

        var embedded = new Uri(manual.GetManualUrl());
        using (var resource = typeof(ManualService).Assembly.GetManifestResourceStream("GTP.pdf.Handbuch_V2.pdf")!)
        using (var copy = new MemoryStream())
        {
            resource.CopyTo(copy);
            Assert.Equal(copy.ToArray(), File.ReadAllBytes(embedded.LocalPath));
        }

        // A temp folder that cannot be written to (TMPDIR names a file).
        var tmpDir = Environment.GetEnvironmentVariable("TMPDIR");
        var blocker = Path.GetTempFileName();
        var local = new[] { "Handbuch_V3.pdf", "Handbuch_V12.pdf" }.Select(n => Path.Combine(AppContext.BaseDirectory, n)).ToList();
        Environment.SetEnvironmentVariable("TMPDIR", blocker);
        try
        {
            Assert.Equal(configuration.Configuration.OnlineManualUrl, manual.GetManualUrl());
            local.ForEach(f => File.WriteAllText(f, "%PDF"));
            Assert.Equal(new Uri(local[1]).AbsoluteUri, manual.GetManualUrl());
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", tmpDir);
            local.ForEach(File.Delete);
            File.Delete(blocker);
        }
        Assert.Null(manual.ExtractVersionFromFileName("Handbuch.pdf"));
    }
}
