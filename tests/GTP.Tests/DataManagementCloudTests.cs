using GTP.Entities;
using GTP.Services;
using GTP.UI.Services.Proxy;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Cloud data access: the connection test and the data jobs through RemoteDataServiceProxy
/// against the stand-in's data service (GTP_CLOUD_URL points at it).
/// </summary>
public class DataManagementCloudTests : DataManagementTestBase
{
    // As App registers the proxy in cloud mode: the saved endpoint and the decrypted password.
    private static RemoteDataServiceProxy Cloud(string? password = "geheim") =>
        new(new HttpClient(), NullLogger<RemoteDataServiceProxy>.Instance, "musterschule-gtp", password);

    /// <summary>
    /// The empty password still gives a health result ("unhealthy", server "Unknown") rather than
    /// an exception, so a refused login reaches the caller as data.
    /// </summary>
    [Theory]
    [InlineData("geheim", "healthy", "GTP stand-in")]
    [InlineData("", "unhealthy", "Unknown")]
    public async Task ConnectionTest_ReportsTheServersAnswer(string password, string status, string server)
    {
        await ServerStandIn.StartAsync();

        var health = await Cloud(password).CheckHealthAsync();

        Assert.Equal((status, server), (health.Status, health.Server));
        Assert.Equal(status == "healthy", health.IsHealthy);
    }

    [Fact]
    public async Task ChildAddedInCloudMode_IsReadBackFromTheServer_AndItsRawSqlRunsThere()
    {
        var standIn = await ServerStandIn.StartAsync();
        // A random six-hex-digit suffix makes the name unique, so the Assert.Single on this name
        // below matches only this run's child.
        var name = "Mia" + Guid.NewGuid().ToString("N")[..6];
        var cloud = Cloud();
        var schoolClass = await cloud.AddSchoolClassAsync(new SchoolClass { Name = "3c" });
        var child = await cloud.AddStudentAsync(new Student { FirstName = name, LastName = "Kurz", SchoolClass = schoolClass });

        // Another workstation starting in cloud mode (MainWindow loads the proxy's data).
        var other = Cloud();
        await other.LoadDataAsync();
        var read = Assert.Single(other.StudentsCollection, s => s.FirstName == name);
        Assert.Equal((child.Id, "3c"), (read.Id, read.SchoolClass?.Name));

        read.LastName = "Lang";
        await other.UpdateStudentAsync(read);
        // The trailing arguments bind by position: @p0 is child.Id and @p1 is the date string,
        // while Status is the literal 1.
        await other.ExecuteCommandAsync("INSERT INTO AttendanceEntries (StudentId, Date, Status) VALUES (@p0, @p1, 1)", child.Id, "2025-05-05");
        var query = await cloud.ExecuteQueryAsync(
            "SELECT s.LastName, count(a.Id) AS Entries FROM Students s JOIN AttendanceEntries a ON a.StudentId = s.Id WHERE s.Id = @p0", child.Id);
        // SQLite's count is a 64-bit integer, hence 1L. "Lang" shows that the second proxy's
        // update reached the server, and exactly one entry counts the insert above.
        Assert.Equal(("Lang", 1L), (query.GetValue<string>(0, "LastName"), query.GetValue<long>(0, "Entries")));
        // A query on a column that does not exist comes back as a failed result (IsSuccess false)
        // rather than as an exception.
        Assert.False((await cloud.ExecuteQueryAsync("SELECT Nichts FROM Students")).IsSuccess);

        // The server keeps the child in the program's own schema.
        using var server = new SqliteConnection($"Data Source={Path.Combine(standIn.DataFolder, "dataservice.gtp")};Mode=ReadOnly;Pooling=false");
        server.Open();
        using var select = server.CreateCommand();
        select.CommandText = "SELECT LastName FROM Students WHERE FirstName = @name";
        select.Parameters.AddWithValue("@name", name);
        Assert.Equal("Lang", select.ExecuteScalar());
    }

    [Fact]
    public async Task BackupInCloudMode_DownloadsTheServersDatabase_RestoreIsRefused()
    {
        await ServerStandIn.StartAsync();
        // The local start is still needed: it supplies Settings and the Backups repository that
        // the BackupService below records into.
        await StartAsync();
        var cloud = Cloud();
        var name = "Ben" + Guid.NewGuid().ToString("N")[..6];
        await cloud.AddStudentAsync(new Student { FirstName = name });
        // The cloud proxy is passed as the data access, so the backup is taken from the server's
        // database and not from the local temp one.
        var service = new BackupService(NullLogger<BackupService>.Instance, Settings, Backups, cloud);
        var file = Path.Combine(Db.Folder, "cloud.gtp");

        await service.CreateBackupAsync("cloud", file);

        Assert.Contains(name, Children(file));
        // The backup is listed once, in the local repository, as Manual.
        Assert.Equal(BackupType.Manual, Assert.Single(await Backups.GetAllAsync()).Type);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.RestoreBackupAsync(file));
        // Restoring in cloud mode fails as an InvalidOperationException wrapping a
        // NotSupportedException, and no data is replaced.
        Assert.IsType<NotSupportedException>(refused.InnerException);
    }
}
