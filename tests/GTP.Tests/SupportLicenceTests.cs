using System.Text.Json;
using GTP.Licence;
using GTP.Services;
using GTP.Utils;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Below LicenseKeyDialog: the key check of the dialog and of LicenceTester, and the 10-day
/// evaluation licence, whose files lie in the user's folders (moved to a temp folder here).
/// No key is made: only malformed keys are tried.
/// </summary>
[Collection("MachineFolders")]
public sealed class SupportLicenceTests
{
    // The dialog enables "Aktivieren" only when LicenceKeyReader reads the 128 or 160
    // characters (in groups of 5); LicenceTester reads only what LicenceKeyReader reads.
    [Theory]
    [InlineData('A', 128)]
    [InlineData('Z', 160)]
    [InlineData('0', 31)]
    public void MalformedKey_IsRefusedByBothReaders(char character, int length)
    {
        var key = string.Join("-", new string(character, length).Chunk(5).Select(c => new string(c)));

        Assert.Throws<InvalidLicenceException>(() => LicenceKeyReader.ReadKey(key));
        Assert.Throws<InvalidLicenceException>(() => LicenceReader.TestLicence(key));
    }

    // "Testlizenz starten" runs EvaluationLicenseService.CreateEvaluationLicense; the dialog
    // then hands on the key "EVALUATION_LICENSE", which LicenceTester reads as this trial.
    [Fact]
    public void EvaluationLicence_StartsOncePerMachine()
    {
        using var folders = new EvaluationFolders();
        var service = new EvaluationLicenseService(NullLogger<EvaluationLicenseService>.Instance);
        Assert.False(service.HasEvaluationLicenseBeenUsed());
        Assert.Null(LicenceTester.ReadLicence(LicenceTester.EvaluationLicenceKey, service));

        var trial = service.CreateEvaluationLicense();

        Assert.NotNull(trial);
        Assert.Matches(@"^Evaluierung - nicht zum Schulbetrieb freigegeben \([A-Z2-9]{8}\)$", trial.LicenceOwner);
        Assert.Equal(("Ganztagsplaner 2.0", "EVAL"), (trial.Product, trial.Version));
        Assert.InRange(trial.ValidUntil, DateTime.Now.AddDays(9.99), DateTime.Now.AddDays(10));
        Assert.Equal(trial.LicenceOwner, LicenceTester.ReadLicence(LicenceTester.EvaluationLicenceKey, service)?.LicenceOwner);
        // The whole days left, as the title and the reminders show them.
        Assert.Equal(9, service.GetRemainingDays());

        // A second trial is refused, also by a new service and after one of the two files is gone.
        Assert.Null(new EvaluationLicenseService(NullLogger<EvaluationLicenseService>.Instance).CreateEvaluationLicense());
        File.Delete(Path.Combine(folders.Local, ".validation", ".eval_token"));
        Assert.Null(service.GetEvaluationLicense());
        Assert.Null(service.CreateEvaluationLicense());
    }

    /// <summary>
    /// %AppData% and %LocalAppData% (on Linux XDG_CONFIG_HOME and XDG_DATA_HOME) point at a temp
    /// folder while the test runs, so the user's own evaluation licence files stay untouched.
    /// </summary>
    private sealed class EvaluationFolders : IDisposable
    {
        private readonly Dictionary<string, string?> _saved = new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" }
            .ToDictionary(v => v, Environment.GetEnvironmentVariable);
        private readonly string _root = Directory.CreateTempSubdirectory("gtp-tests-home-").FullName;

        public EvaluationFolders()
        {
            foreach (var variable in _saved.Keys)
                Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(_root, variable)).FullName);
        }

        public string Local => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ganztagsplaner");

        public void Dispose()
        {
            foreach (var (variable, value) in _saved)
                Environment.SetEnvironmentVariable(variable, value);
            Directory.Delete(_root, true);
        }
    }
}

/// <summary>
/// LicenseRenewalDialog orders or renews through LicenseRenewalService; the stand-in shop
/// keeps each order form and always refuses it.
/// </summary>
public sealed class SupportLicenceShopTests
{
    private static LicenseRenewalRequest Order(string institution, string email = "anna.berg@schule.example", string zipCode = "12345", string licenseType = "yearly") =>
        LicenseRenewalRequest.Create(licenseType, institution, "Anna", "Berg", email, "Bachweg 1", zipCode, "Musterort", " Bitte mit Rechnung ");

    private static async Task<List<Dictionary<string, string>>> OrdersOfAsync(string institution)
    {
        var folder = Path.Combine((await ServerStandIn.StartAsync()).DataFolder, "orders");
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder).Select(f => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f))!)
                .Where(o => o["institution"] == institution).ToList()
            : new();
    }

    // The About view checks the shop first (CheckInternetConnectionAsync), then the dialog
    // sends the form; a refused order is shown with the shop's message and the dialog stays open.
    [Fact]
    public async Task Order_ReachesTheShop_WhichRefusesIt()
    {
        await ServerStandIn.StartAsync();
        var service = new LicenseRenewalService();
        Assert.True(await service.CheckWebsiteAvailabilityAsync());

        var result = await service.SubmitRenewalRequestAsync(Order(" Grundschule Am Bach "));

        Assert.False(result.IsSuccess);
        Assert.Equal("Server-Fehler: Bestellungen werden von diesem Server nicht angenommen.", result.Message);
        var order = Assert.Single(await OrdersOfAsync("Grundschule Am Bach"));
        Assert.Equal(("order", "yearly", "Anna", "Berg", "12345", "Bitte mit Rechnung"),
            (order["form_type"], order["order_type"], order["firstname"], order["lastname"], order["zipcode"], order["message"]));
    }

    // A form with a mistake is answered by the service itself and never sent.
    [Theory]
    [InlineData("anna.berg@", "12345", "yearly", "Gültige E-Mail-Adresse ist erforderlich")]
    [InlineData("anna.berg@schule.example", "1234", "yearly", "Gültige 5-stellige deutsche Postleitzahl ist erforderlich")]
    [InlineData("anna.berg@schule.example", "12345", "monatlich", "Ungültiger Lizenztyp")]
    public async Task OrderWithAMistake_IsNotSent(string email, string zipCode, string licenseType, string message)
    {
        var result = await new LicenseRenewalService().SubmitRenewalRequestAsync(Order("Schule mit Tippfehler", email, zipCode, licenseType));

        Assert.Equal((false, message), (result.IsSuccess, result.Message));
        Assert.Empty(await OrdersOfAsync("Schule mit Tippfehler"));
    }
}
