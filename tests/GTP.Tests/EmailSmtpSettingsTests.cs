/*
 * Checks that SMTP values entered on an AdministrationViewModel reach the shared database with the
 * password stored only in encrypted form. A second ConfigurationService opened on the same
 * database must read those values back and log in to the SMTP sink with them. A test mail then has
 * to arrive with the configured sender. Because ConfigurationService writes a settings file in the
 * machine's data folder, the constructor keeps that file's content and Dispose puts it back.
 */
using GTP.Config;
using GTP.Services;
using GTP.Utils;
using GTP.ViewModels;
using GTPPersistence.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// The SMTP fields of the administration tab, shared through the database, then the
/// connection test and the test mail against the stand-in's SMTP sink. ConfigurationService keeps
/// gtp-settings.json in the machine's data folder; the file is put back afterwards.
/// </summary>
[Collection("MachineFolders")]
public class EmailSmtpSettingsTests : IDisposable
{
    /// <summary>
    /// The path is the same for every class on this machine, which is why the class sits in the
    /// MachineFolders collection: xUnit runs the classes of one collection one after another, so
    /// they don't touch this file at the same time.
    /// </summary>
    private readonly string _settingsFile = Path.Combine(DirectoryHelper.DataDirectory(), "gtp-settings.json");
    private readonly string? _savedSettings;

    public EmailSmtpSettingsTests()
    {
        // Null records that no file existed, so Dispose deletes the file the test created instead
        // of writing old content back.
        _savedSettings = File.Exists(_settingsFile) ? File.ReadAllText(_settingsFile) : null;
    }

    public void Dispose()
    {
        if (_savedSettings != null)
            File.WriteAllText(_settingsFile, _savedSettings);
        else
            File.Delete(_settingsFile);
    }

    [Fact]
    public async Task SmtpSettingsSharedThroughTheDatabase_ConnectionTestAndTestMail()
    {
        var sink = await ServerStandIn.StartAsync();
        using var db = new PersistenceTestDatabase();
        var provider = await db.StartProviderAsync();
        var settings = new ConfigurationService();
        await settings.InitializeSharedSettingsAsync(provider);
        var emailService = new EmailService(settings.Configuration, NullLogger<EmailService>.Instance);
        var admin = new AdministrationViewModel(settings, emailService, new OfferingTypeLabelService(NullLogger<OfferingTypeLabelService>.Instance),
            NullLogger<AdministrationViewModel>.Instance, provider);

        admin.SmtpServer = "127.0.0.1";
        admin.SmtpPort = sink.SmtpPort;
        admin.SmtpUseSsl = false;
        admin.SmtpUsername = "sekretariat-smtp";
        admin.SmtpPassword = "Geheim-Smtp";
        admin.SmtpFromEmail = "ganztag@schule.example";
        admin.SmtpDelayBetweenEmails = 250;
        // Writes out any pending shared save, so the repository read below sees the values set on
        // the view model.
        settings.FlushPendingSharedSave();

        using (var scope = provider.CreateScope())
        {
            var stored = (await scope.ServiceProvider.GetRequiredService<AppSettingsRepository>().GetSingletonAsync())!.SmtpPassword;
            // The stored password must carry the enc: prefix and must not contain the plain text,
            // so only the encrypted form reaches the database.
            Assert.StartsWith("enc:", stored);
            Assert.DoesNotContain("Geheim-Smtp", stored);
        }

        // A second workstation on the same database tests the connection with what it reads.
        var other = new ConfigurationService();
        // A fresh provider on the same database, so the values this workstation uses can only come
        // from what was stored there, including the password it must decrypt.
        await other.InitializeSharedSettingsAsync(await db.StartProviderAsync());
        Assert.Equal(250, other.Configuration.SmtpDelayBetweenEmails);
        Assert.Equal((true, "Verbindung erfolgreich hergestellt und authentifiziert!"),
            await new EmailService(other.Configuration, NullLogger<EmailService>.Instance).TestSmtpConnectionAsync());
        // The sink records each login as a user and password pair, so this shows the second
        // workstation decrypted the stored password correctly.
        Assert.Contains(("sekretariat-smtp", "Geheim-Smtp"), sink.SmtpLogins);

        // SendTestEmailCommand
        admin.TestEmailRecipient = "admin-smtp@schule.example";
        // Sent through the first workstation's EmailService to the address set on the view model;
        // the checks below expect the fixed test subject and the configured from address.
        Assert.Equal((true, "Test-E-Mail erfolgreich gesendet!"), await emailService.SendTestEmailAsync(admin.TestEmailRecipient));
        var mail = Assert.Single(EmailTests.MailsTo(sink, "admin-smtp@schule.example"));
        Assert.Equal("[TEST] E-Mail-Konfiguration Ganztagsplaner", mail.Subject);
        Assert.Equal("ganztag@schule.example", mail.From.Mailboxes.Single().Address);
    }
}
