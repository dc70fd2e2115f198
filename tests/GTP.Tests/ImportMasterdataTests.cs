/*
 * Round-trips the Excel templates for master data. ImportMasterdataService writes the teacher and
 * class templates and reads them back into MasterdataImportResult rows.
 * ApplyMasterdataPreviewAsync then stores the rows that are not duplicates. Class rows find their
 * teacher by name among the teachers already stored when the file is read. The teachers therefore
 * have to be stored before the classes are read; a class file read on its own gets a warning and
 * no teacher. Reading one template with the other template's import is refused, and the message
 * names the header that was expected.
 */
using GTP.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static GTP.Tests.ImportTestSupport;

namespace GTP.Tests;

/// <summary>
/// The Excel templates of the teacher and class tabs, read back by ImportMasterdataService and
/// stored as the master-data preview stores them. (The offering template and import name the
/// offering types through OfferingType.GetDescription, which asks the running WPF App for the
/// school's labels, so they do not run here.)
/// </summary>
public class ImportMasterdataTests : IDisposable
{
    private readonly PersistenceTestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Templates are written into the database's folder, under the name given.
    /// </summary>
    private string File(string name) => Path.Combine(_db.Folder, name);

    [Fact]
    public async Task ExcelTemplates_ReadBackAsTeachersAndClasses()
    {
        var data = await _db.StartAsync();
        var service = new ImportMasterdataService(data, NullLogger<ImportMasterdataService>.Instance);
        service.CreateTeachersTemplate(File("Lehrkräfte.xlsx"));
        service.CreateSchoolClassesTemplate(File("Klassen.xlsx"));

        // Teachers are stored before the class file is read, so the class rows can find their
        // teachers.
        await ApplyMasterdataPreviewAsync(data, await service.ImportTeachersFromExcelAsync(File("Lehrkräfte.xlsx")));
        await ApplyMasterdataPreviewAsync(data, await service.ImportSchoolClassesFromExcelAsync(File("Klassen.xlsx")));
        // Read again after storing, both template teachers already exist: 0 valid rows and 2
        // duplicates.
        var again = await service.ImportTeachersFromExcelAsync(File("Lehrkräfte.xlsx"));

        Assert.Equal((0, 2), (again.ValidCount, again.DuplicateCount));
        var reopened = await _db.StartAsync();
        Assert.Equal(new[] { "Frau Schmidt: Klassenlehrerin 3a", "Herr Müller: Sportlehrer" },
            reopened.TeachersCollection.Select(t => $"{t.Name}: {t.AdditionalInformation}").OrderBy(t => t));
        // The class names, teachers, Absent flags and notes all come from the rows the template is
        // created with.
        Assert.Equal(new[] { "1a Frau Schmidt False Klassenraum 101", "2b Herr Müller True Klassenfahrt bis 15.03." },
            reopened.SchoolClassesCollection.Select(c => $"{c.Name} {c.Teacher?.Name} {c.Absent} {c.AdditionalInformation}").OrderBy(c => c));
    }

    [Fact]
    public async Task ClassesWithAnUnknownTeacher_AreStoredWithoutTeacher()
    {
        var data = await _db.StartAsync();
        var service = new ImportMasterdataService(data, NullLogger<ImportMasterdataService>.Instance);
        service.CreateSchoolClassesTemplate(File("Klassen.xlsx"));

        // Nothing has been stored yet, so no teacher named in the class file can be found.
        var result = await service.ImportSchoolClassesFromExcelAsync(File("Klassen.xlsx"));
        await ApplyMasterdataPreviewAsync(data, result);

        Assert.Equal("Lehrkraft 'Frau Schmidt' nicht gefunden - wird ohne Lehrkraft importiert", result.ImportedSchoolClasses[0].WarningMessage);
        // The unresolved rows carry no TeacherId above 0, which ApplyMasterdataPreviewAsync stores
        // as null.
        Assert.Equal(new int?[] { null, null }, (await _db.StartAsync()).SchoolClassesCollection.Select(c => c.TeacherId));
    }

    [Theory]
    [InlineData(true, "Ungültiges Excel-Format für Klassen. Erwartet wird 'Klasse' in Spalte 1, gefunden wurde 'Name'.")]
    [InlineData(false, "Ungültiges Excel-Format für Lehrkräfte. Erwartet wird 'Name' in Spalte 1, gefunden wurde 'Klasse'.")]
    public async Task TheOtherTemplate_IsRefusedWithTheExpectedHeader(bool teacherTemplateAsClasses, string message)
    {
        var service = new ImportMasterdataService(await _db.StartAsync(), NullLogger<ImportMasterdataService>.Instance);
        var file = File("Vorlage.xlsx");

        // The service throws InvalidOperationException, and Contains is used because the message
        // may hold more text.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(async () =>
        {
            // true reads the teacher template as classes; false reads the class template as
            // teachers.
            if (teacherTemplateAsClasses)
            {
                service.CreateTeachersTemplate(file);
                await service.ImportSchoolClassesFromExcelAsync(file);
            }
            else
            {
                service.CreateSchoolClassesTemplate(file);
                await service.ImportTeachersFromExcelAsync(file);
            }
        });
        Assert.Contains(message, ex.Message);
    }
}
