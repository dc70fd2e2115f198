/*
 * Holds the shared test setup and the backup tests. DataManagementSettings keeps a Configuration
 * in memory, and DataManagementTestBase starts a provider over a temp database and builds the data
 * access, the backup repository and a BackupService on them. Children reads the first names from
 * any database file, so a backup or restore can be checked on disk. The tests cover manual
 * backups, restores from a current or an older-schema file, failing restores, the start-up file
 * copy, and the automatic backups and sample-school import that write into the user's Documents
 * folder, prepared by the DocumentsFolder fixture.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTPPersistence.Repositories;
using GTPPersistence.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using DataAccess = GTP.UI.Services.Proxy.IDataServiceProxy;

namespace GTP.Tests;

/// <summary>
/// The program's configuration held in memory (the real service reads and writes the machine's
/// data folder): the database path the backup, restore and migration code read.
/// </summary>
internal sealed class DataManagementSettings : IConfigurationService
{
    /// <summary>
    /// The path is stored as a connection string. The tests read it back through
    /// DatabasePathNormalized as the bare file path (see the comparisons with Db.FilePath).
    /// </summary>
    public DataManagementSettings(string databasePath) => Configuration.DatabasePath = "Data Source=" + databasePath;

    public event EventHandler? SharedSettingsChanged;
    public Configuration Configuration { get; } = new();
    /// <summary>
    /// The event fires only when a caller invokes this method; nothing in this class raises it by
    /// itself.
    /// </summary>
    public void NotifySharedSettingsChanged() => SharedSettingsChanged?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Nothing is persisted, so changes live only in this instance and vanish with it.
    /// </summary>
    public void SaveConfiguration() { }
    public string GetConfigurationPath() => "";
    public Task InitializeSharedSettingsAsync(IServiceProvider rootProvider, ILogger? logger = null) => Task.CompletedTask;
    public void FlushPendingSharedSave() { }
}

/// <summary>
/// A started workstation over a temp database with the BackupService App registers, as the data
/// management page and MainWindow call it.
/// </summary>
public abstract class DataManagementTestBase : IDisposable
{
    /// <summary>
    /// xUnit builds a new test class instance for each test, so each test gets its own temp
    /// database, removed in Dispose.
    /// </summary>
    private protected readonly PersistenceTestDatabase Db = new();
    /// <summary>
    /// These stay null until StartAsync, so a test that touches them must call it first; the tests
    /// that only check paths do not.
    /// </summary>
    protected ServiceProvider Provider = null!;
    protected DataAccess Data = null!;
    protected BackupRepository Backups = null!;
    protected BackupService Service = null!;
    internal DataManagementSettings Settings = null!;

    protected async Task StartAsync()
    {
        Provider = await Db.StartProviderAsync();
        await Provider.GetRequiredService<IDataService>().InitialLoadAsync();
        Data = PersistenceTestDatabase.Connect(Provider);
        Backups = Provider.CreateScope().ServiceProvider.GetRequiredService<BackupRepository>();
        // Settings points at the same file the provider started on, so the BackupService backs up
        // and restores the database in use.
        Settings = new DataManagementSettings(Db.FilePath);
        Service = new BackupService(NullLogger<BackupService>.Instance, Settings, Backups, Data);
    }

    protected static List<string> Children(string file)
    {
        // No pooling, so no handle on the file stays open after the read, and later copies,
        // restores or deletes of it are not blocked.
        using var connection = new SqliteConnection($"Data Source={file};Pooling=false");
        connection.Open();
        using var command = connection.CreateCommand();
        // Sorted by first name, so tests can compare whole lists; a database without students
        // gives an empty list.
        command.CommandText = "SELECT FirstName FROM Students ORDER BY FirstName";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
            names.Add(reader.GetString(0));
        return names;
    }

    public void Dispose() => Db.Dispose();
}

/// <summary>
/// Manual backup, restore from a backup or a .db file.
/// </summary>
public class DataManagementBackupTests : DataManagementTestBase
{
    [Fact]
    public async Task CreateBackup_WritesTheDatabaseToTheChosenFile_AndListsItAsManual()
    {
        await StartAsync();
        await Data.AddStudentAsync(new Student { FirstName = "Mia", LastName = "Kurz" });
        // The folder "Sicherungen" does not exist yet, so this test also requires
        // CreateBackupAsync to create it.
        var file = Path.Combine(Db.Folder, "Sicherungen", "Backup_Ferien.gtp");

        // As CreateBackupDialog calls the page's callback: name, chosen file, the user's note.
        await Service.CreateBackupAsync("Backup_Ferien", file, "vor den Ferien");

        Assert.Equal(new[] { "Mia" }, Children(file));
        var listed = Assert.Single(await Backups.GetAllAsync());
        Assert.Equal(("Backup_Ferien", file, BackupType.Manual), (listed.Name, listed.FullPath, listed.Type));
        // The note comes first, then a blank line and the counts of the data saved: here one child
        // and no teachers, classes or offers.
        Assert.Equal("vor den Ferien\n\nDatenstand: 1 Kinder, 0 Lehrkräfte, 0 Klassen, 0 Angebote", listed.AdditionalInfo);
    }

    [Theory]
    [InlineData("sicherung.gtp", false)]
    [InlineData("aelter.db", true)]
    public async Task Restore_BringsBackTheSavedChildren_AndTheCurrentSchema(string fileName, bool olderFile)
    {
        await StartAsync();
        await Data.AddStudentAsync(new Student { FirstName = "Mia" });
        var file = Path.Combine(Db.Folder, fileName);
        await Service.CreateBackupAsync("vorher", file);
        // Dropping CourseRecords from the backup makes it look like a file from an older schema.
        if (olderFile)
        {
            using var older = new SqliteConnection($"Data Source={file};Pooling=false");
            older.Open();
            using var drop = older.CreateCommand();
            drop.CommandText = "DROP TABLE CourseRecords";
            drop.ExecuteNonQuery();
        }
        // Ben is added after the backup, so his absence after the restore shows the file really
        // replaced the data.
        await Data.AddStudentAsync(new Student { FirstName = "Ben" });

        await Service.RestoreBackupAsync(file);

        Assert.Equal("Mia", Assert.Single(Data.StudentsCollection).FirstName);
        Assert.Equal(new[] { "Mia" }, Children(Db.FilePath));
        // CourseRecords is back after restoring the older file, so the restore brings the schema
        // up to date.
        Assert.Contains("CourseRecords", await Data.GetDatabaseTablesAsync());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Restore_OfAWrongOrMissingFile_FailsAndKeepsTheData(bool fileExists)
    {
        await StartAsync();
        await Data.AddStudentAsync(new Student { FirstName = "Mia" });
        var file = Path.Combine(Db.Folder, "notizen.gtp");
        // The two cases are a text file under a database name and a path with no file at all.
        if (fileExists)
            await File.WriteAllTextAsync(file, "keine Datenbank");

        await Assert.ThrowsAnyAsync<Exception>(() => Service.RestoreBackupAsync(file));

        // After the failed restore the database file still holds the child saved before.
        Assert.Equal(new[] { "Mia" }, Children(Db.FilePath));
    }

    [Fact]
    public async Task StartupBackup_CopiesTheDatabaseFile_ButNotAMissingOne()
    {
        await StartAsync();
        await Data.AddStudentAsync(new Student { FirstName = "Mia" });
        // The pools are cleared before the plain file copy, so no pooled connection still has the
        // database file open.
        SqliteConnection.ClearAllPools();
        var copy = Path.Combine(Db.Folder, "start", "start.gtp");

        var info = await new StartupBackupService(Settings).CreateBackupAsync(backupPath: copy);

        // The name is the target file's name without its extension, and the backup is typed
        // Manual.
        Assert.Equal(("start", BackupType.Manual), (info.Name, info.Type));
        Assert.Equal(new[] { "Mia" }, Children(copy));
        var missing = new StartupBackupService(new DataManagementSettings(Path.Combine(Db.Folder, "fehlt.gtp")));
        // ThrowsAsync needs exactly Exception, so a missing database must arrive wrapped, with the
        // FileNotFoundException as its inner exception.
        var error = await Assert.ThrowsAsync<Exception>(() => missing.CreateBackupAsync(backupPath: copy));
        Assert.IsType<FileNotFoundException>(error.InnerException);
    }
}

/// <summary>
/// Backups without a chosen file go to Documents\GTP\Backups (at each start, the backup
/// before the sample school). The folder is created for the tests where the machine has none.
/// </summary>
public sealed class DocumentsFolder : IDisposable
{
    /// <summary>
    /// The folder this fixture is responsible for deleting afterwards, or null when everything
    /// already existed.
    /// </summary>
    private readonly string? _created;

    public DocumentsFolder()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (documents == "")
        {
            // GetFolderPath answers empty for a folder that does not exist.
            documents = _created = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
        }
        else if (!Directory.Exists(Path.Combine(documents, "GTP")))
        {
            // Documents exists but has no GTP folder yet, so only the GTP folder the tests will
            // create is marked for deletion.
            _created = Path.Combine(documents, "GTP");
        }
        // Creates Documents itself where it was missing; an existing folder is left as it is.
        Directory.CreateDirectory(documents);
    }

    public void Dispose()
    {
        // Recursive delete, so a Documents folder made by the fixture goes with everything the
        // tests wrote into it.
        if (_created != null && Directory.Exists(_created))
            Directory.Delete(_created, true);
    }
}

/// <summary>
/// Tests in one xUnit collection do not run in parallel with each other, which keeps the writes to
/// the user's real Documents folder from overlapping.
/// </summary>
[Collection("MachineFolders")]
public class DataManagementDocumentsTests : DataManagementTestBase, IClassFixture<DocumentsFolder>
{
    [Fact]
    public async Task AutomaticBackup_AtStart_KeepsThe30NewestAutomaticOnes()
    {
        await StartAsync();
        await Data.AddStudentAsync(new Student { FirstName = "Mia" });
        var old = new List<string>();
        // Thirty automatic entries aged 30 days down to 1 day, each with a real file; old[0] is
        // auto_30, the oldest.
        for (var day = 30; day >= 1; day--)
        {
            var file = Path.Combine(Db.Folder, $"auto_{day}.gtp");
            await File.WriteAllTextAsync(file, "alt");
            old.Add(file);
            await Backups.AddAsync(new BackupInfo { Name = $"auto_{day}", FullPath = file, CreateDate = DateTime.Now.AddDays(-day), Type = BackupType.Automatic });
        }
        // A year-old manual entry pointing at auto_30's file shows that retention counts only
        // automatic backups.
        await Backups.AddAsync(new BackupInfo { Name = "manuell", FullPath = old[0], CreateDate = DateTime.Now.AddYears(-1), Type = BackupType.Manual });

        // The new backup makes 31 automatic entries. The oldest, auto_30, is removed from the list
        // and its file deleted, while auto_29's file and the manual entry stay.
        var created = await Service.CreateAutomaticBackupAsync();
        try
        {
            Assert.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GTP", "Backups", "auto_backup_"), created.FullPath);
            Assert.Equal(new[] { "Mia" }, Children(created.FullPath));
            var listed = await Backups.GetAllAsync();
            Assert.Equal(30, listed.Count(b => b.Type == BackupType.Automatic));
            Assert.DoesNotContain(listed, b => b.Name == "auto_30");
            Assert.False(File.Exists(old[0]));
            Assert.True(File.Exists(old[1]));
            Assert.Contains(listed, b => b.Name == "manuell");
        }
        finally
        {
            // The new backup lies in the real Documents folder, so it is deleted even when an
            // assertion fails.
            File.Delete(created.FullPath);
        }
    }

    [Fact]
    public async Task SampleSchool_IsLoadedAfterABackupOfTheOldData_AndTheDemoHistoryIsRequested()
    {
        var standIn = await ServerStandIn.StartAsync();
        await StartAsync();
        await Data.AddStudentAsync(new Student { FirstName = "Zarah" });
        Settings.Configuration.OnlineParentAppUrl = standIn.ParentPortalUrl;
        Settings.Configuration.LicenceOwner = "Musterschule Testort";
        var welcome = new WelcomeService(Settings, Service, Data, Provider, NullLogger<WelcomeService>.Instance);
        Assert.True(welcome.IsMusterschuleAvailable());

        // ExecuteRealImportAsync's steps with its arguments: it hands the demo settings to the WPF
        // dispatcher, which cannot be loaded here.
        var backup = await Service.CreateBackupAsync($"Backup vor Musterschule-Import {DateTime.Now:yyyy-MM-dd HH-mm-ss}");
        try
        {
            using (var script = new StreamReader(typeof(WelcomeService).Assembly.GetManifestResourceStream("GTP.sql.musterschule.sql")!))
                await Data.ExecuteCommandAsync(await script.ReadToEndAsync());
            using (var scope = Provider.CreateScope())
                await scope.ServiceProvider.GetRequiredService<SchemaUpgradeService>().EnsureSchemaUpToDateAsync();
            await Data.LoadEntityTypeAsync<Student>();
            var seed = await new OnlineParentAppApiClient(new HttpClient(), NullLogger<OnlineParentAppApiClient>.Instance, Settings)
                .SeedDailySelectionHistoryDemoAsync();

            Assert.Equal(new[] { "Zarah" }, Children(backup.FullPath));
            // The sample school holds 24 children, and Zarah is gone, so the script replaced the
            // existing children rather than adding to them.
            Assert.Equal(24, Data.StudentsCollection.Count);
            Assert.DoesNotContain(Data.StudentsCollection, s => s.FirstName == "Zarah");
            // The request succeeds but seeds nothing, and the message names published daily offers
            // as missing.
            Assert.Equal((true, false, "Keine Tagesangebote veröffentlicht"), (seed.Success, seed.Seeded, seed.Message));
        }
        finally
        {
            // The backup in Documents is deleted even when an assertion fails.
            File.Delete(backup.FullPath);
        }
    }
}
