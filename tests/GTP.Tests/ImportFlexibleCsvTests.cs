/*
 * Runs the flexible CSV import from file to database. FlexibleCsvParserService reads the file and
 * proposes a column mapping. FlexibleCsvImportViewModel holds that mapping, and Remap changes it
 * the way the dialog's column header does. The import result is then written through
 * ApplyPreviewAsync and read back through a freshly started proxy. Each field change is followed
 * by ColumnMappingChangedCommand, as in the dialog, before IsValid or ValidationMessage is read.
 * The two parser tests check delimiter, encoding and suggested fields, one for a comma-separated
 * UTF-8 file and one for a semicolon Windows-1252 file.
 */
using GTP.Models;
using GTP.Services;
using GTP.Types;
using GTP.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static GTP.Tests.ImportTestSupport;

namespace GTP.Tests;

/// <summary>
/// Any CSV file, read by FlexibleCsvParserService, mapped column by column in
/// FlexibleCsvImportViewModel (as FlexibleCsvImportDialog drives it), stored through the preview.
/// </summary>
public class ImportFlexibleCsvTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own database,
    /// released in Dispose.
    /// </summary>
    private readonly PersistenceTestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    private static FlexibleCsvImportViewModel Load(GTP.UI.Services.Proxy.IDataServiceProxy data, string file)
    {
        // NullLogger discards log output; LoadCsvFile parses the file, so the returned view model
        // already holds the suggested mapping.
        var vm = new FlexibleCsvImportViewModel(new FlexibleCsvParserService(), data, NullLogger<FlexibleCsvImportViewModel>.Instance);
        vm.LoadCsvFile(DataFile(file));
        return vm;
    }

    /// <summary>
    /// The dialog's column header changed: the mapping's field, then ColumnMappingChangedCommand.
    /// </summary>
    private static void Remap(FlexibleCsvImportViewModel vm, int column, CsvFieldType field)
    {
        // The mapping object itself is changed and then passed to the command, the same instance
        // the view model holds.
        var mapping = vm.Mapping.ColumnMappings[column];
        mapping.MappedField = field;
        vm.ColumnMappingChangedCommand.Execute(mapping);
    }

    [Fact]
    public async Task FlexibleCsv_ImportsWithTheUsersColumnMapping()
    {
        var data = await _db.StartAsync();
        var vm = Load(data, "flexibel.csv");

        // The parser suggests Ignore for column 2 and AdditionalInfo for column 4, so this gives
        // two columns the same field, which is invalid until column 4 is set back to Ignore.
        Remap(vm, 2, CsvFieldType.AdditionalInfo);
        Assert.False(vm.IsValid);
        Assert.Equal("Das Feld 'Zusatzinformationen' ist mehrfach zugeordnet.", vm.ValidationMessage);
        Remap(vm, 4, CsvFieldType.Ignore);
        Assert.True(vm.IsValid);

        // ExecuteImportAsync builds the children from the mapping as it stands now, so the extra
        // information comes from column 2.
        await ApplyPreviewAsync(data, await vm.ExecuteImportAsync(new NoProgress()));

        // A second StartAsync opens a new proxy on the same file, so the assertions see what was
        // stored.
        var reopened = await _db.StartAsync();
        Assert.Equal(new[] { "Jörg Müller 3a: Frau Meier", "Lea Schmidt 4b: Herr Kurz" },
            reopened.StudentsCollection.Select(s => $"{Describe(s)}: {s.AddInfo}").OrderBy(d => d));
        Assert.Equal(new[] { "3a", "4b" }, Classes(reopened));
    }

    /// <summary>
    /// Column 1 holds the first name and column 0 the last name, so unmapping either one names its
    /// own required field.
    /// </summary>
    [Theory]
    [InlineData(1, "Pflichtfeld 'Vorname' muss zugeordnet werden.")]
    [InlineData(0, "Pflichtfeld 'Nachname' muss zugeordnet werden.")]
    public async Task MappingWithoutANameColumn_IsRefused(int column, string message)
    {
        var vm = Load(await _db.StartAsync(), "flexibel.csv");

        Remap(vm, column, CsvFieldType.Ignore);

        Assert.Equal(message, vm.ValidationMessage);
        // The exception type is not fixed here; only the start of its message is checked.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => vm.ExecuteImportAsync(new NoProgress()));
        Assert.StartsWith("Das Mapping ist ungültig", ex.Message);
    }

    [Fact]
    public void FlexibleCsvParser_DetectsTheFormatAndSuggestsTheMapping()
    {
        var mapping = new FlexibleCsvParserService().ParseCsvFile(DataFile("flexibel.csv"));

        Assert.Equal(",", mapping.Delimiter);
        Assert.Equal("UTF-8", mapping.EncodingName);
        Assert.Equal(new[] { CsvFieldType.LastName, CsvFieldType.FirstName, CsvFieldType.Ignore, CsvFieldType.Class, CsvFieldType.AdditionalInfo },
            mapping.ColumnMappings.Select(m => m.MappedField));
        // The header row is not counted: the file has two data rows.
        Assert.Equal(2, mapping.AllRows.Count);
        // The value contains the comma delimiter and still arrives as a single field.
        Assert.Equal("Allergie: Nüsse, Milch", mapping.AllRows[0][4]);
        Assert.Equal(new[] { "Jörg", "Lea" }, mapping.ColumnMappings[1].SampleValues);
        Assert.True(mapping.IsValid(out _));
    }

    [Fact]
    public void FlexibleCsvParser_ReadsSemicolonWindowsFiles()
    {
        var mapping = new FlexibleCsvParserService().ParseCsvFile(DataFile("schoolsh.csv"));

        Assert.Equal(";", mapping.Delimiter);
        Assert.Equal("Windows-1252", mapping.EncodingName);
        Assert.Equal("Müller", mapping.AllRows[0][0]);
        Assert.Equal(CsvFieldType.Email, mapping.ColumnMappings[4].MappedField);
        Assert.Equal(CsvFieldType.Ignore, mapping.ColumnMappings[5].MappedField);
    }
}
