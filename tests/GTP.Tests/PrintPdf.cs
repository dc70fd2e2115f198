using GTP.Entities;
using GTP.Types;
using MigraDoc.DocumentObjectModel;
using MigraDoc.Rendering;
using UglyToad.PdfPig;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// A printed document read back: the text of each page. Checks ignore white space, since the
/// reader cannot tell a narrow gap from a space.
/// </summary>
internal sealed record PrintedPdf(IReadOnlyList<string> Pages)
{
    public string Text => string.Join("\n", Pages);

    public PrintedPdf Page(int index) => new(new[] { Pages[index] });

    public void Shows(params string[] texts) => Assert.All(texts, t => Assert.Contains(Flat(t), Flat(Text)));

    public void ShowsNot(params string[] texts) => Assert.All(texts, t => Assert.DoesNotContain(Flat(t), Flat(Text)));

    /// <summary>Where the text first appears (white space ignored), -1 if not at all.</summary>
    public int IndexOf(string text) => Flat(Text).IndexOf(Flat(text), StringComparison.Ordinal);

    private static string Flat(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c)));

    /// <summary>Renders the way PrintPreviewWindow does (a clone through PdfDocumentRenderer, saved to a stream).</summary>
    public static PrintedPdf Render(Document document)
    {
        PdfFonts.Use();
        var renderer = new PdfDocumentRenderer { Document = document.Clone() };
        renderer.RenderDocument();
        using var stream = new MemoryStream();
        renderer.PdfDocument.Save(stream, false);
        return Read(stream.ToArray());
    }

    public static PrintedPdf Read(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return new PrintedPdf(document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList());
    }
}

/// <summary>Small in-memory school data as the views hand it to the printers.</summary>
internal static class PrintData
{
    private static int _id = 100;

    public static Offering Offering(string acronym, Day day, OfferingType type, string name = null, bool fullDay = false, Teacher teacher = null) =>
        new() { Id = ++_id, Acronym = acronym, Name = name, Day = day, OfferingType = type, FullDay = fullDay, Teacher = teacher, TeacherId = teacher?.Id };

    public static Student Student(string first, string last, SchoolClass schoolClass, params Offering[] offerings)
    {
        var student = new Student { Id = ++_id, FirstName = first, LastName = last, SchoolClass = schoolClass, SchoolClassId = schoolClass?.Id, AddInfo = "" };
        foreach (var offering in offerings)
            student.AddParticipation(new Participation { StudentId = student.Id, Student = student, OfferingId = offering.Id, Offering = offering });
        return student;
    }
}
