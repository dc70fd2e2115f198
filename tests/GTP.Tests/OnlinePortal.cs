using System.Net.Http.Json;
using System.Text.Json.Nodes;
using GTP.Config;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Stubs.Server;
using GTP.Types;
using GTP.Utils;
using GTP.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// One workstation pointed at the stand-in's parent portal: a temp database, OnlineParentAppUrl set
/// to the stand-in, and the licence owner of the program's own evaluation licence, stored as
/// LicenceTester stores it (each start creates a new one, so each test is its own tenant). The
/// online services are registered as App registers them. Runs in "MachineFolders": the licence
/// files go to a temp home while the test runs.
/// </summary>
internal sealed class OnlinePortal : IAsyncDisposable
{
    private readonly PersistenceTestDatabase _db = new();
    private readonly Dictionary<string, string?> _savedHome = new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" }.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly string _home = Directory.CreateTempSubdirectory("gtp-tests-home-").FullName;
    private ServiceProvider _services = null!;

    public IDataService Data { get; private set; } = null!;
    public Configuration Configuration { get; } = new();
    public StandIn StandIn { get; private set; } = null!;

    public static async Task<OnlinePortal> StartAsync(string? portalUrl = null)
    {
        var portal = new OnlinePortal();
        portal.StandIn = await ServerStandIn.StartAsync();
        portal.UseTempHome();
        var licence = LicenceTester.ReadLicence(LicenceTester.EvaluationLicenceKey,
            EvaluationLicences(new EvaluationLicenseService(NullLogger<EvaluationLicenseService>.Instance)));
        portal.Configuration.LicenceKey = LicenceTester.EvaluationLicenceKey;
        portal.Configuration.LicenceOwner = licence!.LicenceOwner;
        portal.Configuration.OnlineParentAppUrl = portalUrl ?? portal.StandIn.ParentPortalUrl;

        var dbProvider = await portal._db.StartProviderAsync();
        portal.Data = dbProvider.GetRequiredService<IDataService>();
        await portal.Data.InitialLoadAsync();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfigurationService>(new Settings(portal.Configuration));
        services.AddSingleton(portal.Data);
        services.AddSingleton(dbProvider.GetRequiredService<GTPPersistence.Repositories.DocumentRepository>());
        // As App.xaml.cs registers them.
        services.AddHttpClient<OnlineParentAppApiClient>();
        services.AddTransient<StudentCodeManagementService>();
        services.AddTransient<PublishOfferingsDialogViewModel>();
        services.AddTransient<PublishAdHocOfferingsDialogViewModel>();
        services.AddTransient<ViewDailySelectionsDialogViewModel>();
        services.AddTransient<ViewOnlineOfferingsDialogViewModel>();
        services.AddSingleton<GTP.UI.Services.Proxy.IDataServiceProxy>(new GTP.UI.Services.Proxy.LocalDataServiceProxy(portal.Data, NullLogger<GTP.UI.Services.Proxy.LocalDataServiceProxy>.Instance));
        services.AddHttpClient<ConsentApiService>();
        services.AddTransient<ConsentManagementDialogViewModel>();
        services.AddHttpClient<AnnouncementApiService>();
        services.AddHttpClient<DocumentApiService>();
        portal._services = services.BuildServiceProvider();
        return portal;
    }

    private static IEvaluationLicenseService EvaluationLicences(EvaluationLicenseService service)
    {
        Assert.NotNull(service.CreateEvaluationLicense());
        return service;
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public OnlineParentAppApiClient Client => Get<OnlineParentAppApiClient>();

    /// <summary>What the stand-in holds for this workstation's tenant (X-API-Key as the client sends it).</summary>
    public async Task<JsonNode> ServerAsync(string route)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("X-API-Key", Client.ApiKey);
        return (await http.GetFromJsonAsync<JsonNode>(StandIn.ParentPortalUrl + "/api/" + route))!;
    }

    /// <summary>Another workstation started on the same database file: what was stored.</summary>
    public Task<GTP.UI.Services.Proxy.IDataServiceProxy> ReadBackAsync() => _db.StartAsync();

    /// <summary>SchoolAsync, with both children's codes created and registered online.</summary>
    public async Task<(Offering Ag, Offering Lunch, Student Mia, Student Ben)> RegisteredSchoolAsync()
    {
        var school = await SchoolAsync();
        var pending = await Get<StudentCodeManagementService>().GetStudentsNotOnlineAsync(Data, Client);
        Assert.True((await Client.RegisterStudentCodesAsync(pending, Data)).Success);
        return school;
    }

    /// <summary>Class 3a with a public Monday AG (max 2), a non-public lunch and two children.</summary>
    public async Task<(Offering Ag, Offering Lunch, Student Mia, Student Ben)> SchoolAsync()
    {
        var schoolClass = await Data.AddSchoolClassAsync(new SchoolClass { Name = "3a" });
        var ag = await Data.AddOfferingAsync(new Offering { Acronym = "FB", Name = "Fußball", Day = Day.MONDAY, OfferingType = OfferingType.AG, IsPublic = true, MaxParticipants = 2 });
        var lunch = await Data.AddOfferingAsync(new Offering { Acronym = "M", Name = "Mittagessen", Day = Day.MONDAY, OfferingType = OfferingType.LUNCH });
        var mia = await Data.AddStudentAsync(new Student { FirstName = "Mia", LastName = "Roth", SchoolClass = schoolClass, SchoolClassId = schoolClass.Id, Email = "Mama.Roth@Example.org; papa@example.org" });
        var ben = await Data.AddStudentAsync(new Student { FirstName = "Ben", LastName = "Ott", SchoolClass = schoolClass, SchoolClassId = schoolClass.Id });
        return (ag, lunch, mia, ben);
    }

    /// <summary>
    /// %AppData% and %LocalAppData% (on Linux XDG_CONFIG_HOME and XDG_DATA_HOME) point at a temp
    /// folder while the test runs, so the user's own evaluation licence files stay untouched.
    /// </summary>
    private void UseTempHome()
    {
        foreach (var variable in _savedHome.Keys)
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(_home, variable)).FullName);
    }

    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        _db.Dispose();
        foreach (var (variable, value) in _savedHome)
            Environment.SetEnvironmentVariable(variable, value);
        Directory.Delete(_home, true);
    }

    private sealed class Settings : IConfigurationService
    {
        public Settings(Configuration configuration) => Configuration = configuration;
        public event EventHandler? SharedSettingsChanged { add { } remove { } }
        public Configuration Configuration { get; }
        public void NotifySharedSettingsChanged() { }
        public void SaveConfiguration() { }
        public string GetConfigurationPath() => "";
        public Task InitializeSharedSettingsAsync(IServiceProvider rootProvider, ILogger? logger = null) => Task.CompletedTask;
        public void FlushPendingSharedSave() { }
    }
}
