/*
 * Shows the result of a publish run in a window that binds to its own properties. The constructor
 * stores the counts and resolves each text argument that is null to a fixed German default for
 * online registration. It assigns DataContext only after every value is set.
 */
using System.Windows;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class PublishResultDialog : Window
    {
        /// <summary>
        /// The counts are stored exactly as passed, with no range check, so a zero or a negative
        /// value is shown unchanged.
        /// </summary>
        public int Added { get; set; }
        public int Updated { get; set; }
        public int Deleted { get; set; }
        public int Unchanged { get; set; }
        public int CodesCount { get; set; }
        public string Subtitle { get; set; }
        public string SectionTitle { get; set; }
        public string InfoText { get; set; }

        public PublishResultDialog(int added, int updated, int deleted, int unchanged, int codesCount, string subtitle = null, string sectionTitle = null, string infoText = null)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            Added = added;
            Updated = updated;
            Deleted = deleted;
            Unchanged = unchanged;
            CodesCount = codesCount;
            // Only null selects a default, so an empty string replaces the text with nothing.
            Subtitle = subtitle ?? "Die Online-Anmeldung wurde aktualisiert";
            SectionTitle = sectionTitle ?? "📋 Angebote";
            InfoText = infoText ?? "Eltern können sich jetzt online für die Kinder anmelden, die zu diesem Zeitpunkt im System sind." +
                                     "\nNeue Kinder können jederzeit unter dem Reiter \"Kinder\" nachgemeldet werden.";
            // These are plain auto-properties without change notification, so the bindings read
            // only the values present here; setting them after construction would not update the
            // view.
            DataContext = this;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing here leaves DialogResult unset.
            Close();
        }
    }
}
