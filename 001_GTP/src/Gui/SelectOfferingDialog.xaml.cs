/*
 * Lets the user pick one offering (StudentView's quick filter "Kinder mit einem Angebot"). OK, or a
 * double-click on an entry, sets SelectedOffering and DialogResult true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GTP.Entities;
using GTP.Extensions;

namespace GTP.Gui
{
    public partial class SelectOfferingDialog : Window
    {
        public Offering SelectedOffering { get; private set; }

        public SelectOfferingDialog(List<Offering> offerings)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            OfferingsListBox.ItemsSource = offerings;
        }

        private void OfferingsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OkButton.IsEnabled = OfferingsListBox.SelectedItem != null;
        }

        private void OfferingsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (OfferingsListBox.SelectedItem != null)
                OkButton_Click(sender, e);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedOffering = OfferingsListBox.SelectedItem as Offering;
            DialogResult = true;
            Close();
        }
    }
}
