/*
 * Runs the Kinder tab's child-planning jobs against a temporary database seeded through
 * PlanningSchool. Each test builds the service or view model it needs straight from the seeded
 * data service, with null loggers. It then opens the database again with a second StartAsync, so
 * the assertions see stored rows and not the first service's objects in memory. The copy-paste
 * tests depend on call order: HandleCopyOperation fills the clipboard, HandlePasteOperationAsync
 * writes the target day and keeps its old state, and only after that can undo, revert or reset
 * restore or clear that state.
 */
using ClosedXML.Excel;
using GTP.Entities;
using GTP.Models;
using GTP.Services;
using GTP.Types;
using GTP.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// The Kinder tab's jobs through the services and view models StudentViewModel
/// hands them to, over a temp database. StudentViewModel itself and the grid are WPF; where a
/// step is a dialog, the test passes the dialog's result on as the dialog does.
/// </summary>
public class PlanningChildrenTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test case, so each test gets its own
    /// database and no test sees another's changes.
    /// </summary>
    private readonly PersistenceTestDatabase _db = new();

    /// <summary>
    /// xUnit calls this after each test, and it releases that test's database.
    /// </summary>
    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Starts the database and seeds it. The returned school's Data service is the one each test
    /// works on, and later StartAsync calls open separate services over the same file to check what
    /// was stored.
    /// </summary>
    private async Task<PlanningSchool> SchoolAsync() => await PlanningSchool.SeedAsync(await _db.StartAsync());

    /// <summary>
    /// A null child opens the dialog for a new child. canContinue is true only where the test uses
    /// SaveAndContinueCommand.
    /// </summary>
    private static StudentEditViewModel EditChild(PlanningSchool s, Student? child = null, bool canContinue = false) =>
        new(s.Data, NullLogger<StudentEditViewModel>.Instance, child, s.Data.SchoolClassesCollection.ToList(), s.Data.OfferingsCollection.ToList(), canContinue);

    [Fact]
    public async Task NewChildWithPickupPerson_ThenEditAndContinueWithTheNext()
    {
        var s = await SchoolAsync();
        var add = EditChild(s);
        // The first name has spaces around it; the later assertion expects "Emil", so saving must
        // trim it.
        add.FirstName = " Emil ";
        add.LastName = "Hahn";
        add.SelectedSchoolClass = add.SchoolClasses.Single(c => c.Name == "2a");
        add.Email = "eltern@example.org";
        add.PickupAuthorizations.Add(new PickupAuthorization { Name = "Opa Hahn", Relationship = "Großvater" });
        // DayOfferings[0] acts as Monday here, because the pick is read back through
        // OfferingsMondayString.
        add.DayOfferings[0].Offerings.Single(o => o.Offering.Acronym == "BT").IsSelected = true;
        await add.SaveAndCloseCommand.ExecuteAsync(null);
        // The view model's error message becomes the assertion's failure text, so a failed save
        // shows its own reason.
        Assert.True(add.DialogResult, add.CustomErrorMessage);

        var edit = EditChild(s, s.Mia, canContinue: true);
        Student? next = null;
        // The handler keeps the child passed on when save-and-continue finishes; the assertion
        // expects the child just saved, Mia, and not the next one.
        edit.ContinueWithNextRequested += (_, saved) => next = saved;
        edit.LastName = "Roth-Lenz";
        // Mia's Monday is BT and AG1 before this step; clearing AG1 leaves "BT", as the second
        // connection confirms.
        edit.DayOfferings[0].Offerings.Single(o => o.Offering.Acronym == "AG1").IsSelected = false;
        await edit.SaveAndContinueCommand.ExecuteAsync(null);
        Assert.Same(s.Mia, next);
        // UpdateStudent reloads the same view model with Ben, so the bus flag saved below goes to
        // Ben, while Mia's changes are already stored.
        edit.UpdateStudent(s.Ben);
        edit.IsBusChild = true;
        await edit.SaveAndCloseCommand.ExecuteAsync(null);

        // A fresh data service over the same database, so every assertion below checks persisted
        // data only.
        var other = await _db.StartAsync();
        var emil = other.StudentsCollection.Single(c => c.LastName == "Hahn");
        // One tuple checks four fields at once, including the class navigation and the pickup
        // person saved with the new child.
        Assert.Equal(("Emil", "2a", "BT", "Großvater"), (emil.FirstName, emil.SchoolClass.Name, emil.OfferingsMondayString, emil.PickupAuthorizations.Single().Relationship));
        Assert.Equal(("Roth-Lenz", "BT"), (PlanningSchool.Read(other, s.Mia).LastName, PlanningSchool.Read(other, s.Mia).OfferingsMondayString));
        Assert.True(PlanningSchool.Read(other, s.Ben).IsBusChild);
    }

    /// <summary>
    /// One rejected input per row. The first row expects no custom message and instead a field
    /// error through HasErrors. The last row, " mia ", "ROTH", "1a", must clash with the seeded Mia
    /// Roth of class 1a, so the duplicate check ignores case and surrounding spaces.
    /// </summary>
    [Theory]
    [InlineData("", "Hahn", "2a", "", null)]
    [InlineData("Emil", "Hahn", null, "", "Bitte wählen Sie eine Klasse aus.")]
    [InlineData("Emil", "Hahn", "2a", "eltern-at-example", "Bitte geben Sie eine gültige E-Mail-Adresse ein (mehrere Adressen mit Semikolon trennen).")]
    [InlineData(" mia ", "ROTH", "1a", "", "Es gibt bereits ein Kind mit diesem Namen in dieser Klasse.")]
    public async Task ChildWithAMissingOrWrongField_IsNotSaved(string first, string last, string? className, string email, string? message)
    {
        var s = await SchoolAsync();
        var add = EditChild(s);
        add.FirstName = first;
        add.LastName = last;
        // SingleOrDefault gives null for the row without a class name, and that null raises the
        // class message.
        add.SelectedSchoolClass = add.SchoolClasses.SingleOrDefault(c => c.Name == className);
        add.Email = email;

        await add.SaveAndCloseCommand.ExecuteAsync(null);

        Assert.False(add.DialogResult);
        Assert.Equal(message, add.CustomErrorMessage);
        // HasErrors is true only for the empty first name; the other three failures are reported
        // through CustomErrorMessage alone.
        Assert.Equal(message == null, add.HasErrors);
        // The seed holds three children; the count stays three, so none of the failed saves stored
        // anything.
        Assert.Equal(3, (await _db.StartAsync()).StudentsCollection.Count);
    }

    [Fact]
    public async Task DeleteChild_WarnsOfClassAndOfferingsThenDeletes()
    {
        var s = await SchoolAsync();

        // The warning is built before the delete; it names Mia's class 1a and counts her two
        // offerings, BT and AG1.
        var warning = new StudentValidationService(NullLogger<StudentValidationService>.Instance).GetStudentDependenciesWarning(s.Mia);
        await new StudentDataService(s.Data, NullLogger<StudentDataService>.Instance).DeleteStudentAsync(s.Mia.Id);

        Assert.Equal("Dieses Kind ist der Klasse '1a' zugeordnet.\n\nDieses Kind ist für 2 Angebot(e) angemeldet.", warning);
        Assert.DoesNotContain((await _db.StartAsync()).StudentsCollection, c => c.Id == s.Mia.Id);
    }

    /// <summary>
    /// Copy Mia's Monday, paste it on Lea's Wednesday (HandlePasteOperationAsync, which also pushes
    /// the undo step), then "Rückgängig": the step is popped and StudentUndoService restores the day.
    /// </summary>
    [Fact]
    public async Task PasteADayByAcronym_ThenUndoRestoresIt()
    {
        var s = await SchoolAsync();
        var copyPaste = new StudentCopyPasteService(s.Data, NullLogger<StudentCopyPasteService>.Instance);
        // 50 is the size limit of the undo stack, which UndoStack_KeepsTheNewest50Steps checks.
        var undoManager = new UndoActionService(null, 50);

        // Copy items carry acronyms only. The paste looks each acronym up on the target day, so
        // AG1 drops out on Wednesday.
        copyPaste.HandleCopyOperation(s.Mia, Day.MONDAY, s.Mia.OfferingsMonday.Select(o => new CopyItem { Acronym = o.Acronym }).ToArray());
        var pasted = await copyPaste.HandlePasteOperationAsync(s.Lea, Day.WEDNESDAY);
        undoManager.PushAction(s.Lea, Day.WEDNESDAY, "Paste operation");

        Assert.True(pasted.Success);
        // ShowUndoXWednesday marks the pasted cell until it is undone or copy mode ends.
        Assert.Equal(("BT", true), (s.Lea.OfferingsWednesdayString, s.Lea.ShowUndoXWednesday)); // AG1 has no Wednesday offering
        Assert.Equal("BT", PlanningSchool.Read(await _db.StartAsync(), s.Lea).OfferingsWednesdayString);

        // PopAction removes the step, so HasUndoActions is false afterwards. The null-forgiving
        // operator depends on the push above.
        var step = undoManager.PopAction()!;
        await new StudentUndoService(s.Data, NullLogger<StudentUndoService>.Instance).HandleUndoAsync(step.Student, step.Day);

        // Lea's Wednesday was LZ before the paste, and the restore also clears its undo mark.
        Assert.Equal(("LZ", false, false), (s.Lea.OfferingsWednesdayString, s.Lea.ShowUndoXWednesday, undoManager.HasUndoActions));
        Assert.Equal("LZ", PlanningSchool.Read(await _db.StartAsync(), s.Lea).OfferingsWednesdayString);
    }

    /// <summary>
    /// Esc ends copy mode with the question "übernehmen?": yes keeps the pasted days, no reverts
    /// every pasted day (ProcessEscapeDecisionAsync); both drop the undo marks.
    /// </summary>
    [Theory]
    [InlineData(true, "BT/AG1", "BT")]
    [InlineData(false, "", "LZ")]
    public async Task EndCopyMode_AcceptKeepsDiscardRevertsAllPastedDays(bool accept, string benMonday, string leaWednesday)
    {
        var s = await SchoolAsync();
        var copyPaste = new StudentCopyPasteService(s.Data, NullLogger<StudentCopyPasteService>.Instance);
        var undo = new StudentUndoService(s.Data, NullLogger<StudentUndoService>.Instance);
        // Before pasting, Ben's Monday is empty and Lea's Wednesday is LZ. So accepting leaves
        // BT/AG1 and BT (there is no Wednesday AG1), and discarding brings back "" and LZ.
        copyPaste.HandleCopyOperation(s.Mia, Day.MONDAY, new[] { new CopyItem { Acronym = "BT" }, new CopyItem { Acronym = "AG1" } });
        await copyPaste.HandlePasteOperationAsync(s.Ben, Day.MONDAY);
        await copyPaste.HandlePasteOperationAsync(s.Lea, Day.WEDNESDAY);

        // Only the discard path reverts. One RevertAllChangesAsync call restores both pasted days,
        // on two children and two weekdays.
        if (!accept)
            await copyPaste.RevertAllChangesAsync();
        // Both paths reset undo state for every child, which empties the saved old participations
        // checked at the end.
        undo.ResetAllUndoStates(s.Data.StudentsCollection);

        var other = await _db.StartAsync();
        Assert.Equal(benMonday, PlanningSchool.Read(other, s.Ben).OfferingsMondayString);
        Assert.Equal(leaWednesday, PlanningSchool.Read(other, s.Lea).OfferingsWednesdayString);
        // The ?? makes the lambda pass only when both saved day states are null.
        Assert.All(s.Data.StudentsCollection, c => Assert.Null(c.OldParticipationsMonday ?? c.OldParticipationsWednesday));
    }

    /// <summary>
    /// After a paste or a cell edit the grid checks the day's offerings against their limit
    /// (EnforceCapacityForDay): AG1 has one place, Mia holds it, Ben's pasted Monday overbooks it.
    /// </summary>
    [Fact]
    public async Task PasteOverAnOfferingsLimit_IsReportedWithItsOccupancy()
    {
        var s = await SchoolAsync();
        var copyPaste = new StudentCopyPasteService(s.Data, NullLogger<StudentCopyPasteService>.Instance);
        copyPaste.HandleCopyOperation(s.Mia, Day.MONDAY, new[] { new CopyItem { Acronym = "BT" }, new CopyItem { Acronym = "AG1" } });
        await copyPaste.HandlePasteOperationAsync(s.Ben, Day.MONDAY);

        // The check covers only the offerings now on Ben's Monday, counted over all children.
        var violations = OfferingCapacityService.FindViolations(s.Data.StudentsCollection, s.Ben.OfferingsMonday);

        var violation = Assert.Single(violations);
        // AG1 counts Mia and Ben against a limit of 1, so Current is 2 and Max is 1. BT stays
        // within its limit and is not listed.
        Assert.Equal(("AG1", 2, 1), (violation.Offering.Acronym, violation.Current, violation.Max));
        // Contains checks a single bullet line of the message, so the text around it can change
        // without failing the test.
        Assert.Contains("• AG1 – AG1 MONDAY: 2 / 1 belegt", OfferingCapacityService.BuildMessage(violations));
    }

    [Fact]
    public async Task NothingCopied_PasteFailsAndChangesNothing()
    {
        var s = await SchoolAsync();

        // No HandleCopyOperation comes before this paste, so there is nothing to paste.
        var pasted = await new StudentCopyPasteService(s.Data, NullLogger<StudentCopyPasteService>.Instance).HandlePasteOperationAsync(s.Lea, Day.WEDNESDAY);

        Assert.False(pasted.Success);
        // Lea's Wednesday keeps LZ and gets no undo mark.
        Assert.Equal(("LZ", false), (s.Lea.OfferingsWednesdayString, s.Lea.ShowUndoXWednesday));
    }

    [Fact]
    public void UndoStack_KeepsTheNewest50Steps()
    {
        var undo = new UndoActionService(null, 50);
        // 51 children, one more than the limit, so the last push drops exactly one step.
        var children = Enumerable.Range(0, 51).Select(i => new Student { FirstName = "Kind" + i }).ToList();

        children.ForEach(c => undo.PushAction(c, Day.MONDAY));

        Assert.Equal(50, undo.UndoCount);
        // PeekAction returns the newest step without removing it; the oldest, child 0, is gone.
        Assert.Same(children[50], undo.PeekAction()!.Student);
        Assert.DoesNotContain(undo.GetCurrentActions(), a => a.Student == children[0]);
    }

    /// <summary>
    /// "In Klasse kopieren": ApplyToClassPreviewDialog checks the projected occupancy, then gives
    /// each chosen classmate the source's participations (offering ids only) and saves the child.
    /// </summary>
    [Fact]
    public async Task CopyWeekToClassmate_OverwritesTheirWeek()
    {
        var s = await SchoolAsync();
        var toCopy = s.Mia.Participations.ToList();

        // The projection is computed before Ben's participations change, with Ben counted as
        // joining each of Mia's offerings.
        var violations = OfferingCapacityService.FindProjectedViolations(s.Data.StudentsCollection, new[] { s.Ben }, toCopy.Select(p => p.Offering));
        s.Ben.Participations.Clear();
        // The new participations set only OfferingId. OfferingsMondayString still reads BT/AG1
        // both in memory and from the second connection.
        toCopy.ForEach(p => s.Ben.AddParticipation(new Participation { OfferingId = p.OfferingId }));
        await s.Data.UpdateStudentAsync(s.Ben);

        // AG1 already holds Mia at its limit of one, so adding Ben pushes it over; BT is not
        // reported.
        Assert.Equal("AG1", Assert.Single(violations).Offering.Acronym);
        Assert.Equal("BT/AG1", s.Ben.OfferingsMondayString);
        Assert.Equal("BT/AG1", PlanningSchool.Read(await _db.StartAsync(), s.Ben).OfferingsMondayString);
    }

    [Fact]
    public void ReassigningAMember_IsNotCountedTwice()
    {
        var ag = new Offering { Id = 7, Acronym = "AG", MaxParticipants = 2 };
        // A local helper: each child is either a member of AG (offering id 7) or has no
        // participations.
        Student Child(int id, bool member) => new() { Id = id, Participations = member ? new() { new Participation { OfferingId = 7 } } : new() };
        var all = new[] { Child(1, true), Child(2, true), Child(3, false) };

        // The two children being assigned are already the two members, so the projection stays at
        // 2 of 2 and no violation is reported.
        Assert.Empty(OfferingCapacityService.FindProjectedViolations(all, new[] { all[0], all[1] }, new[] { ag }));
        // Adding child 3 to the two existing members projects 3 against a maximum of 2.
        Assert.Equal(3, Assert.Single(OfferingCapacityService.FindProjectedViolations(all, new[] { all[2] }, new[] { ag })).Current);
    }

    /// <summary>
    /// Batch assignment: filter to class 1a, select the shown children, pick Monday's BT and copy
    /// it down, preview, confirm; the dialog then applies the result child by child.
    /// </summary>
    [Fact]
    public async Task BatchAssignment_PreviewThenApply()
    {
        var s = await SchoolAsync();
        var batch = new BatchOfferingsAssignmentViewModel(s.Data, NullLogger<BatchOfferingsAssignmentViewModel>.Instance, s.Data.StudentsCollection.ToList(), s.Data.OfferingsCollection.ToList());
        BatchOfferingsAssignmentResult? result = null;
        // PreviewCommand hands its result to this event; the test then builds the preview view
        // model from it itself.
        batch.PreviewRequested += (_, r) => result = r;

        // The "1a" filter leaves two of the three children shown, and selecting all selects only
        // those two.
        batch.FilterText = "1a";
        batch.SelectAllStudentsCommand.Execute(null);
        batch.OfferingsMonday.Add(s.MonBt);
        // CopyDown carries Monday's BT to other days. The preview counts 4 changes for 2 children,
        // and both children's stored Monday and Wednesday end as BT.
        batch.CopyDownCommand.Execute(null);
        batch.PreviewCommand.Execute(null);
        var preview = new BatchOfferingsAssignmentPreviewViewModel(result!);
        preview.ConfirmCommand.Execute(null);
        // The assignment runs with the same result the preview was built from, after the confirm
        // sets the preview's DialogResult.
        await batch.ExecuteAssignmentAsync(result!);

        Assert.Equal("2 von 3 Kindern ausgewählt", batch.SelectionSummary);
        Assert.Equal((2, 4, "Ersetzen", true), (preview.StudentsCount, preview.ChangesCount, preview.ModeText, preview.DialogResult));
        var other = await _db.StartAsync();
        Assert.All(new[] { s.Mia, s.Ben }, c => Assert.Equal(("BT", "BT"), (PlanningSchool.Read(other, c).OfferingsMondayString, PlanningSchool.Read(other, c).OfferingsWednesdayString)));
        // Lea is not in 1a, so her Wednesday keeps LZ.
        Assert.Equal("LZ", PlanningSchool.Read(other, s.Lea).OfferingsWednesdayString);
    }

    [Theory]
    [InlineData(true, 1, ChangeType.Replace, "AG2")]
    [InlineData(false, 1, ChangeType.Add, "BT, AG1, AG2")]
    public async Task ReplaceOrAddMode_PreviewsTheDayAsItWillBe(bool replace, int changes, ChangeType type, string finalDay)
    {
        var s = await SchoolAsync();
        var batch = new BatchOfferingsAssignmentViewModel(s.Data, NullLogger<BatchOfferingsAssignmentViewModel>.Instance, s.Data.StudentsCollection.ToList(), s.Data.OfferingsCollection.ToList());

        // Only Mia and only Monday's AG2 are chosen; Mia's Monday starts as BT and AG1.
        var result = new BatchOfferingsAssignmentResult { SelectedStudents = new() { s.Mia }, OfferingsMonday = new() { s.MonAg2 }, ReplaceMode = replace };
        // CalculateChanges works from the result alone, with no dialog, and here yields one change
        // for Mia's Monday.
        var change = batch.CalculateChanges(result);

        Assert.Equal(changes, change.Count);
        // Replace mode shows the day as just AG2. Add mode shows Mia's existing offerings plus
        // AG2, joined with ", ".
        Assert.Equal((type, finalDay), (change[0].Type, change[0].FinalResultDisplay));
    }

    /// <summary>
    /// "Angebote ersetzen nach Klasse" on Mia's Monday cell: AG1 becomes AG2 for class 1a
    /// (ReplaceOfferingsPreviewDialog swaps the participation and saves each child).
    /// </summary>
    [Fact]
    public async Task ReplaceOfferingByClass_SwapsTheParticipation()
    {
        var s = await SchoolAsync();
        var replace = new StudentReplaceOfferingsService(s.Data, NullLogger<StudentReplaceOfferingsService>.Instance);
        Assert.True(replace.CanReplaceOfferings(s.Mia, Day.MONDAY));

        // The children swapped are those of class 1a who take Monday's AG1; only Mia matches.
        var affected = s.Data.StudentsCollection.Where(c => c.SchoolClassId == s.Class1a.Id && c.Participations.Any(p => p.OfferingId == s.MonAg1.Id)).ToList();
        // AG2 has room for the affected children, so the projection reports nothing.
        Assert.Empty(OfferingCapacityService.FindProjectedViolations(s.Data.StudentsCollection, affected, new[] { s.MonAg2 }));
        foreach (var child in affected)
        {
            // AG1 is removed before AG2 is added, so the child's day never holds both.
            child.Participations.Remove(child.Participations.First(p => p.OfferingId == s.MonAg1.Id));
            child.AddParticipation(new Participation { StudentId = child.Id, OfferingId = s.MonAg2.Id, Offering = s.MonAg2 });
            // Each child is saved on its own, as the dialog saves them one by one.
            await s.Data.UpdateStudentAsync(child);
        }

        Assert.Equal(s.Mia, Assert.Single(affected));
        Assert.Equal("BT/AG2", PlanningSchool.Read(await _db.StartAsync(), s.Mia).OfferingsMondayString);
    }

    [Fact]
    public async Task ReplaceNeedsACellWithOfferings()
    {
        var s = await SchoolAsync();
        var replace = new StudentReplaceOfferingsService(s.Data, NullLogger<StudentReplaceOfferingsService>.Instance);

        // Ben has no Monday offerings and Mia none on Wednesday. A missing day or a missing child
        // also gives false instead of throwing.
        Assert.False(replace.CanReplaceOfferings(s.Ben, Day.MONDAY));
        Assert.False(replace.CanReplaceOfferings(s.Mia, Day.WEDNESDAY));
        Assert.False(replace.CanReplaceOfferings(s.Mia, null));
        Assert.False(replace.CanReplaceOfferings(null!, Day.MONDAY));
    }

    [Fact]
    public async Task DeleteChildrenWithoutOfferings()
    {
        var s = await SchoolAsync();
        var students = new StudentDataService(s.Data, NullLogger<StudentDataService>.Instance);

        // GetAllStudentsAsync returns each child with their participations; only Ben has none.
        var withoutOfferings = (await s.Data.GetAllStudentsAsync()).Where(c => !c.Participations.Any()).ToList();
        foreach (var child in withoutOfferings)
            await students.DeleteStudentAsync(child.Id);

        Assert.Equal(s.Ben, Assert.Single(withoutOfferings));
        // Kurz and Roth are the last names left, sorted so that the collection's order does not
        // matter.
        Assert.Equal(new[] { "Kurz", "Roth" }, (await _db.StartAsync()).StudentsCollection.Select(c => c.LastName).OrderBy(n => n));
    }

    /// <summary>
    /// Excel template of child-offering assignments, filled in, read back as a preview and applied
    /// as StudentParticipationImportDialog applies it.
    /// </summary>
    [Fact]
    public async Task ParticipationsFromExcel_TemplateImportedAndApplied()
    {
        var s = await SchoolAsync();
        var import = new ImportMasterdataService(s.Data, NullLogger<ImportMasterdataService>.Instance);
        var file = Path.Combine(_db.Folder, "zuordnungen.xlsx");
        // The template has a header row and one row per seeded child. Column 1 is the class,
        // column 3 the first name, and the weekdays start in column 4.
        await import.CreateStudentParticipationsTemplateAsync(file);
        using (var book = new XLWorkbook(file))
        {
            var sheet = book.Worksheets.First();
            // Three columns to the right of the first name is Wednesday. "XY" is no offering,
            // which gives the one warning, while BT and LZ stay valid.
            sheet.Column(3).CellsUsed().Single(c => c.GetString() == "Lea").CellRight(3).Value = "BT; LZ; XY";
            // Row 5 is the first row after the header and the three children. Class 9z does not
            // exist, which makes this the one error row.
            sheet.Cell(5, 1).Value = "9z";
            sheet.Cell(5, 2).Value = "Neu";
            sheet.Cell(5, 3).Value = "Nina";
            book.Save();
        }

        var preview = await import.ImportStudentParticipationsFromExcelAsync(file);
        // Rows with an error or without a matched child are skipped.
        foreach (var row in preview.ImportedParticipations.Where(r => !r.HasError && r.Student != null))
        {
            var student = row.Student;
            foreach (var dayOfferings in new[] { row.MondayOfferings, row.TuesdayOfferings, row.WednesdayOfferings, row.ThursdayOfferings, row.FridayOfferings })
            {
                // Unknown acronyms such as XY are dropped here.
                var offerings = dayOfferings.Where(a => a.IsValid && a.Offering != null).Select(a => a.Offering).ToList();
                // Days left empty in the sheet keep their current participations.
                if (offerings.Count == 0)
                    continue;
                // The day's old participations are removed before the sheet's offerings are added,
                // so each filled column replaces that day. offerings[0].Day stands for the whole
                // column.
                student.Participations.RemoveAll(p => p.Offering != null && p.Offering.Day == offerings[0].Day);
                offerings.ForEach(o => student.AddParticipation(new Participation { Offering = o, OfferingId = o.Id, StudentId = student.Id }));
            }
            await s.Data.UpdateStudentAsync(student);
        }

        // Four rows in all: the three children are valid, the 9z row is the error, and XY causes
        // the warning.
        Assert.Equal((4, 3, 1, 1), (preview.TotalCount, preview.ValidCount, preview.ErrorCount, preview.WarningCount));
        Assert.Equal("Klasse '9z' nicht gefunden", preview.ImportedParticipations.Single(r => r.HasError).ErrorMessage);
        var other = await _db.StartAsync();
        Assert.Equal(("BT/AG1", "BT/LZ"), (PlanningSchool.Read(other, s.Lea).OfferingsMondayString, PlanningSchool.Read(other, s.Lea).OfferingsWednesdayString));
        // Ben had no offerings before the import; his Monday now shows BT/AG1 from his unedited
        // template row.
        Assert.Equal("BT/AG1", PlanningSchool.Read(other, s.Ben).OfferingsMondayString);
    }

    [Fact]
    public async Task AnotherExcelFile_IsRefusedWithTheExpectedColumn()
    {
        var s = await SchoolAsync();
        var file = Path.Combine(_db.Folder, "lehrkraefte.xlsx");
        // A teachers template has another first column, so the import stops at its header check
        // with an InvalidOperationException.
        new ImportMasterdataService(s.Data, NullLogger<ImportMasterdataService>.Instance).CreateTeachersTemplate(file);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new ImportMasterdataService(s.Data, NullLogger<ImportMasterdataService>.Instance).ImportStudentParticipationsFromExcelAsync(file));

        Assert.Contains("Erwartet wird 'Klasse' in Spalte 1", error.Message);
    }

    /// <summary>
    /// The same day pasted twice, then Esc with "nein": the day comes back as before the first paste.
    /// </summary>
    [Fact]
    public async Task PasteTwiceOnADay_DiscardRestoresTheDayBeforeTheFirstPaste()
    {
        var s = await SchoolAsync();
        var copyPaste = new StudentCopyPasteService(s.Data, NullLogger<StudentCopyPasteService>.Instance);
        copyPaste.HandleCopyOperation(s.Mia, Day.MONDAY, new[] { new CopyItem { Acronym = "BT" } });
        await copyPaste.HandlePasteOperationAsync(s.Lea, Day.WEDNESDAY);
        // A second paste on the same day must not replace the state kept from before the first
        // paste.
        await copyPaste.HandlePasteOperationAsync(s.Lea, Day.WEDNESDAY);

        // The revert brings back the state from before the first paste, so the result is LZ, not
        // BT.
        await copyPaste.RevertAllChangesAsync();

        Assert.Equal("LZ", PlanningSchool.Read(await _db.StartAsync(), s.Lea).OfferingsWednesdayString);
    }
}
