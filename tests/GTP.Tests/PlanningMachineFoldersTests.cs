using GTP.Config;
using GTP.Services;
using GTP.Utils;
using GTPPersistence.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Planning jobs whose services read or write the machine's folders: the settings file
/// gtp-settings.json (ConfigurationService), put back afterwards, and the backup folder in the
/// account's documents folder, which the test keeps in its temp folder.
/// </summary>
[Collection("MachineFolders")]
public class PlanningMachineFoldersTests : IDisposable
{
    private readonly PersistenceTestDatabase _db = new();
    private readonly string _settingsFile = Path.Combine(DirectoryHelper.DataDirectory(), "gtp-settings.json");
    private readonly byte[]? _settings;

    public PlanningMachineFoldersTests()
    {
        _settings = File.Exists(_settingsFile) ? File.ReadAllBytes(_settingsFile) : null;
    }

    public void Dispose()
    {
        _db.Dispose();
        if (_settings != null)
            File.WriteAllBytes(_settingsFile, _settings);
        else
            File.Delete(_settingsFile);
    }

    /// <summary>
    /// "Schuljahreswechsel": a backup first, then every child loses its offerings; with the class
    /// change ticked, 1a moves to 2a while 4a (no 5a) stays.
    /// </summary>
    [Theory]
    [InlineData(true, "2a")]
    [InlineData(false, "1a")]
    public async Task SchoolYearChange_BacksUpClearsOfferingsAndMovesClasses(bool classChange, string miasClass)
    {
        var provider = await _db.StartProviderAsync();
        await provider.GetRequiredService<IDataService>().InitialLoadAsync();
        var s = await PlanningSchool.SeedAsync(PersistenceTestDatabase.Connect(provider));
        var config = new ConfigurationService();
        config.Configuration.DatabasePath = _db.FilePath;
        using var scope = provider.CreateScope();
        var backups = scope.ServiceProvider.GetRequiredService<BackupRepository>();
        var backupService = new BackupService(NullLogger<BackupService>.Instance, config, backups, s.Data);

        // The backup goes to the account's documents folder: while it is made, the account's home
        // is the test's temp folder, with a Documents folder.
        var home = Environment.GetEnvironmentVariable("HOME");
        Directory.CreateDirectory(Path.Combine(_db.Folder, "Documents"));
        Environment.SetEnvironmentVariable("HOME", _db.Folder);
        try
        {
            await new StudentClassChangeService(s.Data, backupService, NullLogger<StudentClassChangeService>.Instance).PerformSchoolYearChangeAsync(classChange);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }

        var backup = Assert.Single(await backups.GetAllAsync());
        Assert.Equal("Schuljahreswechsel", backup.Name);
        Assert.StartsWith(Path.Combine(_db.Folder, "Documents", "GTP", "Backups", "Schuljahreswechsel_"), backup.FullPath);
        Assert.True(new FileInfo(backup.FullPath).Length > 0);
        var other = await _db.StartAsync();
        Assert.All(other.StudentsCollection, c => Assert.Empty(c.Participations));
        Assert.Equal((miasClass, "4a"), (PlanningSchool.Read(other, s.Mia).SchoolClass.Name, PlanningSchool.Read(other, s.Lea).SchoolClass.Name));
    }

    /// <summary>
    /// "Spalten": the chosen column visibility is kept per grid in the settings file and read back
    /// at the next start.
    /// </summary>
    [Fact]
    public void ColumnChoice_IsKeptInTheSettings()
    {
        var config = new ConfigurationService();
        config.Configuration.GridColumnVisibility["StudentView"] = new Dictionary<string, bool> { ["IsBusChild"] = false, ["Monday"] = true };

        config.SaveConfiguration();

        Assert.Equal(new Dictionary<string, bool> { ["IsBusChild"] = false, ["Monday"] = true },
            new ConfigurationService().Configuration.GridColumnVisibility["StudentView"]);
    }
}
