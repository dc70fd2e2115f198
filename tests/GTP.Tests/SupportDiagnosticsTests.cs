using System.IO.Compression;
using System.Text.Json;
using GTP.Services;
using GTP.ViewModels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Diagnostic packages sent to the support upload (GTP_DIAGNOSTIC_URL, the stand-in keeps each
/// file and its form fields). They run in the MachineFolders collection: tests elsewhere clear the
/// process-wide SQLite connection pools, which would merge the journal that one test checks.
/// </summary>
[Collection("MachineFolders")]
public sealed class SupportDiagnosticsTests
{
    internal static async Task<(string File, Dictionary<string, string> Fields)[]> ReceivedAsync(string namePart)
    {
        var folder = Path.Combine((await ServerStandIn.StartAsync()).DataFolder, "diagnostics");
        return !Directory.Exists(folder)
            ? []
            : Directory.GetFiles(folder, "*.zip").Where(f => f.Contains(namePart))
                .Select(f => (f, JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f + ".fields.json"))!))
                .ToArray();
    }

    // "Diagnose-Paket erstellen" with "An Support senden": AboutViewModel zips logs, system
    // info and (if chosen) the database, then uploads the zip with its metadata.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task DiagnosticPackage_IsUploadedWithOrWithoutTheDatabase(bool includeDatabase)
    {
        await ServerStandIn.StartAsync();
        var folder = Directory.CreateTempSubdirectory("gtp-tests-diag-").FullName;
        try
        {
            var zip = Path.Combine(folder, $"Ganztagsplaner-Diagnose-{DateTime.Now:yyyy-MM-dd-HHmm}-{includeDatabase}.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                archive.CreateEntry("system-info.txt");
            var progress = new List<double>();

            var result = await new DiagnosticUploadService().UploadDiagnosticPackage(zip, new DiagnosticUploadService.DiagnosticMetadata
            {
                Version = "2.1.0.0",
                LicenseOwner = "Grundschule Am Bach",
                MachineName = Environment.MachineName,
                IncludesDatabase = includeDatabase
            }, progress.Add);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal([0.1, 0.9, 1.0], progress);
            var (file, fields) = Assert.Single(await ReceivedAsync(result.Filename!));
            Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(file));
            Assert.Equal(("2.1.0.0", "Grundschule Am Bach", Environment.MachineName),
                (fields["version"], fields["license_owner"], fields["machine_name"]));
            Assert.Equal(includeDatabase, fields.ContainsKey("includes_database"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    // "Diagnose-Paket erstellen" with "Datenbank einschließen": the packed database holds the data the program sees,
    // also the changes not yet merged from the WAL journal into the file. The package's dialogs
    // are WPF windows, so the test calls the step that puts the database into the package folder.
    [Fact]
    public async Task DiagnosticPackage_DatabaseHoldsTheChangesStillInTheJournal()
    {
        using var db = new PersistenceTestDatabase();
        await PlanningSchool.SeedAsync(await db.StartAsync());
        var settings = new SupportConfiguration();
        settings.Configuration.DatabasePath = "Data Source=" + db.FilePath;
        var package = Directory.CreateDirectory(Path.Combine(db.Folder, "package")).FullName;

        await ImportTestSupport.Call<Task>(new AboutViewModel(settings, NullLogger<AboutViewModel>.Instance, null!, null!, null!),
            "CopyDatabaseToTempDirectory", package);

        Assert.True(new FileInfo(db.FilePath + "-wal").Length > 0);
        using var copy = new SqliteConnection($"Data Source={Path.Combine(package, "db.gtp")};Pooling=false");
        copy.Open();
        string Read(string sql) { using var c = copy.CreateCommand(); c.CommandText = sql; return Convert.ToString(c.ExecuteScalar())!; }
        Assert.Equal(("Ben,Lea,Mia", "3", "5"), (Read("SELECT group_concat(FirstName) FROM (SELECT FirstName FROM Students ORDER BY FirstName)"),
            Read("SELECT COUNT(*) FROM SchoolClasses"), Read("SELECT COUNT(*) FROM Offerings")));
    }

    [Fact]
    public async Task MissingPackage_IsReportedWithoutUpload()
    {
        var result = await new DiagnosticUploadService().UploadDiagnosticPackage(
            Path.Combine(Path.GetTempPath(), "gtp-tests-fehlt.zip"), new DiagnosticUploadService.DiagnosticMetadata());

        Assert.Equal((false, "Die Diagnose-Datei wurde nicht gefunden."), (result.Success, result.ErrorMessage));
    }
}

/// <summary>
/// The unhandled-exception log needs the program's log folder (%ProgramData%\GTP\logs) and its global logger.
/// </summary>
[Collection("MachineFolders")]
public sealed class SupportAutomaticDiagnosticsTests
{
    // App's DispatcherUnhandledException handler gives the exception to
    // AutomaticDiagnosticService, which uploads the newest logs and exception details - never the
    // database - at most once an hour.
    [Fact]
    public async Task AutomaticReport_SendsLogsOnly_AtMostOnceAnHour()
    {
        await ServerStandIn.StartAsync();
        var previousLogger = Log.Logger;
        LoggingService.ConfigureLogging();
        var logFile = LoggingService.GetCurrentLogFile();
        try
        {
            var configuration = new GTP.Config.Configuration { LicenceOwner = "Grundschule Am Bach" };
            var error = new InvalidOperationException("Testfehler", new IOException("Datei gesperrt"));

            await new AutomaticDiagnosticService(configuration).SendAutomaticDiagnosticPackageAsync(error, "DispatcherUnhandledException");

            // The upload runs in the background; the temp zip is deleted once it is done.
            for (var i = 0; i < 100 && Directory.GetFiles(Path.GetTempPath(), "GTP-AutoDiag-*.zip").Length > 0; i++)
                await Task.Delay(100);
            var (file, fields) = Assert.Single(await SupportDiagnosticsTests.ReceivedAsync("GTP-AutoDiag-"));
            using (var zip = ZipFile.OpenRead(file))
            {
                var names = zip.Entries.Select(e => e.Name).ToList();
                Assert.Subset(names.ToHashSet(), new HashSet<string> { "exception-info.txt", "system-info.txt", Path.GetFileName(logFile) });
                Assert.All(names, n => Assert.True(n.EndsWith(".log") || n.EndsWith(".txt"), n));
                using var info = new StreamReader(zip.GetEntry("exception-info.txt")!.Open());
                var text = info.ReadToEnd();
                Assert.Contains("Kontext: DispatcherUnhandledException", text);
                Assert.Contains("Nachricht: Datei gesperrt", text);
            }
            Assert.Equal("Grundschule Am Bach", fields["license_owner"]);
            Assert.False(fields.ContainsKey("includes_database"));

            // A second error within the hour sends nothing.
            await new AutomaticDiagnosticService(configuration).SendAutomaticDiagnosticPackageAsync(error, "DispatcherUnhandledException");
            await Task.Delay(1000);
            Assert.Single(await SupportDiagnosticsTests.ReceivedAsync("GTP-AutoDiag-"));
        }
        finally
        {
            Log.CloseAndFlush();
            Log.Logger = previousLogger;
            File.Delete(logFile);
        }
    }
}
