/*
 * Shows an offering's course documentation in a user control bound to that offering, and refreshes
 * its test overview. The offering constructor sets the logger and DataContext before calling
 * UpdateTestOverview, because that method reads the offering back from DataContext. The generated
 * SaveJournalCommand runs the same refresh.
 */
using CommunityToolkit.Mvvm.Input;
using GTP.Entities;
using Microsoft.Extensions.Logging;
using System;
using System.Windows.Controls;

namespace GTP.ViewDesigns
{
    public partial class KursdokumentationGlass : UserControl
    {
        private readonly ILogger<KursdokumentationGlass>? _logger;

        public KursdokumentationGlass()
        {
            InitializeComponent();
        }

        public KursdokumentationGlass(Offering offering, ILogger<KursdokumentationGlass>? logger = null) : this()
        {
            _logger = logger;
            DataContext = offering;

            // Generate testoverview automatically on load
            UpdateTestOverview();
        }

        private void UpdateTestOverview()
        {
            // Returns early when the control came from the parameterless constructor, since
            // DataContext is then not an Offering.
            if (DataContext is not Offering offering) return;
            try
            {
                int entriesAdded = TestOverviewGeneratorService.GenerateTestOverview(offering);
                // The message depends only on whether OfferingDocumentation is null, so
                // entriesAdded is reported only when documentation exists.
                string message = offering.OfferingDocumentation == null
                    ? "Keine Unterrichtsdokumentationen vorhanden."
                    : $"Tests aktualisiert: {entriesAdded} Einträge hinzugefügt.";
                _logger?.LogInformation(message);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fehler beim Aktualisieren der Testübersicht");
            }
        }

        [RelayCommand]
        private void SaveJournal()
        {
            _logger?.LogInformation("Speichern des Kurstagebuchs");
            UpdateTestOverview();
        }
    }
}
