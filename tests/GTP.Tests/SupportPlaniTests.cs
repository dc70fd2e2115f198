using GTP.Config;
using GTP.Entities;
using GTP.Services;
using GTP.Services.AI;
using GTP.Services.AI.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using DataAccess = GTP.UI.Services.Proxy.IDataServiceProxy;

namespace GTP.Tests;

/// <summary>
/// A temp database with one class of two children, for Plani's tools.
/// </summary>
public sealed class SupportPlaniDatabase : IAsyncLifetime
{
    private readonly PersistenceTestDatabase _db = new();

    internal DataAccess Data { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Data = await _db.StartAsync();
        var schoolClass = await Data.AddSchoolClassAsync(new SchoolClass { Name = "3a" });
        await Data.AddStudentAsync(new Student { FirstName = "Lea", LastName = "Roth", SchoolClass = schoolClass, SchoolClassId = schoolClass.Id, IsBusChild = true });
        await Data.AddStudentAsync(new Student { FirstName = "Ben", LastName = "Kern", SchoolClass = schoolClass, SchoolClassId = schoolClass.Id });
    }

    public Task DisposeAsync()
    {
        _db.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Plani against the stand-in's Ollama, which GTP_OLLAMA_URL points the program at.
/// </summary>
public sealed class SupportPlaniTests : IClassFixture<SupportPlaniDatabase>
{
    private readonly SupportPlaniDatabase _db;

    public SupportPlaniTests(SupportPlaniDatabase db) => _db = db;

    private DataQueryTools DataTools => new(_db.Data, NullLogger<DataQueryTools>.Instance);

    // "Senden" in the Plani panel: ChatBotViewModel asks PlaniAgentService, which picks the
    // installed tool-capable model, lets the model call a database tool and answers from its result.
    [Fact]
    public async Task PlaniChat_AnswersFromADatabaseTool()
    {
        await ServerStandIn.StartAsync();
        var handbook = new HandbookTools(new HandbookSearchService(), NullLogger<HandbookTools>.Instance);
        var plani = new PlaniAgentService(new HttpClient(), handbook, DataTools, _db.Data, NullLoggerFactory.Instance);

        await plani.InitializeAsync();
        Assert.Equal(ChatBotStatus.Ready, plani.Status);
        Assert.True(await plani.IsAvailableAsync());

        var progress = new SupportProgress<string>();
        var answer = await plani.ProcessQueryAsync("Wie viele Kinder haben wir? GetDatabaseSummary", new ChatContext(), [], progress);

        Assert.StartsWith("Ergebnis: ", answer);
        Assert.Contains("Schüler: 2, Klassen: 1", answer);
        Assert.Contains("Buskinder: 1", answer);
        Assert.Equal(answer, progress.Reports.Last().Trim());
        Assert.Equal(ChatBotStatus.Ready, plani.Status);
        Assert.Equal("Bitte stellen Sie eine Frage.", await plani.ProcessQueryAsync(" ", new ChatContext()));
    }

    // The model's own SQL (RunSqlQuery) runs only as one SELECT on the allowed tables.
    [Theory]
    [InlineData("SELECT FirstName FROM Students ORDER BY FirstName;", "FirstName\nBen\nLea\n(2 Zeilen)\n")]
    [InlineData("DELETE FROM Students", "Abfrage abgelehnt: Nur SELECT-Abfragen sind erlaubt.")]
    [InlineData("SELECT * FROM Students; DROP TABLE Students", "Abfrage abgelehnt: Nur eine einzelne Abfrage ist erlaubt (kein Semikolon).")]
    [InlineData("SELECT * FROM Students WHERE FirstName = REPLACE('Lea', 'a', 'b')", "Abfrage abgelehnt: Die Abfrage enthält nicht erlaubte Schlüsselwörter (nur lesende SELECT-Abfragen sind zulässig).")]
    [InlineData("SELECT * FROM AppSettings", "Abfrage abgelehnt: Zugriff auf Tabelle 'AppSettings' ist nicht erlaubt.")]
    [InlineData("SELECT Name FROM SchoolClasses -- alle", "Abfrage abgelehnt: Kommentare sind nicht erlaubt.")]
    [InlineData("", "Abfrage abgelehnt: Leere Abfrage.")]
    public async Task RunSqlQuery_RunsOneSelectOnly(string sql, string answer)
    {
        Assert.Equal(answer.ReplaceLineEndings(), (await DataTools.RunSqlQuery(sql)).ReplaceLineEndings());
        Assert.Equal(2, (await _db.Data.GetAllStudentsAsync()).Count());
    }

    // Plani's handbook tools read the handbook next to the program.
    [Fact]
    public void HandbookTools_FindAndReadASection()
    {
        var handbook = new HandbookTools(new HandbookSearchService(), NullLogger<HandbookTools>.Instance);

        Assert.Contains("04 = SCHUELER VERWALTEN", handbook.GetChapterOverview());
        Assert.Contains("Kinder löschen", handbook.SearchHandbook("löschen"));
        Assert.Contains("Kinder löschen", handbook.ReadHandbookChapter("04", "löschen"));
        Assert.StartsWith("Kapitel '99' wurde nicht gefunden.", handbook.ReadHandbookChapter("99"));
    }

    // The Plani panel's model list (RefreshModelsCommand), DownloadModelCommand and the
    // selection, through ModelManagementService and OllamaInstallationService as App registers
    // them; AutoInstallCommand finds Ollama running with a model, so nothing is installed.
    [Fact]
    public async Task Models_AreListedDownloadedAndSelected()
    {
        await ServerStandIn.StartAsync();
        var configuration = new SupportConfiguration();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfigurationService>(configuration);
        services.AddScoped<IOllamaInstallationService, OllamaInstallationService>();
        services.AddSingleton<IModelManagementService, ModelManagementService>();
        services.AddHttpClient<OllamaInstallationService>(client => client.Timeout = TimeSpan.FromMinutes(10));
        using var provider = services.BuildServiceProvider();
        var models = provider.GetRequiredService<IModelManagementService>();

        await models.RefreshModelStatusAsync();
        await models.LoadSelectedModelAsync();
        // The configured qwen3:4b-instruct is not in the list, so the recommended model is chosen.
        Assert.Equal("llama3.2:3b", models.SelectedModel?.Name);
        var small = models.AvailableModels.Single(m => m.Name == "llama3.2:1b");
        Assert.False(small.IsInstalled);

        Assert.True(await models.DownloadModelAsync(small));
        models.SelectedModel = small;
        await models.SaveSelectedModelAsync();

        Assert.Equal((true, false), (small.IsInstalled, small.IsDownloading));
        Assert.True(await models.IsModelAvailableAsync("llama3.2:1b"));
        Assert.Equal(("llama3.2:1b", 1), (configuration.Configuration.SelectedAIModel, configuration.Saves));
        var setup = await provider.GetRequiredService<IOllamaInstallationService>().AutoInstallAsync();
        Assert.Equal((true, "Plani ist einsatzbereit."), (setup.Success, setup.Message));
    }

    // RunSqlQuery checks a table in parentheses and every table of a FROM list with aliases;
    // a column after a subquery in the column list is no table.
    [Fact]
    public async Task RunSqlQuery_ChecksEveryTableOfTheFromList()
    {
        const string refused = "Abfrage abgelehnt: Zugriff auf Tabelle 'AppSettings' ist nicht erlaubt.";
        Assert.Equal(refused, await DataTools.RunSqlQuery("SELECT * FROM (AppSettings)"));
        Assert.Equal(refused, await DataTools.RunSqlQuery("SELECT s.FirstName FROM Students s, AppSettings a"));
        Assert.EndsWith("\n2 | 3a\n(1 Zeilen)\n", (await DataTools.RunSqlQuery("SELECT (SELECT COUNT(*) FROM Students), Name FROM SchoolClasses")).ReplaceLineEndings("\n"));
    }
}
