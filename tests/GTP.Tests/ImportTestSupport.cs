using GTP.Entities;
using GTP.Import;
using GTP.Services;
using GTP.UI.Services.Proxy;

namespace GTP.Tests;

/// <summary>
/// What the import tests share: their data files, and the writes the two preview dialogs
/// (ImportPreviewDialog, MasterdataImportPreviewDialog, both WPF windows) make through the data
/// service when the user confirms, in the same order and with the same calls.
/// </summary>
internal static class ImportTestSupport
{
    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", "Import", name);

    /// <summary>
    /// Calls a private method of a service whose public entry opens a file dialog first (WPF).
    /// </summary>
    public static T Call<T>(object target, string method, params object?[] args) =>
        (T)target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(target, args)!;

    /// <summary>
    /// A service whose constructor takes the WPF main window (which tests cannot load), with the
    /// data service and logger set as that constructor sets them.
    /// </summary>
    public static T WithoutWindow<T>(IDataServiceProxy data, object logger)
    {
        var service = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(T));
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        typeof(T).GetField("_dataServiceProxy", flags)!.SetValue(service, data);
        typeof(T).GetField("_logger", flags)!.SetValue(service, logger);
        return (T)service;
    }

    public sealed class NoProgress : IProgress<double>
    {
        public void Report(double value) { }
    }

    /// <summary>
    /// ImportPreviewDialog.PerformImport: missing classes first, then every selected child into the
    /// class of its name; a child whose class is not found fails. Duplicates start deselected when
    /// "Duplikate automatisch abwählen" is ticked.
    /// </summary>
    public static async Task ApplyPreviewAsync(IDataServiceProxy data, ImportResult result, bool deselectDuplicates = false)
    {
        foreach (var name in result.ImportedSchoolClassNames.Select(c => c.Name))
        {
            if (!(await data.GetAllSchoolClassesAsync()).Any(sc => string.Equals(sc.Name, name, StringComparison.OrdinalIgnoreCase)))
                await data.AddSchoolClassAsync(new SchoolClass { Name = name });
        }

        foreach (var s in result.ImportedStudents.Where(s => !(s.IsDuplicate && deselectDuplicates)))
        {
            var schoolClass = (await data.GetAllSchoolClassesAsync())
                .FirstOrDefault(sc => string.Equals(sc.Name, s.SchoolClassName, StringComparison.OrdinalIgnoreCase));
            if (schoolClass == null)
                continue;
            await data.AddStudentAsync(new Student
            {
                FirstName = s.FirstName, LastName = s.LastName, AddInfo = s.AddInfo ?? s.AdditionalInformation,
                SchoolClassId = schoolClass.Id, NeedsSpecialEducation = s.NeedsSpecialEducation,
                IsBusChild = s.IsBusChild, BusInfo = s.BusInfo, Email = s.Email
            });
        }
    }

    /// <summary>
    /// MasterdataImportPreviewDialog.ImportButton_Click: every row that is no duplicate and has no
    /// error is added.
    /// </summary>
    public static async Task ApplyMasterdataPreviewAsync(IDataServiceProxy data, MasterdataImportResult result)
    {
        foreach (var t in result.ImportedTeachers.Where(t => !t.IsDuplicate))
            await data.AddTeacherAsync(new Teacher { Name = t.Name, AdditionalInformation = t.AdditionalInformation });
        foreach (var c in result.ImportedSchoolClasses.Where(c => !c.IsDuplicate))
            await data.AddSchoolClassAsync(new SchoolClass
            {
                Name = c.Name, AdditionalInformation = c.AdditionalInformation, Absent = c.Absent,
                TeacherId = c.TeacherId > 0 ? c.TeacherId : null
            });
        foreach (var o in result.ImportedOfferings.Where(o => !o.IsDuplicate && !o.HasError))
            await data.AddOfferingAsync(new Offering
            {
                Acronym = o.Acronym, Name = o.Name, Day = o.Day, OfferingType = o.OfferingType,
                TeacherId = o.TeacherId > 0 ? o.TeacherId : null, FullDay = o.FullDay, Room = o.Room,
                AdditionalInformation = o.AdditionalInformation
            });
    }

    /// <summary>
    /// One stored child as a line: names, class, then the bus, SPU and e-mail fields where set.
    /// </summary>
    public static string Describe(Student s) =>
        $"{s.FirstName} {s.LastName} {s.SchoolClass?.Name}"
        + (s.IsBusChild ? $" Bus:{s.BusInfo}" : "")
        + (s.NeedsSpecialEducation ? " SPU" : "")
        + (string.IsNullOrEmpty(s.Email) ? "" : $" {s.Email}");

    public static string[] Children(IDataServiceProxy data) =>
        data.StudentsCollection.Select(Describe).OrderBy(d => d, StringComparer.Ordinal).ToArray();

    public static string[] Classes(IDataServiceProxy data) =>
        data.SchoolClassesCollection.Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
}
