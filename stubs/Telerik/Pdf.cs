// Stand-in for RadPdfViewer and the fixed-document model of Telerik UI for WPF: it reads a PDF's page count and keeps the page number; it renders no page.
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Documents.Fixed;
using Telerik.Windows.Documents.Fixed.Model;

namespace Telerik.Windows.Documents.Fixed.Model
{
    /// <summary>
    /// Pages are only counted, one per page-object match in the raw bytes read as Latin-1, and they
    /// stay empty. The real PdfFormatProvider parses each page's content and resources. The timeout
    /// argument is ignored here.
    /// </summary>
    public class RadFixedPage { }

    public class RadFixedDocument
    {
        public List<RadFixedPage> Pages { get; } = new();
    }
}

namespace Telerik.Windows.Documents.Fixed
{
    public class PdfDocumentSource
    {
        public PdfDocumentSource(Uri uri) => Uri = uri;

        public Uri Uri { get; }
    }
}

namespace Telerik.Windows.Documents.Fixed.FormatProviders.Pdf
{
    public class PdfFormatProvider
    {
        /// <summary>Reads the PDF and gives a document with one page per page object in it.</summary>
        public RadFixedDocument Import(Stream input, TimeSpan? timeout = null)
        {
            using var memory = new MemoryStream();
            input.CopyTo(memory);
            var text = Encoding.Latin1.GetString(memory.ToArray());
            var document = new RadFixedDocument();
            foreach (Match _ in Regex.Matches(text, @"/Type\s*/Page(?![A-Za-z])"))
            {
                document.Pages.Add(new RadFixedPage());
            }
            return document;
        }
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>Holds a document and a 1-based current page number kept within its pages.</summary>
    public class RadPdfViewer : ContentControl
    {
        public static readonly DependencyProperty CurrentPageNumberProperty = DependencyProperty.Register(
            nameof(CurrentPageNumber), typeof(int), typeof(RadPdfViewer),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCurrentPageNumberChanged, CoercePageNumber));

        private RadFixedDocument _document;

        public event EventHandler CurrentPageChanged;

        public RadFixedDocument Document
        {
            get => _document;
            set
            {
                _document = value;
                SetCurrentValue(CurrentPageNumberProperty, value?.Pages.Count > 0 ? 1 : 0);
                CoerceValue(CurrentPageNumberProperty);
            }
        }

        public PdfDocumentSource DocumentSource { get; set; }

        public int CurrentPageNumber
        {
            get => (int)GetValue(CurrentPageNumberProperty);
            set => SetValue(CurrentPageNumberProperty, value);
        }

        private static object CoercePageNumber(DependencyObject d, object value)
        {
            int pages = ((RadPdfViewer)d).Document?.Pages.Count ?? 0;
            return pages == 0 ? 0 : Math.Clamp((int)value, 1, pages);
        }

        private static void OnCurrentPageNumberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((RadPdfViewer)d).CurrentPageChanged?.Invoke(d, EventArgs.Empty);
    }
}
