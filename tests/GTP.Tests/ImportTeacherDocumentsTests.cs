/*
 * Covers teacher PDFs kept in the database. The first test places a pending document in the list,
 * as TeacherEditViewModel does for a teacher not yet stored. It then saves the teacher and opens a
 * second proxy and view model on the same file. Through these it loads the document, reads its
 * content, renames it and deletes it via the data service calls the commands use. The cloud test
 * makes the same calls through RemoteDataServiceProxy after ServerStandIn.StartAsync. The last
 * test checks TeacherDocumentFileValidator's messages for a wrong extension, an empty file and
 * content that does not match the extension.
 */
using System.Text;
using GTP.Entities;
using GTP.Services;
using GTP.UI.Services.Proxy;
using GTP.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// A teacher's personnel PDFs, kept in the database. TeacherEditViewModel holds a file added
/// to a new teacher and stores it with the teacher; opening, renaming and deleting go through the
/// data service calls its commands make (their file, title and confirm dialogs are WPF), locally
/// and in cloud mode.
/// </summary>
public class ImportTeacherDocumentsTests : IDisposable
{
    /// <summary>
    /// A short byte content that begins with the PDF header; it is validated, stored and compared
    /// back byte for byte.
    /// </summary>
    private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\n%%EOF");

    private readonly PersistenceTestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task TeacherDocument_IsStoredWithTheNewTeacher_ThenOpenedRenamedAndDeleted()
    {
        var data = await _db.StartAsync();
        var vm = new TeacherEditViewModel(data, NullLogger<TeacherEditViewModel>.Instance) { Name = "Frau Weiß" };
        // AddDocument for a teacher not stored yet: the checked file waits in the list.
        Assert.True(TeacherDocumentFileValidator.TryValidate("Vertrag.pdf", Pdf, out _));
        // The pending item holds its bytes in PendingContent until the teacher is saved.
        vm.Documents.Insert(0, new TeacherDocumentListItem { IsPending = true, Title = "Vertrag", FileName = "Vertrag.pdf", FileSize = Pdf.Length, UploadedAt = DateTime.Now, PendingContent = Pdf });

        // Saving stores the teacher together with the pending document, which is then no longer
        // marked pending.
        await vm.SaveAndCloseCommand.ExecuteAsync(null);

        Assert.True(vm.DialogResult);
        Assert.False(Assert.Single(vm.Documents).IsPending);
        var other = await _db.StartAsync();
        var edit = new TeacherEditViewModel(other, NullLogger<TeacherEditViewModel>.Instance, Assert.Single(other.TeachersCollection), true);
        // Documents arrive some time after the view model is built, so the loop polls up to 100 ×
        // 50 ms, about 5 seconds.
        for (int i = 0; i < 100 && edit.Documents.Count == 0; i++)
            await Task.Delay(50);
        var document = Assert.Single(edit.Documents);
        Assert.Equal(("Vertrag", "Vertrag.pdf", (long)Pdf.Length), (document.Title, document.FileName, document.FileSize));

        Assert.Equal(Pdf, await other.GetTeacherDocumentContentAsync(document.Id));
        await other.UpdateTeacherDocumentTitleAsync(document.Id, "Arbeitsvertrag 2024");
        // The title is read through the first proxy, so the rename made through the other proxy on
        // the same file shows there.
        Assert.Equal("Arbeitsvertrag 2024", Assert.Single(await data.GetTeacherDocumentsAsync(vm.GetTeacher().Id)).Title);
        await other.DeleteTeacherDocumentAsync(document.Id);
        Assert.Empty(await data.GetTeacherDocumentsAsync(vm.GetTeacher().Id));
    }

    [Fact]
    public async Task TeacherDocument_InCloudMode_IsKeptByTheRemoteDataService()
    {
        await ServerStandIn.StartAsync();
        using var cloud = new RemoteDataServiceProxy(new HttpClient(), NullLogger<RemoteDataServiceProxy>.Instance, "schule", "geheim");
        // A GUID makes the teacher's name unique, so it differs from any teacher the server
        // already holds.
        var teacherId = (await cloud.AddTeacherAsync(new Teacher { Name = "Frau Weiß " + Guid.NewGuid().ToString("N") })).Id;

        var added = await cloud.AddTeacherDocumentAsync(new TeacherDocument
        {
            TeacherId = teacherId, Title = "Vertrag", FileName = "Vertrag.pdf", ContentType = "application/pdf",
            FileSize = Pdf.Length, Content = Pdf, UploadedAt = DateTime.Now
        });
        await cloud.UpdateTeacherDocumentTitleAsync(added.Id, "Arbeitsvertrag 2024");

        var listed = Assert.Single(await cloud.GetTeacherDocumentsAsync(teacherId));
        Assert.Equal(("Arbeitsvertrag 2024", "Vertrag.pdf", (long)Pdf.Length), (listed.Title, listed.FileName, listed.FileSize));
        Assert.Equal(Pdf, await cloud.GetTeacherDocumentContentAsync(added.Id));
        await cloud.DeleteTeacherDocumentAsync(added.Id);
        Assert.Empty(await cloud.GetTeacherDocumentsAsync(teacherId));
        // Once the document is deleted, asking for its content returns null instead of throwing.
        Assert.Null(await cloud.GetTeacherDocumentContentAsync(added.Id));
    }

    [Theory]
    [InlineData("Vertrag.docx", "%PDF-1.4", "Für die Personalakte sind nur PDF-Dateien erlaubt.")]
    [InlineData("Leer.pdf", "", "Die Datei ist leer und kann nicht abgelegt werden.")]
    [InlineData("Umbenannt.pdf", "PK\u0003\u0004", "Der Datei-Inhalt passt nicht zur Datei-Endung.")]
    public void NoPdf_IsRefusedForThePersonnelRecord(string fileName, string content, string message)
    {
        Assert.False(TeacherDocumentFileValidator.TryValidate(fileName, Encoding.ASCII.GetBytes(content), out var error));
        // StartsWith is used, so the validator's message may go on past the expected text.
        Assert.StartsWith(message, error);
    }
}
