/*
 * Shows a list of offerings that the user can narrow by typing a name prefix and tick individually
 * or in bulk. The constructor copies the given offerings into `Offerings` and binds the list
 * control to their default collection view, so filtering only hides rows and never removes items.
 * The bulk buttons act only on rows the current filter lets through. The caller reads the ticks
 * from each `Offering2ViewModel.IsSelected` after OK sets `DialogResult` to true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class SelectOfferingsDialog : Window
    {
        private ICollectionView _filteredOfferings;

        public ObservableCollection<Offering2ViewModel> Offerings { get; set; }

        public SelectOfferingsDialog(IEnumerable<Offering2ViewModel> offerings)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            Offerings = new ObservableCollection<Offering2ViewModel>(offerings);
            // The default view is shared by every consumer of `Offerings`, so a filter set here
            // applies to any other binding to the same collection.
            _filteredOfferings = CollectionViewSource.GetDefaultView(Offerings);
            OfferingList.ItemsSource = _filteredOfferings;
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Enumerating the view yields only items passing the current filter, so hidden
            // offerings keep their ticks.
            foreach (var offering in _filteredOfferings)
            {
                ((Offering2ViewModel)offering).IsSelected = true;
            }
            _filteredOfferings.Refresh();
        }

        private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var offering in _filteredOfferings)
            {
                ((Offering2ViewModel)offering).IsSelected = false;
            }
            _filteredOfferings.Refresh();
        }

        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filter = FilterTextBox.Text?.ToLower() ?? string.Empty;
            // The predicate is replaced on each keystroke and matches a case-insensitive prefix;
            // empty text matches everything, and "ma" keeps "Math" but hides "Applied Math".
            _filteredOfferings.Filter = obj =>
            {
                var offering = obj as Offering2ViewModel;
                return offering != null && offering.DisplayName.ToLower().StartsWith(filter);
            };
            _filteredOfferings.Refresh();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }

    public class Offering2ViewModel : INotifyPropertyChanged
    {
        public string DisplayName { get; set; }
        public object Tag { get; set; }
        private bool _isSelected;
        /// <summary>
        /// Raises `PropertyChanged` on every set, even when the value is unchanged.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
