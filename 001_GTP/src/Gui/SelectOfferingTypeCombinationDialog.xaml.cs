/*
 * Lets the user pick one offering type that must be present and a different one that must be
 * absent. Both combo boxes share one selection handler, which re-validates on every change and
 * enables OK only when both boxes have a selection and the two differ. The OK handler checks the
 * same rule again before copying the pair into HasType and WithoutType and setting DialogResult to
 * true, so callers should read those properties only after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GTP.Extensions;
using GTP.Types;

namespace GTP.Gui
{
    public partial class SelectOfferingTypeCombinationDialog : Window
    {
        /// <summary>
        /// Holds the enum's default value until OK succeeds.
        /// </summary>
        public OfferingType HasType { get; private set; }
        public OfferingType WithoutType { get; private set; }

        public SelectOfferingTypeCombinationDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            var allTypes = Enum.GetValues(typeof(OfferingType))
                .Cast<OfferingType>()
                .Select(t => new OfferingTypeItem(t))
                .ToList();

            HasComboBox.ItemsSource = allTypes;
            // Gives the second box its own list, while both lists hold the same item objects.
            WithoutComboBox.ItemsSource = new List<OfferingTypeItem>(allTypes);
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var has = HasComboBox.SelectedItem as OfferingTypeItem;
            var without = WithoutComboBox.SelectedItem as OfferingTypeItem;

            // While either box is still empty, OK stays disabled and no hint is shown.
            if (has == null || without == null)
            {
                OkButton.IsEnabled = false;
                ValidationText.Text = string.Empty;
                return;
            }

            // Compares the enum values, not the item objects.
            if (has.Type == without.Type)
            {
                OkButton.IsEnabled = false;
                ValidationText.Text = "Bitte zwei unterschiedliche Angebotstypen wählen.";
                return;
            }

            OkButton.IsEnabled = true;
            ValidationText.Text = string.Empty;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var has = HasComboBox.SelectedItem as OfferingTypeItem;
            var without = WithoutComboBox.SelectedItem as OfferingTypeItem;
            // Repeats the validation so that HasType and WithoutType are only ever set to two
            // different selected types.
            if (has == null || without == null || has.Type == without.Type)
            {
                return;
            }

            HasType = has.Type;
            WithoutType = without.Type;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Leaves HasType and WithoutType untouched.
            DialogResult = false;
            Close();
        }

        private sealed class OfferingTypeItem
        {
            public OfferingType Type { get; }
            public string Label { get; }

            public OfferingTypeItem(OfferingType type)
            {
                Type = type;
                // Label is the text both boxes display, through DisplayMemberPath.
                Label = type.GetDescription();
            }
        }
    }
}
