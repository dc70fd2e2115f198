/*
 * Opens the manual in a Telerik PDF viewer, loaded from the address the manual service supplies,
 * with a page-number box above the viewer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GTP.Config;

namespace GTP
{
    public partial class PDFWindow : Window
    {
        public PDFWindow(Window mainWindow)
        {
            InitializeComponent();
            GTP.Extensions.WindowExtensions.ApplyThemeTitleBar(this);
            
            // Owner-Fenster setzen für korrektes Theming, aber nur wenn es noch existiert
            try 
            { 
                if (mainWindow != null)
                    Owner = mainWindow; 
            } 
            catch (Exception) 
            {
                // Owner-Fenster ist nicht mehr verfügbar, ignorieren
            }
            
            // WindowStartupLocation muss NACH Owner-Setzung gesetzt werden
            if (Owner == null)
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            else
                WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The address must be absolute: the Uri constructor with UriKind.Absolute throws for a
            // relative string, and the window then never finishes constructing.
            string urlString = ServiceLocator.ManualService.GetManualUrl();
            PdfViewer.DocumentSource = new Telerik.Windows.Documents.Fixed.PdfDocumentSource(new Uri(urlString, UriKind.Absolute));
        }

        /// <summary>
        /// The page box binds to CurrentPageNumber with an explicit update trigger, so typed digits
        /// reach the viewer only when Enter pushes the binding here.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox? txtBox = sender as TextBox;
            if (txtBox != null)
            {
                if (e.Key == Key.Enter)
                {
                    txtBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                }
            }
        }

    }
}
