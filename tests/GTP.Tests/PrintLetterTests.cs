/*
 * The tests render each printer's output to a PDF with PrintedPdf and check the page count and the
 * text on chosen pages. Students and offerings come from PrintData's factory methods, imported
 * statically. The registration-letter test instead stores children in a temp database and lets
 * StudentCodeManagementService create missing codes before printing. The parent-document test
 * compares the combined bundle with the page counts of its three printers rendered one by one.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Printer;
using GTP.Services.OnlineParentApp;
using GTP.Types;
using GTP.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static GTP.Tests.PrintData;

namespace GTP.Tests;

/// <summary>
/// Letters and cards for parents: parent letters (StudentView.OfferingListAndLetterPrints, the Vorlagen preview),
/// online-registration letters with their codes (StudentView.CodeAndBusPrints, the Online-Anmeldung tab),
/// daily-choice QR cards and the parent-document bundle (StudentView.7).
/// </summary>
public class PrintLetterTests
{
    /// <summary>
    /// Shared class with Id 1, reused by every test that prints one class.
    /// </summary>
    private static readonly SchoolClass C4a = new() { Id = 1, Name = "4a" };

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ParentLetters_OnePagePerChild_WithTemplateAndWeeklyOfferings(bool tableFormat)
    {
        // StudentView.OfferingListAndLetterPrints by class (sortByName false); the Vorlagen preview prints the same printer
        // with one sample child.
        var config = new Configuration { UseTableFormatInLetter = tableFormat, ShowOfferingRooms = true };
        // The heading carries Markdown-style bold and a [Vorname] placeholder; the page must show
        // the first name and neither marker.
        config.LetterToParentsHeading = "Ganztag für **[Vorname]**";
        var lunch = Offering("M1", Day.MONDAY, OfferingType.LUNCH, "Mittagessen");
        lunch.Room = "Mensa";
        // Ben (10b) is listed first, so Anna appearing on page 0 shows that the printer reorders
        // by class.
        var students = new[]
        {
            Student("Ben", "Schulz", new SchoolClass { Id = 2, Name = "10b" }),
            Student("Anna", "Becker", C4a, lunch, Offering("FB", Day.THURSDAY, OfferingType.AG, "Fussball")),
        };

        var pdf = PrintedPdf.Render(new LetterToParentsPrinter(config, students, "Testschule", false).Print(GTPOrientation.PORTRAIT));

        Assert.Equal(2, pdf.Pages.Count);
        // Classes in number order: 4a before 10b.
        pdf.Page(0).Shows("Ganztag für Anna", "Anna Becker (4a)", "Fussball", "Mit freundlichen Grüßen");
        // Table format prints uppercase day headers and "name (room)" entries; list format prints
        // "day name - room" lines.
        pdf.Page(0).Shows(tableFormat ? new[] { "MONTAG DONNERSTAG", "Mittagessen (Mensa)" } : new[] { "Montag Mittagessen - Mensa", "Donnerstag" });
        pdf.Page(0).ShowsNot("**", "[Vorname]");
        // A child without bookings still gets a page, with a notice in place of offerings.
        pdf.Page(1).Shows("Ganztag für Ben", "Keine Ganztagsangebote gebucht.");
    }

    [Fact]
    public async Task RegistrationLetters_PrintTheCodesTheDatabaseKeeps()
    {
        // StudentView.CodeAndBusPrints / Online-Anmeldung tab: missing codes are made and saved first, then the
        // letter printer gets the chosen students (sorted by class, last and first name).
        using var db = new PersistenceTestDatabase();
        var provider = await db.StartProviderAsync();
        var dataService = provider.GetRequiredService<IDataService>();
        await dataService.InitialLoadAsync();
        var schoolClass = await dataService.AddSchoolClassAsync(new SchoolClass { Name = "4a" });
        // Ben already has a code; Anna has none, so exactly one code must be generated.
        await dataService.AddStudentsAsync(new[]
        {
            new Student { FirstName = "Ben", LastName = "Schulz", SchoolClass = schoolClass, SchoolClassId = schoolClass.Id, AddInfo = "", OnlineRegistrationCode = "ABCDE-FGHJK-LMNPQ-RSTUV" },
            new Student { FirstName = "Anna", LastName = "Becker", SchoolClass = schoolClass, SchoolClassId = schoolClass.Id, AddInfo = "" },
        });
        // The student collection the printer reads, on a connection over the same provider.
        var viewStudents = PersistenceTestDatabase.Connect(provider).StudentsCollection;
        var config = new Configuration { OnlineParentAppUrl = "https://eltern.example/online" };

        // Creates and stores codes for the children without one; the count of new codes is checked
        // below.
        var (generated, _) = await new StudentCodeManagementService(NullLogger<StudentCodeManagementService>.Instance, null)
            .EnsureAllStudentsHaveCodesAsync(dataService);
        // Sorted like the view, by class, then last name, then first name, so Becker is printed
        // before Schulz.
        var studentsToPrint = viewStudents.OrderBy(s => s.SchoolClass?.Name ?? "").ThenBy(s => s.LastName ?? "").ThenBy(s => s.FirstName ?? "").ToList();
        var printer = new OnlineRegistrationLetterPrinter(config, studentsToPrint, "Testschule",
            new QRCodeService(NullLogger<QRCodeService>.Instance), NullLogger<OnlineRegistrationLetterPrinter>.Instance);
        var pdf = PrintedPdf.Render(printer.Print(GTPOrientation.PORTRAIT));
        // Cleanup is called once the PDF has been rendered.
        printer.Cleanup();

        Assert.Equal(1, generated);
        var saved = (await db.StartAsync()).StudentsCollection.ToDictionary(s => s.LastName, s => s.OnlineRegistrationCode);
        Assert.Equal("ABCDE-FGHJK-LMNPQ-RSTUV", saved["Schulz"]);
        // Anna's stored code is a newly generated one in valid format, while Ben's existing code
        // is untouched.
        Assert.True(StudentCodeGenerator.IsValidCode(saved["Becker"]));
        Assert.Equal(2, pdf.Pages.Count);
        // The URL shown ends with a slash although the configured one does not.
        pdf.Page(0).Shows("Online-Anmeldung Ganztagsangebot", "Ihr Kind Anna Becker (4a)", "https://eltern.example/online/", saved["Becker"]);
        pdf.Page(1).Shows("Ben Schulz (4a)", saved["Schulz"]);
    }

    [Fact]
    public void RegistrationLetter_ChildWithoutCode_GetsAnUnguessableCode_KeepsAnExistingOne()
    {
        var withCode = Student("Ben", "Schulz", C4a);
        withCode.OnlineRegistrationCode = "ABCDE-FGHJK-LMNPQ-RSTUV";
        var withoutCode = Student("Anna", "Becker", C4a);

        // No database here: the printer itself must give the child without a code one.
        var printer = new OnlineRegistrationLetterPrinter(new Configuration(), new[] { withCode, withoutCode }, "Testschule",
            new QRCodeService(NullLogger<QRCodeService>.Instance), NullLogger<OnlineRegistrationLetterPrinter>.Instance);
        var pdf = PrintedPdf.Render(printer.Print(GTPOrientation.PORTRAIT));
        printer.Cleanup();

        Assert.Equal("ABCDE-FGHJK-LMNPQ-RSTUV", withCode.OnlineRegistrationCode);
        Assert.True(StudentCodeGenerator.IsValidCode(withoutCode.OnlineRegistrationCode));
        // The new code must not equal the deterministic code derived from the child's Id and
        // school name.
        Assert.NotEqual(StudentCodeGenerator.GenerateDeterministicCode(withoutCode.Id, "Testschule"), withoutCode.OnlineRegistrationCode);
        Assert.NotEqual(withCode.OnlineRegistrationCode, withoutCode.OnlineRegistrationCode);
        // Anna was passed second, so her letter, with the generated code, is page 1.
        pdf.Page(1).Shows(withoutCode.OnlineRegistrationCode);
    }

    [Fact]
    public void DailyChoiceCards_EightPerPage_EveryChildGetsACode()
    {
        // StudentView.CodeAndBusPrints: the chosen students after their codes were ensured; one still without.
        var students = Enumerable.Range(1, 9).Select(i => Student("Kind" + i, "Nachname" + i, C4a)).ToList();
        // Gives every child a fresh random code, then clears the ninth to test the printer's own
        // fallback.
        students.ForEach(s => s.OnlineRegistrationCode = StudentCodeGenerator.GenerateSecureRandomCode());
        students[8].OnlineRegistrationCode = null;

        var printer = new DailySelectionQrCardPrinter(new Configuration(), students, "Testschule",
            new QRCodeService(NullLogger<QRCodeService>.Instance), NullLogger<DailySelectionQrCardPrinter>.Instance);
        var pdf = PrintedPdf.Render(printer.Print(GTPOrientation.PORTRAIT));
        printer.Cleanup();

        // Nine cards at eight per page need two pages, with the ninth alone on page 1.
        Assert.Equal(2, pdf.Pages.Count);
        pdf.Page(0).Shows("Kind1 Nachname1", "Klasse 4a", "Kind8 Nachname8");
        pdf.Page(1).Shows("Kind9 Nachname9");
        Assert.True(StudentCodeGenerator.IsValidCode(students[8].OnlineRegistrationCode));
        // All nine codes, including the one the printer created, are different.
        Assert.Equal(9, students.Select(s => s.OnlineRegistrationCode).Distinct().Count());
    }

    [Fact]
    public void ParentDocumentBundle_ConsentRevocationPrivacy_WithTheSchoolData()
    {
        // StudentView.7: checked for missing school data first, then built in the background.
        var config = CompleteSchool();
        // The check the view runs first: a complete school has no missing fields.
        Assert.Empty(new SchoolInfoTemplateService(config).GetMissingRequiredFields());

        var bundle = PrintedPdf.Read(ParentDocumentPdfBuilder.BuildCombinedPdf(config, "Testschule"));

        var templates = new SchoolInfoTemplateService(config);
        // Each part is printed on its own to learn its page count, so the bundle's section starts
        // can be computed.
        var parts = new AbstractParentDocumentPrinter[]
        {
            new ParentConsentFormPrinter(config, "Testschule", templates),
            new ConsentRevocationNoticePrinter(config, "Testschule", templates),
            new ParentPrivacyNoticePrinter(config, "Testschule", templates),
        }.Select(p => PrintedPdf.Render(p.Print(GTPOrientation.PORTRAIT)).Pages.Count).ToList();
        Assert.Equal(parts.Sum(), bundle.Pages.Count);
        bundle.Page(0).Shows("Grundschule Am Bach", "Bachweg 1, 12345 Musterstadt", "Einwilligung");
        // Page offsets from the counts: the revocation notice starts after the consent form, and
        // the privacy notice after both.
        bundle.Page(parts[0]).Shows("Widerruf");
        bundle.Page(parts[0] + parts[1]).Shows("Art. 13");
        bundle.Shows("Frau Datenschutz", "Landesamt für Datenschutz", "Lizensiert für Testschule");
        // The school placeholders must all have been replaced.
        bundle.ShowsNot("[SCHULNAME]", "[ANSCHRIFT SCHULE]");
    }

    [Fact]
    public void ParentDocuments_MissingSchoolData_AreNamedBeforeSending()
    {
        var config = CompleteSchool();
        // A whitespace-only phone counts as missing, just like the null supervisory authority.
        config.SchoolInfo.Phone = " ";
        config.SchoolInfo.SupervisoryAuthority = null;

        Assert.Equal(new[] { "Telefon", "Zuständige Landesdatenschutzbehörde" }, new SchoolInfoTemplateService(config).GetMissingRequiredFields());
        // A default Configuration lacks all ten required fields.
        Assert.Equal(10, new SchoolInfoTemplateService(new Configuration()).GetMissingRequiredFields().Count);
    }

    /// <summary>
    /// Fills every field the template service requires, as the empty missing-field list above
    /// proves.
    /// </summary>
    private static Configuration CompleteSchool() => new()
    {
        LicenceOwner = "Grundschule Am Bach",
        SchoolInfo = new SchoolInfo
        {
            Address = "Bachweg 1, 12345 Musterstadt", Phone = "01234 5678", Email = "info@schule.example",
            HeadOfSchool = "Frau Leitung", FederalState = "Hessen", SchoolYear = "2025/26",
            DataProtectionOfficer = "Frau Datenschutz", DataProtectionOfficerContact = "dsb@schule.example",
            SupervisoryAuthority = "Landesamt für Datenschutz", SupervisoryAuthorityAddress = "Amtsweg 2, 65000 Landeshauptstadt",
        },
    };
}
