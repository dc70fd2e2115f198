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
/// gtp-settings.json (ConfigurationService) and the backup folder in the documents folder. What
/// was there is put back afterwards.
/// </summary>
[Collection("MachineFolders")]
public class PlanningMachineFoldersTests : IDisposable
{
    private readonly PersistenceTestDatabase _db = new();
    private readonly string _settingsFile = Path.Combine(DirectoryHelper.DataDirectory(), "gtp-settings.json");
    private readonly byte[]? _settings;
    private readonly string? _createdDocuments;
    private readonly string _backupRoot;
    private readonly bool _backupRootExisted;
    private readonly string[] _backups;

    public PlanningMachineFoldersTests()
    {
        _settings = File.Exists(_settingsFile) ? File.ReadAllBytes(_settingsFile) : null;
        // The backups go to the documents folder, which a Linux account may not have yet.
        if (Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) == "")
            Directory.CreateDirectory(_createdDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));
        _backupRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GTP");
        _backupRootExisted = Directory.Exists(_backupRoot);
        _backups = _backupRootExisted ? Directory.GetFiles(_backupRoot, "*", SearchOption.AllDirectories) : Array.Empty<string>();
    }

    public void Dispose()
    {
        _db.Dispose();
        if (_settings != null)
            File.WriteAllBytes(_settingsFile, _settings);
        else
            File.Delete(_settingsFile);
        if (_createdDocuments != null)
            Directory.Delete(_createdDocuments, true);
        else if (!_backupRootExisted && Directory.Exists(_backupRoot))
            Directory.Delete(_backupRoot, true);
        else if (_backupRootExisted)
            Directory.GetFiles(_backupRoot, "*", SearchOption.AllDirectories).Except(_backups).ToList().ForEach(File.Delete);
    }

    /// <summary>
    /// "Schuljahreswechsel": a backup first, then every child loses its offerings; with the class
    /// change ticked, 1a moves to 2a while 4a (no 5a) stays.
    /// </summary>
    [Theory]
    [InlineData(true, "2a")]
    [InlineData(false, "1a")]
    public async Task J08_SchoolYearChange_BacksUpClearsOfferingsAndMovesClasses(bool classChange, string miasClass)
    {
        var provider = await _db.StartProviderAsync();
        await provider.GetRequiredService<IDataService>().InitialLoadAsync();
        var s = await PlanningSchool.SeedAsync(PersistenceTestDatabase.Connect(provider));
        var config = new ConfigurationService();
        config.Configuration.DatabasePath = _db.FilePath;
        using var scope = provider.CreateScope();
        var backups = scope.ServiceProvider.GetRequiredService<BackupRepository>();
        var backupService = new BackupService(NullLogger<BackupService>.Instance, config, backups, s.Data);

        await new StudentClassChangeService(s.Data, backupService, NullLogger<StudentClassChangeService>.Instance).PerformSchoolYearChangeAsync(classChange);

        var backup = Assert.Single(await backups.GetAllAsync());
        Assert.Equal("Schuljahreswechsel", backup.Name);
        Assert.StartsWith(Path.Combine(_backupRoot, "Backups", "Schuljahreswechsel_"), backup.FullPath);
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
    public void J07_ColumnChoice_IsKeptInTheSettings()
    {
        var config = new ConfigurationService();
        config.Configuration.GridColumnVisibility["StudentView"] = new Dictionary<string, bool> { ["IsBusChild"] = false, ["Monday"] = true };

        config.SaveConfiguration();

        Assert.Equal(new Dictionary<string, bool> { ["IsBusChild"] = false, ["Monday"] = true },
            new ConfigurationService().Configuration.GridColumnVisibility["StudentView"]);
    }
}
