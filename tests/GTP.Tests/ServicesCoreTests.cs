/*
 * Checks the import, export and password helpers directly on strings, bytes and a sample DBF file,
 * with no printing or server involved. Each test calls static helpers and compares exact results,
 * so the expected values spell out the format rules: prefixes, separators, encodings and how bad
 * input is handled.
 */
using System.Text;
using GTP.Helpers;
using GTP.Import;
using GTP.Utils;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Rules of the helpers behind the imports, exports and the stored passwords.
/// </summary>
public class ServicesCoreTests
{
    /// <summary>
    /// Sample files are read from the Data folder next to the test assembly, so they must be copied
    /// to the build output.
    /// </summary>
    private static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    [Fact]
    public void PasswordEncryption_RoundTripsAndHidesThePassword()
    {
        var stored = PasswordEncryption.EncryptPassword("Geheim-Passwört 1");

        // Stored values carry an "enc:" prefix. Two encryptions of the same text differ, yet both
        // decrypt back to it.
        Assert.StartsWith("enc:", stored);
        Assert.DoesNotContain("Geheim", stored);
        Assert.NotEqual(stored, PasswordEncryption.EncryptPassword("Geheim-Passwört 1"));
        Assert.Equal("Geheim-Passwört 1", PasswordEncryption.DecryptPassword(stored));
    }

    [Fact]
    public void PasswordEncryption_KeepsHandWrittenTextAndRejectsDamagedValues()
    {
        // Text without the prefix comes back unchanged. A prefixed value that is not Base64, or
        // that does not decrypt, gives an empty string, as does encrypting null.
        Assert.Equal("klartext", PasswordEncryption.DecryptPassword("klartext"));
        Assert.Equal("", PasswordEncryption.DecryptPassword("enc:kein-base64"));
        Assert.Equal("", PasswordEncryption.DecryptPassword("enc:" + Convert.ToBase64String(new byte[40])));
        Assert.Equal("", PasswordEncryption.EncryptPassword(null));
    }

    [Fact]
    public void ParseDBF_ReadsFieldsSkipsDeletedRecordsAndDecodesTheDosCodePage()
    {
        var table = ParseDBF.ReadDBF(DataFile("Import/schueler.dbf"));

        // Field names keep the file's order. The lookup by "name" works because DataTable column
        // names match without regard to case.
        Assert.Equal(new[] { "VORNAME", "NAME", "KLASSE" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        // Two rows remain once deleted records are skipped. The umlauts come out right only if the
        // DOS code page is decoded.
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal("Jörg", table.Rows[0]["VORNAME"]);
        Assert.Equal("Müller", table.Rows[0]["name"]);
        Assert.Equal("3a", table.Rows[0]["KLASSE"]);
        Assert.Equal("Özdemir", table.Rows[1]["NAME"]);
        Assert.Equal("", table.Rows[1]["KLASSE"]);
    }

    [Fact]
    public void DanisExporter_WritesTheDanisListBytes()
    {
        var bytes = DanisExporter.BuildCsvBytes(new[]
        {
            new DanisExporter.Row { ForeignKey = "7", FirstName = "Jörg", LastName = "Müller", ClassName = "3a", Email = "a@x.de; b@x.de",
                ClassTeacher1Acronym = "MEI", ClassTeacher1FirstName = "Eva", ClassTeacher1LastName = "Meier" },
            new DanisExporter.Row { ForeignKey = "8", FirstName = "Anna \"Anni\"", LastName = "Zu\nLang" }
        });

        // Last name comes before first name. "; " between addresses becomes ", ", a newline in a
        // name becomes a space, quotes stay unescaped, and missing fields stay empty.
        var expected = "SchuelerIdentNummer;SchuelerNachname;SchuelerRufname;GruppeBezeichnung;SchuelerEMail;" +
                       "Klassenlehrer1Kuerzel;Klassenlehrer1Vorname;Klassenlehrer1Nachname\r\n" +
                       "7;Müller;Jörg;3a;a@x.de, b@x.de;MEI;Eva;Meier\r\n" +
                       "8;Zu Lang;Anna \"Anni\";;;;;\r\n";
        // The output starts with the UTF-8 byte order mark, followed by semicolon-separated lines
        // ending in CRLF.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        Assert.Equal(expected, Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
    }

    [Fact]
    public void DanisExporter_SplitsTeacherNames()
    {
        // Accepts both "Last, First" and "First ... Last". A blank name gives an empty first name
        // and the acronym as last name.
        DanisExporter.SplitTeacherName("Meier, Eva Maria", "MEI", out var first, out var last);
        Assert.Equal(("Eva Maria", "Meier"), (first, last));

        DanisExporter.SplitTeacherName("Eva Maria Meier", "MEI", out first, out last);
        Assert.Equal(("Eva Maria", "Meier"), (first, last));

        DanisExporter.SplitTeacherName("  ", "MEI", out first, out last);
        Assert.Equal(("", "MEI"), (first, last));
    }

    [Fact]
    public void DanisEmailColumns_JoinsEveryMailColumnOnce()
    {
        var headers = new[] { "SchülerNachname", "Erz1 E-Mail", "Telefon", "SchuelerEMail" };
        var columns = new[] { "Müller", "eltern@x.de", "0123@4", "Eltern@x.de; kind@x.de" };

        // Header matching ignores quotes and hyphens and treats ü like ue.
        Assert.Equal(DanisEmailColumns.NormalizeHeader("SchuelerNachname"), DanisEmailColumns.NormalizeHeader("\"Schüler-Nachname\""));
        // Only mail columns are read, so the phone value containing "@" is skipped. Addresses are
        // split, deduplicated without regard to case keeping the first spelling, and joined with
        // "; ".
        Assert.Equal("eltern@x.de; kind@x.de", DanisEmailColumns.CollectJoined(headers, columns));
    }

    [Fact]
    public void ParentEmailHelper_SplitsChecksAndPicksAddresses()
    {
        const string field = " mama@x.de ; kein-adresse, papa@x.de;MAMA@x.de ";

        // Parse splits on ";" and ",", trims, and keeps invalid and duplicate entries. ParseValid
        // drops invalid entries and case-insensitive duplicates. Primary returns the first valid
        // address, and null gives an empty list.
        Assert.Equal(new[] { "mama@x.de", "kein-adresse", "papa@x.de", "MAMA@x.de" }, ParentEmailHelper.Parse(field));
        Assert.Equal(new[] { "mama@x.de", "papa@x.de" }, ParentEmailHelper.ParseValid(field));
        Assert.Equal("mama@x.de", ParentEmailHelper.Primary(field));
        Assert.False(ParentEmailHelper.HasAnyValid("kein-adresse; auch@nicht"));
        Assert.Empty(ParentEmailHelper.Parse(null));
    }
}
