/*
 * Tests the path checks and connection-slot handling of the configuration against a temp folder,
 * where a subfolder plays the network share. ClassifyPath and ValidateDatabasePath are checked
 * case by case. A move is replayed step by step on a started database, and a failing move is run
 * through BackupViewModel's private method via reflection. The start-up error paths are separated
 * into unopenable files and transient locks, and the lock case is retried through
 * SqliteRetryHelper until the lock is released.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Services;
using GTP.ViewModels;
using GTPPersistence.Extensions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Moving or switching the database (a network share is a folder given by path here) and the
/// start-up checks: path validation, the connection picker's choices, locked and unopenable files.
/// </summary>
public class DataManagementLocationTests : DataManagementTestBase
{
    [Theory]
    [InlineData("", DatabaseConnectionKind.Local)]
    [InlineData("/srv/gtp/db.gtp", DatabaseConnectionKind.Local)]
    [InlineData(@"\\schulserver\gtp\db.gtp", DatabaseConnectionKind.NetworkShare)]
    [InlineData(@"\\cloud.example@SSL\DavWWWRoot\gtp\db.gtp", DatabaseConnectionKind.WebDav)]
    [InlineData("https://cloud.example/remote.php/dav/db.gtp", DatabaseConnectionKind.WebDav)]
    public void ClassifyPath_SortsLocalNetworkShareAndWebDav(string path, DatabaseConnectionKind kind)
    {
        Assert.Equal(kind, DatabasePathValidationService.ClassifyPath(path));
    }

    [Theory]
    [InlineData("", "Es ist kein Datenbankpfad eingetragen.")]
    [InlineData("db.gtp", "Der Ordner der Datenbank konnte nicht ermittelt werden.")]
    [InlineData("fehlt/db.gtp", "Der Ordner der Datenbank ist nicht erreichbar.")]
    [InlineData("notiz.gtp", DatabasePathValidationService.SqliteFileUnusableMessage)]
    [InlineData("neu.gtp", "")]
    public void ValidateDatabasePath_NamesTheFirstProblem(string name, string message)
    {
        // A text file under a database name, so that "notiz.gtp" exists but cannot be used as
        // SQLite.
        File.WriteAllText(Path.Combine(Db.Folder, "notiz.gtp"), "keine Datenbank");
        // The empty name and the bare "db.gtp" are passed as given; the bare one has no folder
        // part, hence "could not be determined". The other names are placed in the temp folder:
        // "fehlt" does not exist there, and "neu.gtp" is a new file in an existing folder, which
        // counts as accessible.
        var path = name is "" or "db.gtp" ? name : Path.Combine(Db.Folder, name);

        var result = new DatabasePathValidationService().ValidateDatabasePath(path);

        // The path is accessible exactly when there is no message, so the empty expected message
        // stands for success.
        Assert.Equal((message == "", message), (result.IsAccessible, result.UserMessage));
    }

    [Fact]
    public async Task MoveToShare_CopiesTheOpenDatabase_AndTheNextStartOpensTheCopy()
    {
        await StartAsync();
        await Data.AddStudentAsync(new Student { FirstName = "Mia" });
        // A subfolder of the temp folder stands in for the share, and the copy keeps the
        // database's file name.
        var share = Directory.CreateDirectory(Path.Combine(Db.Folder, "schulserver")).FullName;
        var target = Path.Combine(share, Path.GetFileName(Settings.Configuration.DatabasePathNormalized));

        // BackupViewModel.PerformDatabaseMigrationAsync's steps (the view model cannot be built
        // without WPF): close the pooled connections, copy the file, close the data access,
        // repoint the configuration.
        SqliteConnection.ClearAllPools();
        File.Copy(Settings.Configuration.DatabasePathNormalized!, target, true);
        // The old data access is disposed only after the copy, so a failed copy leaves it usable.
        Data.Dispose();
        Settings.Configuration.UpdateDatabaseLocation(target);

        // The next start checks the new path before it opens it.
        Assert.True(new DatabasePathValidationService().ValidateDatabasePath(Settings.Configuration.DatabasePathNormalized!).IsAccessible);
        Assert.Equal(new[] { "Mia" }, Children(target));
        // The target is an ordinary folder path, so it is classified Local and stored in the Local
        // slot.
        Assert.Equal((DatabaseConnectionKind.Local, target), (Settings.Configuration.ActiveDatabaseConnection, Settings.Configuration.LocalDatabasePath));
    }

    [Fact]
    public async Task FailedCopyToTheLocalFolder_KeepsTheOldPath_AndTheDataAccessStillReportsChanges()
    {
        await StartAsync();
        // The page without its constructor (that needs WPF), given only what the migration reads.
        var page = (BackupViewModel)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(BackupViewModel));
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        typeof(BackupViewModel).GetField("_dataServiceProxy", flags)!.SetValue(page, Data);
        typeof(BackupViewModel).GetField("_logger", flags)!.SetValue(page, NullLogger<BackupViewModel>.Instance);
        typeof(BackupViewModel).GetField("_configurationService", flags)!.SetValue(page, Settings);
        var changes = new List<string>();
        // Records each entity type the data access reports, to show after the failed move that it
        // still raises change events.
        Data.EntityTypeChanged += (_, e) => changes.Add(e.EntityType.Name);

        // The local folder is missing, so the copy fails.
        var target = Path.Combine(Db.Folder, "fehlt", "db.gtp");
        var migrate = typeof(BackupViewModel).GetMethod("PerformDatabaseMigrationAsync", flags)!;
        // The failure must come through the returned Task. A throw out of Invoke itself would
        // arrive wrapped in TargetInvocationException and would not match IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => (Task)migrate.Invoke(page, new object[] { target })!);
        // The data access still takes writes after the failed move.
        await Data.AddStudentAsync(new Student { FirstName = "Mia" });

        // The configuration still points at the original file.
        Assert.Equal(Db.FilePath, Settings.Configuration.DatabasePathNormalized);
        Assert.Contains(nameof(Student), changes);
    }

    [Fact]
    public void UnreachableShareAtStart_PickerOffersTheStoredConnections_AndSwitchesToTheLocalOne()
    {
        var local = Path.Combine(Db.Folder, "db.gtp");
        var config = new DataManagementSettings(local).Configuration;
        // Local is stored first and the share second. The share becomes the active connection
        // while the local path stays in its own slot, which the picker reads below.
        config.UpdateDatabaseLocation(local);
        config.UpdateDatabaseLocation(@"\\schulserver\gtp\db.gtp");
        var validation = new DatabasePathValidationService();

        // The share does not exist on the test machine, so the active path fails validation, as at
        // a start without the server.
        Assert.False(validation.ValidateDatabasePath(config.DatabasePathNormalized!).IsAccessible);
        // The picker shows a tile for each kind with a stored path.
        var offered = Enum.GetValues<DatabaseConnectionKind>().Where(config.HasStoredPath)
            .ToDictionary(kind => kind, config.GetEffectivePathForKind);
        // Only kinds with a stored path are offered, so WebDav, which has none, is left out.
        Assert.Equal(new Dictionary<DatabaseConnectionKind, string?>
        {
            [DatabaseConnectionKind.Local] = local,
            [DatabaseConnectionKind.NetworkShare] = @"\\schulserver\gtp\db.gtp"
        }, offered);

        // Choosing the local tile: checked, then taken over; the share stays stored.
        Assert.True(validation.ValidateDatabasePath(offered[DatabaseConnectionKind.Local]!).IsAccessible);
        // Switching to the local tile makes it active but does not clear the stored network path.
        config.UpdateDatabaseLocation(offered[DatabaseConnectionKind.Local]!);
        Assert.Equal((DatabaseConnectionKind.Local, local, @"\\schulserver\gtp\db.gtp"),
            (config.ActiveDatabaseConnection, config.DatabasePathNormalized, config.NetworkDatabasePath));
    }

    [Fact]
    public async Task StartOnAFileThatIsNoDatabase_FailsAsUnopenable_NotAsLocked()
    {
        // The database file is replaced by text before the provider starts.
        await File.WriteAllTextAsync(Db.FilePath, "keine Datenbank");

        // App.OnStartup's first database step; its error leads to the connection picker.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Db.StartProviderAsync());

        // It must count as unable to open and not as a transient lock, the kind of error
        // ExecuteWithRetryAsync keeps retrying in the next test.
        Assert.True(SqliteRetryHelper.IsUnableToOpenError(error));
        Assert.False(SqliteRetryHelper.IsTransientLockError(error));
    }

    [Fact]
    public async Task LockedDatabase_IsTransient_AndTheRetryGetsThroughOnceTheLockIsGone()
    {
        await StartAsync();
        // Without pooling, disposing this connection really closes the file and so ends the
        // exclusive transaction and its lock.
        var holder = new SqliteConnection($"Data Source={Db.FilePath};Pooling=false");
        holder.Open();
        using (var begin = holder.CreateCommand())
        {
            begin.CommandText = "BEGIN EXCLUSIVE";
            begin.ExecuteNonQuery();
        }
        var errors = new List<Exception>();
        // Fire-and-forget: the lock is released about 1.5 s after this point, while the retries
        // below are running.
        _ = Task.Delay(1500).ContinueWith(_ => holder.Dispose());

        var rows = await SqliteRetryHelper.ExecuteWithRetryAsync(async () =>
        {
            try
            {
                // Default Timeout=1 bounds how long an attempt waits on the lock. Roughly: the
                // first attempt gives up after about 1 s while the lock is still held, the helper
                // waits 200 ms, and a later attempt gets through once the lock goes at about 1.5
                // s.
                await using var connection = new SqliteConnection($"Data Source={Db.FilePath};Default Timeout=1;Pooling=false");
                connection.Open();
                await using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO Teachers (Name, LastModified) VALUES ('Frau Berg', CURRENT_TIMESTAMP)";
                return await insert.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                // The failure is recorded and rethrown, so the helper still sees it and retries.
                throw;
            }
        }, delayMilliseconds: 200);

        // One inserted row shows a later attempt succeeded; a non-empty error list shows at least
        // one attempt hit the lock first.
        Assert.Equal(1, rows);
        Assert.NotEmpty(errors);
        // Each recorded failure must classify as a lock, never as an unopenable file.
        Assert.All(errors, e => Assert.True(SqliteRetryHelper.IsTransientLockError(e) && !SqliteRetryHelper.IsUnableToOpenError(e)));
    }

    // A share path stored in the Local slot moves to the network slot at start instead of being lost.
    [Fact]
    public void ShareInTheLocalSlot_MovesToTheNetworkSlot_AtStart()
    {
        var config = new DataManagementSettings(Path.Combine(Db.Folder, "db.gtp")).Configuration;
        // The share path is written into the Local slot directly, bypassing UpdateDatabaseLocation
        // and its classification.
        config.LocalDatabasePath = @"\\schulserver\gtp\db.gtp";

        config.MigrateDatabaseConnectionSlots();

        Assert.Equal(@"\\schulserver\gtp\db.gtp", config.NetworkDatabasePath);
    }
}
