using GTP.Config;
using GTP.Entities;
using GTP.Services;
using GTP.Utils;
using GTP.Windows;
using GTPPersistence.Extensions;
using GTPPersistence.Repositories;
using GTPPersistence.Repositories.Context;
using GTPPersistence.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// App's start-up steps that touch no window, on this machine's data folder: the configuration
/// (gtp-settings.json), the path check, the registrations and the blocking database steps in App's
/// order.
/// </summary>
[Collection("MachineFolders")]
public sealed class StartupTests : IDisposable
{
    private static readonly string DataFolder = DirectoryHelper.DataDirectory();
    private static readonly string SettingsFile = Path.Combine(DataFolder, "gtp-settings.json");
    private readonly MachineFiles _startFiles = new(new[] { "gtp-settings.json", "db.gtp", "db.gtp-wal", "db.gtp-shm" }
        .Select(f => Path.Combine(DataFolder, f)).ToArray());
    private readonly List<ServiceProvider> _providers = new();

    public void Dispose()
    {
        _providers.ForEach(p => p.Dispose());
        SqliteConnection.ClearAllPools();
        _startFiles.Dispose();
    }

    /// <summary>
    /// App's OnStartup (the start counter saved) and its Startup handler from the path check to
    /// the label cache: the registrations the steps need, then ApplySqliteOptimizations, schema
    /// upgrade, shared settings, optimistic locking, offering-type labels.
    /// </summary>
    private async Task<ServiceProvider> StartAsync(ConfigurationService config)
    {
        StartupMessages.GetNextMessage(config.Configuration.StartupMessageIndex, out var next);
        config.Configuration.StartupMessageIndex = next;
        config.SaveConfiguration();

        var path = config.Configuration.DatabasePathNormalized;
        Assert.True(new DatabasePathValidationService().ValidateDatabasePath(path).IsAccessible);

        var services = new ServiceCollection();
        services.AddSingleton<IConfigurationService>(config);
        services.AddLogging();
        services.AddGanztagsplanerPersistence(path ?? "db.gtp");
        services.AddSingleton<OfferingTypeLabelService>();
        services.AddDataService();
        var sp = services.BuildServiceProvider();
        _providers.Add(sp);

        using (var scope = sp.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().ApplySqliteOptimizationsAsync();
        using (var scope = sp.CreateScope())
            await scope.ServiceProvider.GetRequiredService<SchemaUpgradeService>().EnsureSchemaUpToDateAsync();
        await config.InitializeSharedSettingsAsync(sp, NullLogger<ConfigurationService>.Instance);
        await sp.EnsureOptimisticLockingAsync();
        using (var scope = sp.CreateScope())
            await scope.ServiceProvider.GetRequiredService<OfferingTypeLabelService>()
                .GetLabelsAsync(scope.ServiceProvider.GetRequiredService<IUnitOfWork>());
        return sp;
    }

    private static async Task<AppSettings?> SharedRowAsync(IServiceProvider sp)
    {
        using var scope = sp.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<AppSettingsRepository>().GetSingletonAsync();
    }

    [Fact]
    public async Task FirstStart_OnEmptyDataFolder_CreatesCompleteDatabase_SecondStartReadsItBack()
    {
        var first = new ConfigurationService();
        Assert.Equal(SettingsFile, first.GetConfigurationPath());
        Assert.Equal(Path.Combine(DataFolder, "db.gtp"), first.Configuration.DatabasePathNormalized);

        var sp = await StartAsync(first);

        Assert.True(File.Exists(SettingsFile));
        Assert.True(File.Exists(Path.Combine(DataFolder, "db.gtp")));
        using (var scope = sp.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var tables = await context.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
            Assert.All(context.Model.GetEntityTypes().Select(t => t.GetTableName()!).Append("AttendanceEntries").Append("CourseRecords"),
                table => Assert.Contains(table, tables));
        }
        Assert.NotNull((await SharedRowAsync(sp))?.ImportedAt);
        await sp.GetRequiredService<IDataService>().AddTeacherAsync(new Teacher { Name = "Frau Korn", FullName = "Lea Korn" });

        var secondConfig = new ConfigurationService();
        Assert.Equal(1, secondConfig.Configuration.StartupMessageIndex);
        var second = await StartAsync(secondConfig);
        var data = second.GetRequiredService<IDataService>();
        await data.InitialLoadAsync();
        Assert.Equal("Frau Korn", Assert.Single(data.TeachersCollection).Name);
    }

    [Fact]
    public async Task SharedSettings_MoveIntoTheDatabase_AndWinOverTheLocalFile()
    {
        // A settings file from before the shared settings still holds them: the first start seeds the row.
        File.WriteAllText(SettingsFile, """{ "SmtpServer": "mail.schule.example", "KeyAG": 3 }""");
        var first = new ConfigurationService();
        var sp = await StartAsync(first);
        var row = await SharedRowAsync(sp);
        Assert.Equal(("mail.schule.example", 3), (row?.SmtpServer, row?.KeyAG));

        // From then on an edit goes to the database (at once on exit: OnExit's flush), not the file.
        first.Configuration.KeyAG = 4;
        first.SaveConfiguration();
        first.FlushPendingSharedSave();
        Assert.Equal(4, (await SharedRowAsync(sp))?.KeyAG);
        Assert.DoesNotContain("SmtpServer", File.ReadAllText(SettingsFile));

        // A workstation whose file has other values gets the database's.
        File.WriteAllText(SettingsFile, """{ "SmtpServer": "lokal.example", "KeyAG": 1 }""");
        var second = new ConfigurationService();
        Assert.Equal("lokal.example", second.Configuration.SmtpServer);
        await StartAsync(second);
        Assert.Equal(("mail.schule.example", 4), (second.Configuration.SmtpServer, second.Configuration.KeyAG));
    }

    // An unusable path leads App to the connection picker instead of the start.
    [Theory]
    [InlineData("fehlt/db.gtp", "Der Ordner der Datenbank ist nicht erreichbar.")]
    [InlineData("keine-datenbank.gtp", DatabasePathValidationService.SqliteFileUnusableMessage)]
    public void DatabasePathCheck_RefusesUnusablePaths(string relativePath, string message)
    {
        var folder = Directory.CreateTempSubdirectory("gtp-tests-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "keine-datenbank.gtp"), "Dies ist keine Datenbank, sondern eine Textdatei.");

            var result = new DatabasePathValidationService().ValidateDatabasePath(Path.Combine(folder, relativePath));

            Assert.False(result.IsAccessible);
            Assert.Equal(message, result.UserMessage);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }
    }

    // A settings file that no longer reads (a value of another type) is kept as .bak before the
    // defaults that replace it are saved over it.
    [Fact]
    public void UnreadableSettingsFile_IsKeptAsBackup_BeforeTheDefaultsAreSaved()
    {
        using var backup = new MachineFiles(SettingsFile + ".bak");
        const string stored = """{ "SmtpServer": "mail.schule.example", "KeyAG": "drei" }""";
        File.WriteAllText(SettingsFile, stored);

        var config = new ConfigurationService();
        config.SaveConfiguration();

        Assert.Equal(15, config.Configuration.KeyAG);
        Assert.Equal(stored, File.ReadAllText(SettingsFile + ".bak"));
    }
}

/// <summary>
/// The licence answers start-up and printing rest on, with this machine's evaluation licence
/// files (and the settings file) set aside: no key, a malformed key, a self-made key in the old
/// format and the program's own evaluation licence.
/// </summary>
[Collection("MachineFolders")]
public sealed class StartupLicenceTests : IDisposable
{
    private static readonly string RoamingFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ganztagsplaner", ".system", ".eval_lic");
    private static readonly string LocalFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ganztagsplaner", ".validation", ".eval_token");
    private readonly MachineFiles _machineFiles = new(RoamingFile, LocalFile, Path.Combine(DirectoryHelper.DataDirectory(), "gtp-settings.json"));
    private readonly ConfigurationService _config = new();
    private readonly ServiceProvider _sp;

    public StartupLicenceTests()
    {
        // As App registers them.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfigurationService>(_config);
        services.AddSingleton<IEvaluationLicenseService, EvaluationLicenseService>();
        _sp = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        _sp.Dispose();
        _machineFiles.Dispose();
    }

    [Theory]
    [InlineData("")]
    [InlineData("1234-ABCD-XYZ0")]
    [InlineData("0000000000000000000000000000000000000000000000000000000000000000")]
    [InlineData("EVALUATION_LICENSE")] // the trial chosen, but its files are gone
    public void NoValidKey_NeverCountsAsLicensed(string key)
    {
        _config.Configuration.LicenceKey = key;

        Assert.Null(LicenceTester.ReadLicence(key, _sp.GetRequiredService<IEvaluationLicenseService>()));
        Assert.True(LicenceTester.IsEvaluationLicenseActive(_sp));
        Assert.Equal(0, LicenceTester.GetEvaluationRemainingDays(_sp));
    }

    // The old format (LicenceReader) is plain Base64 of "Product-Owner-Version-dd.MM.yyyy" with no
    // secret: a self-made one for this product that has not expired must leave the program unlicensed.
    [Fact]
    public void SelfMadeOldFormatKey_NeverCountsAsLicensed()
    {
        var key = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            $"{Common.Consts.APP_TITLE}-Schule-2.1-{DateTime.Now.AddYears(1):dd.MM.yyyy}"));
        Assert.Equal(Common.Consts.APP_TITLE, Licence.LicenceReader.TestLicence(key).Product); // well-formed

        NoValidKey_NeverCountsAsLicensed(key);
    }

    [Fact]
    public void EvaluationLicence_OncePerMachine_IsReadAsTrialWithItsDaysLeft()
    {
        // LicenseKeyDialog "Testversion": the service creates it, the dialog stores the marker key.
        var evaluation = _sp.GetRequiredService<IEvaluationLicenseService>();
        Assert.NotNull(evaluation.CreateEvaluationLicense());
        Assert.Null(evaluation.CreateEvaluationLicense());
        _config.Configuration.LicenceKey = "EVALUATION_LICENSE";

        var licence = LicenceTester.ReadLicence(_config.Configuration.LicenceKey, evaluation);

        Assert.Contains("Evaluierung", licence?.LicenceOwner); // what MainWindow's title looks for
        Assert.True(LicenceTester.IsEvaluationLicenseActive(_sp));
        Assert.InRange(LicenceTester.GetEvaluationRemainingDays(_sp), 9, 10);

        // One of its two copies removed: no trial any more.
        File.Delete(LocalFile);
        Assert.Null(LicenceTester.ReadLicence(_config.Configuration.LicenceKey, evaluation));
        Assert.Equal(0, LicenceTester.GetEvaluationRemainingDays(_sp));
    }
}

/// <summary>
/// UpdateChecker against the stand-in: it reads version.json under SERVER_BASE_URL (the test
/// serves other versions by replacing that file in the stand-in's files folder).
/// </summary>
public sealed class StartupUpdateTests : IAsyncLifetime
{
    private static readonly string VersionFile = Path.Combine(AppContext.BaseDirectory, "files", "version.json");
    private readonly string _served = File.ReadAllText(VersionFile);

    public Task InitializeAsync() => ServerStandIn.StartAsync();

    public Task DisposeAsync()
    {
        File.WriteAllText(VersionFile, _served);
        return Task.CompletedTask;
    }

    [Theory]
    [InlineData("99.1", true)]
    [InlineData("0.9.5", false)]
    [InlineData("neu", false)]
    public async Task UpdateCheck_OffersOnlyANewerVersion(string served, bool offered)
    {
        File.WriteAllText(VersionFile, $$"""{ "version": "{{served}}", "notes": "Hinweise" }""");

        var update = await UpdateChecker.GetAvailableUpdateAsync();

        Assert.Equal(offered, update != null);
        if (offered)
        {
            Assert.Equal(new Version(99, 1, 0, 0), update!.Value.Version);
            Assert.Equal("Hinweise", update.Value.Notes);
        }
    }
}

/// <summary>
/// Sets this machine's files aside (and the folders a test creates for them), and puts them back.
/// </summary>
internal sealed class MachineFiles : IDisposable
{
    private readonly string _store = Directory.CreateTempSubdirectory("gtp-tests-saved-").FullName;
    private readonly string[] _paths;
    private readonly List<string> _newFolders = new();

    public MachineFiles(params string[] paths)
    {
        _paths = paths;
        for (var i = 0; i < paths.Length; i++)
        {
            if (File.Exists(paths[i]))
                File.Move(paths[i], Path.Combine(_store, i.ToString()));
            var folder = Path.GetDirectoryName(paths[i])!;
            while (!Directory.Exists(Path.GetDirectoryName(folder)))
                folder = Path.GetDirectoryName(folder)!;
            if (!Directory.Exists(folder))
                _newFolders.Add(folder);
        }
    }

    public void Dispose()
    {
        for (var i = 0; i < _paths.Length; i++)
        {
            if (File.Exists(_paths[i]))
                File.Delete(_paths[i]);
            var saved = Path.Combine(_store, i.ToString());
            if (File.Exists(saved))
                File.Move(saved, _paths[i]);
        }
        _newFolders.Where(Directory.Exists).ToList().ForEach(f => Directory.Delete(f, true));
        Directory.Delete(_store, true);
    }
}
