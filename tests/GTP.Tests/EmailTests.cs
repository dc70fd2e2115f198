/*
 * Sends each kind of parent mail through EmailService to the SMTP sink started by ServerStandIn,
 * then loads the .eml files the sink stores and checks recipients, subject, HTML body and
 * attachments. Every test builds its Configuration with SmtpSettings and uses addresses under its
 * own random domain, so MailsTo can pick out its mails from a folder shared with other tests.
 * Further tests cover test mode, which redirects each mail to the BCC address with a banner,
 * children whose address field is unusable, and an unconfigured or unreachable server, where
 * failures come back as results instead of exceptions.
 */
using System.Net;
using System.Net.Sockets;
using GTP.Config;
using GTP.Entities;
using GTP.Printer;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Stubs.Server;
using GTP.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using QRCoder;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// The parent mails sent through EmailService to the stand-in's SMTP sink, read back from the
/// stored .eml files. The sending loops sit in the dialogs' code-behind (SendEmailPreviewDialog,
/// SendOnlineCodesEmailDialog, SendParentDocumentsEmailDialog, the two preview dialogs) and in
/// CancellationNoticeViewModel, whose constructor needs WPF; each test calls EmailService with the
/// arguments its loop passes. The loops attach PDFs from the printers, which read WPF colours
/// from Configuration, so the tests attach the small Data/Email/Brief.pdf instead.
/// </summary>
public class EmailTests
{
    /// <summary>
    /// Read once for the whole class; attachments are compared with these bytes one for one after
    /// decoding.
    /// </summary>
    private static readonly byte[] Pdf = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "Email", "Brief.pdf"));

    // Every test has its own addresses, so its mails are told apart in the shared sink.
    private readonly string _domain = Guid.NewGuid().ToString("N")[..8] + ".example";

    /// <summary>
    /// A Wednesday AG with room and both times set, so letters and cancellation notices have every
    /// field they print.
    /// </summary>
    private static readonly Offering Soccer = new()
    {
        Id = 7, Acronym = "FB", Name = "Fußball-AG", Day = Day.WEDNESDAY, OfferingType = OfferingType.AG,
        Room = "Sporthalle", StartTime = "13:30", EndTime = "15:00"
    };

    private string Address(string name) => $"{name}@{_domain}";

    /// <summary>
    /// Every child gets the same id, name, class 3a and one booking of Soccer; only the address
    /// field changes between tests.
    /// </summary>
    private Student Child(string email)
    {
        var child = new Student { Id = 3, FirstName = "Anna", LastName = "Muster", Email = email, SchoolClass = new SchoolClass { Id = 1, Name = "3a" } };
        child.Participations.Add(new Participation { Student = child, Offering = Soccer, OfferingId = Soccer.Id });
        return child;
    }

    /// <summary>
    /// Points at the sink on loopback without SSL and sets the password directly through
    /// SmtpPasswordDecrypted; LicenceOwner is the school name that appears in the online
    /// registration subject.
    /// </summary>
    internal static Configuration SmtpSettings(StandIn sink) => new()
    {
        SmtpServer = "127.0.0.1",
        SmtpPort = sink.SmtpPort,
        SmtpUseSsl = false,
        SmtpUsername = "sekretariat",
        SmtpPasswordDecrypted = "geheim",
        SmtpFromEmail = "ganztag@schule.example",
        SmtpFromName = "Ganztag Am Park",
        LicenceOwner = "Grundschule Am Park",
    };

    private static EmailService Service(Configuration configuration) => new(configuration, NullLogger<EmailService>.Instance);

    /// <summary>
    /// Loads every stored mail in the sink folder and keeps those that list the address among their
    /// To mailboxes; files that could not be loaded come back null and are dropped here.
    /// </summary>
    internal static List<MimeMessage> MailsTo(StandIn sink, string address)
        => Directory.GetFiles(sink.MailFolder, "*.eml")
            .Select(Load)
            .Where(m => m != null && m.To.Mailboxes.Any(b => b.Address == address))
            .ToList()!;

    /// <summary>
    /// Returns null instead of throwing when a file can't be read, so a half-written mail from a
    /// concurrent test doesn't fail this one.
    /// </summary>
    private static MimeMessage? Load(string file)
    {
        try
        {
            return MimeMessage.Load(file);
        }
        catch (IOException)
        {
            return null; // another test's mail still being written
        }
    }

    /// <summary>
    /// Decodes the part's transfer encoding back to the raw bytes; the cast expects each attachment
    /// to be a MimePart.
    /// </summary>
    private static byte[] Content(MimeEntity attachment)
    {
        using var stream = new MemoryStream();
        ((MimePart)attachment).Content.DecodeTo(stream);
        return stream.ToArray();
    }

    [Fact]
    public async Task ParentLetter_OneMailPerChildToEachParent_WithItsPdf()
    {
        var sink = await ServerStandIn.StartAsync();
        var config = SmtpSettings(sink);
        config.LetterToParentsHeading = "Ganztag für [Vorname]";
        config.LetterToParentsText = "Liebe Eltern von **[Vorname] [Nachname]** ([Klasse]),";
        // The field holds two distinct addresses, a token without @ and a duplicate; the checks
        // below expect one mail addressed to both parents, so the invalid token is skipped and the
        // duplicate is not mailed twice.
        var anna = Child($"{Address("mama")}; {Address("papa")}; kein-at; {Address("mama")}");
        // Ben has no participations and no class, which the body answers with the no-bookings
        // line.
        var ben = new Student { Id = 4, FirstName = "Ben", LastName = "Berg", Email = Address("berg") };
        var service = Service(config);

        // SendEmailPreviewDialog.PerformEmailSending: one letter PDF per child.
        foreach (var child in new[] { anna, ben })
        {
            // One call per child, each with its own PDF name built from first and last name.
            var result = await service.SendParentLetterAsync(child, Pdf, $"Elternbrief_{child.FirstName}_{child.LastName}.pdf");
            Assert.True(result.Success, result.ErrorMessage);
        }

        // Single also shows that the repeated address did not produce a second mail.
        var mail = Assert.Single(MailsTo(sink, Address("mama")));
        Assert.Equal(new[] { Address("mama"), Address("papa") }, mail.To.Mailboxes.Select(m => m.Address));
        Assert.Equal("ganztag@schule.example", mail.From.Mailboxes.Single().Address);
        // [Vorname] in the heading becomes the first name; in the text, ** turns into strong, and
        // [Nachname] and [Klasse] are filled from the child and its class.
        Assert.Equal("Ganztag für Anna", mail.Subject);
        Assert.Contains("Liebe Eltern von <strong>Anna Muster</strong> (3a),", mail.HtmlBody);
        // The booking list shows the day in capitals, the offering's name in bold and its room in
        // parentheses.
        Assert.Contains("MITTWOCH", mail.HtmlBody);
        Assert.Contains("<strong>Fußball-AG</strong>", mail.HtmlBody);
        Assert.Contains("(Sporthalle)", mail.HtmlBody);
        var pdf = Assert.Single(mail.Attachments);
        Assert.Equal("Elternbrief_Anna_Muster.pdf", pdf.ContentDisposition.FileName);
        Assert.Equal(Pdf, Content(pdf));

        var benMail = Assert.Single(MailsTo(sink, Address("berg")));
        Assert.Contains("Keine Ganztagsangebote gebucht.", benMail.HtmlBody);
        Assert.Equal("Elternbrief_Ben_Berg.pdf", Assert.Single(benMail.Attachments).ContentDisposition.FileName);
    }

    [Fact]
    public async Task OnlineCodes_TheStoredCodeIsMailedWithLinkQrAndLetter()
    {
        var sink = await ServerStandIn.StartAsync();
        using var db = new PersistenceTestDatabase();
        var provider = await db.StartProviderAsync();
        var dataService = provider.GetRequiredService<IDataService>();
        await dataService.InitialLoadAsync();
        await PersistenceTestDatabase.Connect(provider).AddStudentAsync(new Student { FirstName = "Anna", LastName = "Muster", Email = Address("mama") });

        // StudentView.SendOnlineRegistrationEmails gives every child a code before the dialog opens.
        await new StudentCodeManagementService(NullLogger<StudentCodeManagementService>.Instance, null!).EnsureAllStudentsHaveCodesAsync(dataService);
        var child = Assert.Single(dataService.StudentsCollection);
        var code = child.OnlineRegistrationCode;
        Assert.True(StudentCodeGenerator.IsValidCode(code));
        // A fresh load from the database must show the same code, so the code was saved and not
        // only set in memory.
        Assert.Equal(code, Assert.Single((await db.StartAsync()).StudentsCollection).OnlineRegistrationCode);

        // SendOnlineCodesEmailDialog.PerformEmailSending; QRCodeService draws with System.Drawing
        // (Windows only), so the same PNG of the link comes from QRCoder's PngByteQRCode here.
        var config = SmtpSettings(sink);
        config.OnlineParentAppUrl = sink.ParentPortalUrl;
        // The trailing slash gives the registration page link; the direct link adds the angebote
        // path with the code as a query parameter.
        var baseUrl = config.OnlineParentAppUrl + "/";
        var link = $"{baseUrl}angebote?code={code}";
        // Error correction level Q at 10 pixels per module; the base64 PNG is embedded in the body
        // as a data URI, which is checked below.
        var qr = Convert.ToBase64String(new PngByteQRCode(new QRCodeGenerator().CreateQrCode(link, QRCodeGenerator.ECCLevel.Q)).GetGraphic(10));
        var result = await Service(config).SendOnlineRegistrationAsync(child, code, link, Pdf, "Online-Anmeldung_Anna_Muster.pdf", qr, baseUrl);

        Assert.True(result.Success, result.ErrorMessage);
        var mail = Assert.Single(MailsTo(sink, Address("mama")));
        Assert.Equal("Online-Anmeldung Ganztagsangebot – Grundschule Am Park", mail.Subject);
        Assert.Contains("für Ihr Kind Anna Muster", mail.HtmlBody);
        // The body links both to the registration page and to the direct link, and shows the code
        // inside a code element.
        Assert.Contains($"<a href='{baseUrl}'", mail.HtmlBody);
        Assert.Contains($">{code}</code>", mail.HtmlBody);
        Assert.Contains($"<a href='{link}'", mail.HtmlBody);
        Assert.Contains($"data:image/png;base64,{qr}", mail.HtmlBody);
        Assert.Equal("Online-Anmeldung_Anna_Muster.pdf", Assert.Single(mail.Attachments).ContentDisposition.FileName);
    }

    [Fact]
    public async Task ParentDocuments_TheBundleGoesToTheParents()
    {
        var sink = await ServerStandIn.StartAsync();
        var config = SmtpSettings(sink);
        // StudentView.SendParentDocumentsEmails stops while school data is missing.
        Assert.Contains("Anschrift der Schule", new SchoolInfoTemplateService(config).GetMissingRequiredFields());
        var service = Service(config);
        var child = Child(Address("mama"));
        const string subject = "Elterndokumente zur Online-Anmeldung Ganztagsangebote";
        const string body = "<div><p>Sehr geehrte Eltern von [Vorname] [Nachname],</p></div>";

        // An empty byte array counts as no attachment and is refused with an error result; only
        // one mail reaching the parent below confirms nothing was sent for it.
        Assert.Equal("Kein PDF-Anhang übergeben", (await service.SendPdfToParentAsync(child, subject, body, Array.Empty<byte>(), "Elterndokumente.pdf")).ErrorMessage);
        // SendParentDocumentsEmailDialog.PerformEmailSending
        var result = await service.SendPdfToParentAsync(child, subject, body, Pdf, "Elterndokumente.pdf");

        Assert.True(result.Success, result.ErrorMessage);
        var mail = Assert.Single(MailsTo(sink, Address("mama")));
        Assert.Equal(subject, mail.Subject);
        // The placeholders in the body passed in are filled from the child, as in the parent
        // letter.
        Assert.Contains("Sehr geehrte Eltern von Anna Muster,", mail.HtmlBody);
        var pdf = Assert.Single(mail.Attachments);
        Assert.Equal("Elterndokumente.pdf", pdf.ContentDisposition.FileName);
        Assert.Equal(Pdf, Content(pdf));
    }

    [Fact]
    public async Task CancellationNotice_NamesOfferingDayTimeRoomAndNote()
    {
        var sink = await ServerStandIn.StartAsync();

        // CancellationNoticeViewModel.SendAsync, once for each enrolled child.
        var result = await Service(SmtpSettings(sink)).SendCancellationNoticeAsync(Child(Address("mama")), Soccer, new DateTime(2026, 1, 14), "Bitte **früher** abholen.");

        Assert.True(result.Success, result.ErrorMessage);
        var mail = Assert.Single(MailsTo(sink, Address("mama")));
        // The subject is the offering name and the date; the body adds the weekday, the start and
        // end time, the room and the child with its class.
        Assert.Equal("Ausfall: Fußball-AG am 14.01.2026", mail.Subject);
        Assert.Contains("<strong>Mittwoch, 14.01.2026</strong>", mail.HtmlBody);
        Assert.Contains("Ihr Kind Anna Muster (3a)", mail.HtmlBody);
        Assert.Contains("Uhrzeit: 13:30 - 15:00 Uhr", mail.HtmlBody);
        Assert.Contains("Raum: Sporthalle", mail.HtmlBody);
        Assert.Contains("Bitte <strong>früher</strong> abholen.", mail.HtmlBody);
        // Unlike the other parent mails, the cancellation notice carries no attachment.
        Assert.Empty(mail.Attachments);
    }

    [Fact]
    public async Task ParentLetterPreview_TestMailGoesToTheBccAddressWithoutPdf()
    {
        var sink = await ServerStandIn.StartAsync();
        var config = SmtpSettings(sink);
        config.SmtpBccEmail = Address("test");
        // ParentLetterEmailPreviewDialog.SendTestEmailButton_Click: the sample child with the test address.
        var sample = new Student { Id = -1, FirstName = "Maxi", LastName = "Mustermann", Email = config.SmtpBccEmail, SchoolClass = new SchoolClass { Id = -1, Name = "4a" } };

        // Without a PDF the mail has no attachment, and with no letter heading configured the
        // default subject is used.
        var result = await Service(config).SendParentLetterAsync(sample, pdfAttachment: null);

        Assert.True(result.Success, result.ErrorMessage);
        var mail = Assert.Single(MailsTo(sink, Address("test")));
        Assert.Equal("Information Ganztagsangebot", mail.Subject);
        Assert.Contains("ihr Kind Maxi Mustermann (4a)", mail.HtmlBody);
        Assert.Empty(mail.Attachments);
    }

    [Fact]
    public async Task RegistrationLetterPreview_TestMailCarriesTheDemoCodeAndLink()
    {
        var sink = await ServerStandIn.StartAsync();
        var config = SmtpSettings(sink);
        config.SmtpBccEmail = Address("test");
        // OnlineParentAppUrl keeps its default here, so baseUrl is that default followed by a
        // slash.
        var baseUrl = config.OnlineParentAppUrl + "/";
        var sample = new Student { Id = -1, FirstName = "Maxi", LastName = "Mustermann", Email = config.SmtpBccEmail, SchoolClass = new SchoolClass { Id = -1, Name = "4a" } };

        // OnlineRegistrationEmailPreviewDialog.SendTestEmailButton_Click (no QR image where drawing fails).
        var result = await Service(config).SendOnlineRegistrationAsync(sample, "ABC-123-XYZ", $"{baseUrl}angebote?code=ABC-123-XYZ", qrCodeBase64: null, registrationBaseUrl: baseUrl);

        Assert.True(result.Success, result.ErrorMessage);
        var mail = Assert.Single(MailsTo(sink, Address("test")));
        Assert.Equal("Online-Anmeldung Ganztagsangebot – Grundschule Am Park", mail.Subject);
        Assert.Contains(">ABC-123-XYZ</code>", mail.HtmlBody);
        Assert.Contains("Direkt zur Anmeldung (Code bereits eingetragen):", mail.HtmlBody);
        Assert.DoesNotContain("data:image/png", mail.HtmlBody);
        Assert.Empty(mail.Attachments);
    }

    /// <summary>
    /// Each case runs one of the four sending methods with test mode on; each must deliver only to
    /// the BCC address, prefix the subject and name in the body the address it would have reached.
    /// </summary>
    [Theory]
    [InlineData("Elternbrief")]
    [InlineData("Online-Code")]
    [InlineData("Elterndokumente")]
    [InlineData("Ausfall")]
    public async Task TestMode_SendsOnlyToTheBccAddress_WithTheBanner(string letter)
    {
        var sink = await ServerStandIn.StartAsync();
        var config = SmtpSettings(sink);
        config.SmtpTestMode = true;
        config.SmtpBccEmail = Address("test");
        var service = Service(config);
        var child = Child(Address("mama"));

        var result = letter switch
        {
            "Elternbrief" => await service.SendParentLetterAsync(child, Pdf, "Elternbrief.pdf"),
            "Online-Code" => await service.SendOnlineRegistrationAsync(child, "ABC-123-XYZ", "https://portal.example/angebote?code=ABC-123-XYZ"),
            "Elterndokumente" => await service.SendPdfToParentAsync(child, "Elterndokumente", "<p>[Vorname]</p>", Pdf, "Elterndokumente.pdf"),
            _ => await service.SendCancellationNoticeAsync(child, Soccer, new DateTime(2026, 1, 14)),
        };

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Empty(MailsTo(sink, Address("mama")));
        var mail = Assert.Single(MailsTo(sink, Address("test")));
        // A single To mailbox shows the parent address was replaced, not merely joined by a copy.
        Assert.Equal(Address("test"), Assert.Single(mail.To.Mailboxes).Address);
        Assert.StartsWith("[TEST-MODUS] ", mail.Subject);
        Assert.Contains("<strong>TEST-MODUS AKTIV</strong>", mail.HtmlBody);
        Assert.Contains($"Diese E-Mail wäre an <strong>{Address("mama")}</strong> gegangen.", mail.HtmlBody);
    }

    /// <summary>
    /// A blank field and a field whose tokens all lack @ fail with different messages; either way
    /// the result reports failure instead of throwing.
    /// </summary>
    [Theory]
    [InlineData(" ", "Keine E-Mail-Adresse beim Schüler hinterlegt")]
    [InlineData("mama(at)example; papa", "Ungültige E-Mail-Adresse")]
    public async Task ChildWithoutUsableAddress_IsRefusedBeforeSending(string email, string error)
    {
        var sink = await ServerStandIn.StartAsync();

        var result = await Service(SmtpSettings(sink)).SendParentLetterAsync(Child(email), Pdf, "Elternbrief.pdf");

        Assert.False(result.Success);
        Assert.Equal(error, result.ErrorMessage);
    }

    [Fact]
    public async Task SmtpUnconfiguredOrUnreachable_IsReportedNotThrown()
    {
        var sink = await ServerStandIn.StartAsync();
        var unconfigured = Service(new Configuration());
        // StudentView's e-mail handlers open no dialog while this is false.
        Assert.False(unconfigured.IsConfigured());
        Assert.Equal((false, "SMTP ist nicht vollständig konfiguriert. Bitte überprüfen Sie die Einstellungen."), await unconfigured.TestSmtpConnectionAsync());

        var config = SmtpSettings(sink);
        // Port 0 lets the operating system pick a free port; stopping the listener leaves that
        // port closed, so connecting to it fails.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        config.SmtpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var unreachable = Service(config);

        var (connected, message) = await unreachable.TestSmtpConnectionAsync();
        Assert.False(connected);
        Assert.StartsWith("Verbindung fehlgeschlagen: ", message);
        // A failed send still reports the recipient address, so a caller can tell which parents
        // were not reached.
        var letter = await unreachable.SendParentLetterAsync(Child(Address("mama")), Pdf, "Elternbrief.pdf");
        Assert.False(letter.Success);
        Assert.Equal(Address("mama"), letter.RecipientEmail);
        // The recipient is checked before any connection: a blank one gives the no-recipient
        // message and text without @ the invalid-address one, although the server is unreachable.
        Assert.Equal((false, "Keine Empfänger-Adresse angegeben."), await unreachable.SendTestEmailAsync(" "));
        Assert.Equal((false, "Ungültige E-Mail-Adresse."), await unreachable.SendTestEmailAsync("admin-at-schule"));
    }
}
