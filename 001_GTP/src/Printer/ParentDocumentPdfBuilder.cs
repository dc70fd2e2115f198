/*
 * Builds the three parent documents with one shared SchoolInfoTemplateService, renders each to its
 * own PDF in memory and concatenates their pages into one PDF byte array. The list order fixes the
 * page order: consent form, revocation notice, privacy notice.
 */
using GTP.Config;

namespace GTP.Printer;

/// <summary>
/// Renders the consent form, the revocation notice and the privacy notice to PDF and combines
/// the PDFs into one bundle with PDFsharp.
/// </summary>
public static class ParentDocumentPdfBuilder
{
	public static byte[] BuildCombinedPdf(Configuration configuration, string licenceOwner)
	{
		if (configuration == null) throw new ArgumentNullException(nameof(configuration));

		var templateService = new SchoolInfoTemplateService(configuration);
		var printers = new List<AbstractParentDocumentPrinter>
		{
			new ParentConsentFormPrinter(configuration, licenceOwner, templateService),
			new ConsentRevocationNoticePrinter(configuration, licenceOwner, templateService),
			new ParentPrivacyNoticePrinter(configuration, licenceOwner, templateService)
		};

		var pdfParts = new List<byte[]>(printers.Count);
		foreach (var printer in printers)
		{
			pdfParts.Add(renderPrinterToPdf(printer));
		}
		return mergePdfs(pdfParts);
	}

	private static byte[] renderPrinterToPdf(AbstractParentDocumentPrinter printer)
	{
		var document = printer.Print(GTPOrientation.PORTRAIT);
		// The true argument selects MigraDoc's Unicode rendering, which the umlauts, „“ quotes and
		// dashes in the texts need.
		var renderer = new MigraDoc.Rendering.PdfDocumentRenderer(true) { Document = document };
		renderer.RenderDocument();
		using var ms = new MemoryStream();
		// Passing false keeps the MemoryStream open so that ToArray can still read it.
		renderer.PdfDocument.Save(ms, false);
		return ms.ToArray();
	}

	private static byte[] mergePdfs(IList<byte[]> pdfBytesList)
	{
		// With no parts the result is an empty array, and a single part is returned unchanged.
		// Otherwise pages are appended in list order; for example, parts of 2, 1 and 4 pages give
		// a 7-page bundle.
		if (pdfBytesList.Count == 0) return Array.Empty<byte>();
		if (pdfBytesList.Count == 1) return pdfBytesList[0];

		var output = new PdfSharpCore.Pdf.PdfDocument();
		foreach (var bytes in pdfBytesList)
		{
			// Null or empty parts are skipped, so they add no pages.
			if (bytes == null || bytes.Length == 0) continue;
			using var ms = new MemoryStream(bytes);
			// Import mode is what allows AddPage to copy pages from this document into the output
			// document.
			var input = PdfSharpCore.Pdf.IO.PdfReader.Open(ms, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import);
			foreach (var page in input.Pages)
			{
				output.AddPage(page, PdfSharpCore.Pdf.AnnotationCopyingType.ShallowCopy);
			}
		}
		using var outStream = new MemoryStream();
		output.Save(outStream);
		return outStream.ToArray();
	}
}
