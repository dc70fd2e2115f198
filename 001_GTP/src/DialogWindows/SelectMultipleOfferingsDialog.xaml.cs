/*
 * Lets the user tick at least two offerings and pick how they are combined through
 * FilterTypeComboBox. Offerings are shown through their default collection view, whose Filter
 * predicate hides rows by DisplayName prefix without changing the Offerings collection. Each
 * IsSelected change re-checks the OK button, and these handlers are removed when the window
 * closes. The selection stays on the items in Offerings and the combination choice in IsAndFilter.
 */
using GTP.Extensions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Interaktionslogik für SelectMultipleOfferingsDialog.xaml
    /// </summary>
    public partial class SelectMultipleOfferingsDialog : Window
    {
        public ObservableCollection<Offering2ViewModel> Offerings { get; set; }
        /// <summary>
        /// Default view of Offerings; filtering and refreshing happen here, so Offerings itself
        /// keeps every item.
        /// </summary>
        private ICollectionView _filteredOfferings;
        /// <summary>
        /// Stays true unless OK is clicked with a combo box index other than 0; cancelling leaves
        /// it true.
        /// </summary>
        public bool IsAndFilter { get; private set; }

        public SelectMultipleOfferingsDialog(IEnumerable<Offering2ViewModel> offerings)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            Offerings = new ObservableCollection<Offering2ViewModel>(offerings);
            _filteredOfferings = CollectionViewSource.GetDefaultView(Offerings);
            OfferingList.ItemsSource = _filteredOfferings;
            IsAndFilter = true;
            
            // Subscribe to selection changes
            foreach (var offering in Offerings)
            {
                offering.PropertyChanged += Offering_PropertyChanged;
            }
            // Detaches the handlers from the passed-in items so they stop calling into this window
            // after it closes.
            Closed += (s, args) =>
            {
                foreach (var offering in Offerings)
                {
                    offering.PropertyChanged -= Offering_PropertyChanged;
                }
            };
            
            UpdateOkButtonState();
        }

        private void Offering_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Offering2ViewModel.IsSelected))
            {
                UpdateOkButtonState();
            }
        }

        private void UpdateOkButtonState()
        {
            int selectedCount = Offerings.Count(o => o.IsSelected);
            // Fewer than two selections keep OK disabled; with one selected the tooltip ends in
            // "(aktuell: 1)".
            OkButton.IsEnabled = selectedCount >= 2;
            
            if (selectedCount < 2)
            {
                OkButton.ToolTip = $"Bitte wählen Sie mindestens 2 Angebote aus (aktuell: {selectedCount})";
            }
            else
            {
                OkButton.ToolTip = $"{selectedCount} Angebote ausgewählt";
            }
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Enumerating the view visits only rows passing the current filter, so hidden
            // offerings keep their selection.
            foreach (var offering in _filteredOfferings)
            {
                ((Offering2ViewModel)offering).IsSelected = true;
            }
            // Refresh re-applies the current filter to the view after the selection changes.
            _filteredOfferings.Refresh();
            UpdateOkButtonState();
        }

        private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var offering in _filteredOfferings)
            {
                ((Offering2ViewModel)offering).IsSelected = false;
            }
            _filteredOfferings.Refresh();
            UpdateOkButtonState();
        }
        
        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Null text falls back to an empty string, and StartsWith("") is true, so an empty box
            // shows all offerings.
            var filter = FilterTextBox.Text?.ToLower() ?? string.Empty;
            
            // A new predicate is assigned on each keystroke to capture the current text; the
            // Refresh below applies it.
            _filteredOfferings.Filter = obj =>
            {
                if (obj is not Offering2ViewModel offering)
                    return false;
                
                return offering.DisplayName.ToLower().StartsWith(filter);
            };
            
            _filteredOfferings.Refresh();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            IsAndFilter = FilterTypeComboBox.SelectedIndex == 0;
            // Setting DialogResult closes a window opened with ShowDialog, so no explicit Close is
            // needed.
            DialogResult = true;
        }
    }
}
