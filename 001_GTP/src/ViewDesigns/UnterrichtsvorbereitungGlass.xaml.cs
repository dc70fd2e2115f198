/*
 * Binds a lesson preparation view to the offering passed to the constructor. Its generated
 * SaveJournalCommand only writes a log entry, and that entry is skipped when no logger was given.
 */
using CommunityToolkit.Mvvm.Input;
using GTP.Entities;
using Microsoft.Extensions.Logging;

namespace GTP.ViewDesigns
{
    /// <summary>
    /// Interaction logic for Unterrichtsvorbereitung.xaml
    /// .</summary>
    public partial class UnterrichtsvorbereitungGlass
    {
        private ILogger<UnterrichtsvorbereitungGlass>? _logger;

        public UnterrichtsvorbereitungGlass()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The call to this() runs InitializeComponent before DataContext is set.
        /// </summary>
        public UnterrichtsvorbereitungGlass(Offering offering, ILogger<UnterrichtsvorbereitungGlass>? logger = null) : this()
        {
            _logger = logger;
            DataContext = offering;
        }

        [RelayCommand]
        private void SaveJournal()
        {
            _logger?.LogInformation("Speichern des Unterrichtsvorbereitungsjournals");
        }
    }
}
