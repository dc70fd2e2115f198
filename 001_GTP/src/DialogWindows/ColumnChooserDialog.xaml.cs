/*
 * Lets the user show or hide columns of a Telerik RadGridView through a checkbox list. The
 * constructor wraps each named grid column in a ColumnViewModel, which holds a visibility flag for
 * the checkbox and a reference to the grid column itself. Checkbox changes and the two bulk
 * buttons write that flag straight into the grid column, so the grid updates while the dialog is
 * open and OK only closes it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using CheckBox = System.Windows.Controls.CheckBox;
using GTP.Extensions;

namespace GTP.DialogWindows;

/// <summary>
/// Interaction logic for ColumnChooserDialog.xaml
/// </summary>
public partial class ColumnChooserDialog
{
    public ObservableCollection<ColumnViewModel> Columns { get; set; }
    private readonly RadGridView _gridView;

    public ColumnChooserDialog(RadGridView gridView)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        _gridView = gridView;
        Columns = new ObservableCollection<ColumnViewModel>();

        // Initialize columns from grid
        foreach (var column in _gridView.Columns)
        {
            // A column with a null or empty UniqueName is left out of the list, so it cannot be
            // toggled here.
            if (!string.IsNullOrEmpty(column.UniqueName))
            {
                Columns.Add(new ColumnViewModel
                {
                    DisplayName = column.Header?.ToString() ?? column.UniqueName,
                    UniqueName = column.UniqueName,
                    IsVisible = column.IsVisible,
                    Column = column
                });
            }
        }

        ColumnList.ItemsSource = Columns;
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var column in Columns)
        {
            column.IsVisible = true;
            column.Column.IsVisible = true;
        }
    }

    private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
    {
        // First mark all columns visible
        foreach (var column in Columns)
        {
            // The grid column is set directly as well, because the Checked handler fires only for
            // checkboxes that currently exist.
            column.IsVisible = true;
            column.Column.IsVisible = true;
        }

        // Then deselect all except the first one
        foreach (var column in Columns.Skip(1))
        {
            // Because of Skip(1), the first listed column stays shown, so the grid is never left
            // with no visible column. With an empty list, both loops do nothing.
            column.IsVisible = false;
            column.Column.IsVisible = false;
        }
    }

    private void ColumnCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Events from anything other than a checkbox bound to a ColumnViewModel are ignored.
        if (sender is not CheckBox { DataContext: ColumnViewModel column }) return;

        // Update the actual column visibility
        column.Column.IsVisible = column.IsVisible;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}

public class ColumnViewModel : INotifyPropertyChanged
{
    public string? DisplayName { get; set; }
    public string? UniqueName { get; set; }
    public GridViewColumn Column { get; set; }

    private bool _isVisible;

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            // PropertyChanged is raised only on a real change, so the bulk buttons cause no update
            // for columns that already have the value.
            if (_isVisible != value)
            {
                _isVisible = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
