// Stand-in for RadGridView of Telerik UI for WPF: a WPF DataGrid whose columns, cells, rows, filters and edit events carry the Telerik names.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// DataGrid with Telerik-typed columns. Columns and FilterDescriptors act on the DataGrid's own
    /// columns and item filter; auto-generated columns become GridViewDataColumns; bindings set on
    /// the columns (Header, Width, Visibility) follow the grid's DataContext.
    /// </summary>
    public class RadGridView : DataGrid
    {
        public RadGridView()
        {
            CanUserAddRows = false;
            Columns = new GridViewColumnCollection(base.Columns);
            base.Columns.CollectionChanged += (s, e) => ShareDataContext(e.NewItems);
            DataContextChanged += (s, e) => ShareDataContext(base.Columns);
            FilterDescriptors.CollectionChanged += (s, e) => ApplyFilters();
        }

        public new GridViewColumnCollection Columns { get; }

        public FilterDescriptorCollection FilterDescriptors { get; } = new();

        /// <summary>
        /// Stored only, and false by default here: no grouping panel is drawn, while Telerik's grid
        /// shows its drag-to-group panel when this is true, its default.
        /// </summary>
        public bool ShowGroupPanel { get; set; }

        /// <summary>
        /// Stored only: it does not change FrozenColumnCount or show the frozen-columns splitter
        /// that Telerik's grid offers.
        /// </summary>
        public bool CanUserFreezeColumns { get; set; }

        public bool CanUserInsertRows
        {
            get => CanUserAddRows;
            set => CanUserAddRows = value;
        }

        public Visibility RowIndicatorVisibility
        {
            get => HeadersVisibility.HasFlag(DataGridHeadersVisibility.Row) ? Visibility.Visible : Visibility.Collapsed;
            set => HeadersVisibility = value == Visibility.Visible ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column;
        }

        public GridViewCellInfo CurrentCellInfo
        {
            get => base.CurrentCell.IsValid ? new GridViewCellInfo(base.CurrentCell.Item, base.CurrentCell.Column as GridViewColumn) : null;
            set => base.CurrentCell = value == null ? default : new DataGridCellInfo(value.Item, value.Column);
        }

        /// <summary>The realised cell of the current cell, or null.</summary>
        public new GridViewCell CurrentCell =>
            base.CurrentCell.IsValid && ItemContainerGenerator.ContainerFromItem(base.CurrentCell.Item) is GridViewRow row
                ? row.Cells.OfType<GridViewCell>().FirstOrDefault(c => c.Column == base.CurrentCell.Column)
                : null;

        public event EventHandler<CellEventArgs> CellLoaded;
        public new event EventHandler<GridViewSelectedCellsChangedEventArgs> SelectedCellsChanged;
        public event EventHandler<GridViewFilteredEventArgs> Filtered;
        public event EventHandler<GridViewCellEditEndedEventArgs> CellEditEnded;
        public event EventHandler<GridViewRowEditEndedEventArgs> RowEditEnded;

        public void Rebind() => Items.Refresh();

        internal void OnCellLoaded(GridViewCellBase cell) => CellLoaded?.Invoke(this, new CellEventArgs(cell));

        protected override DependencyObject GetContainerForItemOverride() => new GridViewRow();

        protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
        {
            e.Column = new GridViewDataColumn
            {
                Header = e.Column.Header,
                DataMemberBinding = (e.Column as DataGridBoundColumn)?.Binding ?? new Binding(e.PropertyName)
            };
            base.OnAutoGeneratingColumn(e);
        }

        protected override void OnSelectedCellsChanged(SelectedCellsChangedEventArgs e)
        {
            base.OnSelectedCellsChanged(e);
            SelectedCellsChanged?.Invoke(this, new GridViewSelectedCellsChangedEventArgs());
        }

        protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
        {
            base.OnCellEditEnding(e);
            if (e.Cancel) return;
            var args = new GridViewCellEditEndedEventArgs(e.EditingElement as GridViewCell, ToEditAction(e.EditAction));
            Dispatcher.BeginInvoke(() => CellEditEnded?.Invoke(this, args), DispatcherPriority.Background);
        }

        protected override void OnRowEditEnding(DataGridRowEditEndingEventArgs e)
        {
            base.OnRowEditEnding(e);
            if (e.Cancel) return;
            var args = new GridViewRowEditEndedEventArgs(e.Row as GridViewRow, ToEditAction(e.EditAction));
            Dispatcher.BeginInvoke(() => RowEditEnded?.Invoke(this, args), DispatcherPriority.Background);
        }

        private static GridViewEditAction ToEditAction(DataGridEditAction action) =>
            action == DataGridEditAction.Commit ? GridViewEditAction.Commit : GridViewEditAction.Cancel;

        private void ApplyFilters()
        {
            var filters = FilterDescriptors.OfType<FilterDescriptorBase>().ToList();
            Items.Filter = filters.Count == 0 ? null : item => filters.All(f => f.Matches(item));
            Filtered?.Invoke(this, new GridViewFilteredEventArgs());
        }

        private void ShareDataContext(IList columns)
        {
            if (columns == null) return;
            foreach (var column in columns.OfType<GridViewColumn>()) column.BindToDataContext(DataContext);
        }
    }

    /// <summary>The grid's columns, seen as GridViewColumns; every change goes to the DataGrid's own column list.</summary>
    public class GridViewColumnCollection : Collection<GridViewColumn>
    {
        internal GridViewColumnCollection(ObservableCollection<DataGridColumn> columns) : base(new ColumnList(columns)) { }

        private sealed class ColumnList : IList<GridViewColumn>
        {
            private readonly ObservableCollection<DataGridColumn> _columns;
            public ColumnList(ObservableCollection<DataGridColumn> columns) => _columns = columns;
            public GridViewColumn this[int index] { get => (GridViewColumn)_columns[index]; set => _columns[index] = value; }
            public int Count => _columns.Count;
            public bool IsReadOnly => false;
            public void Add(GridViewColumn item) => _columns.Add(item);
            public void Clear() => _columns.Clear();
            public bool Contains(GridViewColumn item) => _columns.Contains(item);
            public void CopyTo(GridViewColumn[] array, int index) => _columns.Cast<GridViewColumn>().ToList().CopyTo(array, index);
            public IEnumerator<GridViewColumn> GetEnumerator() => _columns.Cast<GridViewColumn>().GetEnumerator();
            public int IndexOf(GridViewColumn item) => _columns.IndexOf(item);
            public void Insert(int index, GridViewColumn item) => _columns.Insert(index, item);
            public bool Remove(GridViewColumn item) => _columns.Remove(item);
            public void RemoveAt(int index) => _columns.RemoveAt(index);
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>
    /// DataGrid column that shows its DataMemberBinding as text (or its CellTemplate) inside a
    /// GridViewCell and edits it in a TextBox.
    /// </summary>
    public class GridViewColumn : DataGridBoundColumn
    {
        private string _uniqueName;
        private List<(DependencyProperty Property, Binding Binding)> _contextBindings;

        /// <summary>The name set, else the path of the DataMemberBinding.</summary>
        public string UniqueName
        {
            get => _uniqueName ?? (Binding as Binding)?.Path?.Path;
            set => _uniqueName = value;
        }

        public bool IsVisible
        {
            get => Visibility == Visibility.Visible;
            set => Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public DataTemplate CellTemplate { get; set; }

        public TextAlignment TextAlignment { get; set; } = TextAlignment.Left;

        /// <summary>
        /// Stored only: headers are not aligned by it here, unlike Telerik, where it aligns the
        /// header text.
        /// </summary>
        public TextAlignment HeaderTextAlignment { get; set; } = TextAlignment.Left;

        /// <summary>
        /// Stored only: no filtering control is shown in headers here, while in Telerik a column
        /// with this true gets a filter button in its header.
        /// </summary>
        public bool CanUserFilter { get; set; } = true;

        public AggregateFunctionCollection AggregateFunctions { get; } = new();

        /// <summary>
        /// A column is outside the element tree and has no DataContext, so the bindings set on it
        /// without a source (Header, Width, Visibility ...) are bound again to the grid's DataContext.
        /// </summary>
        internal void BindToDataContext(object dataContext)
        {
            if (_contextBindings == null)
            {
                _contextBindings = new();
                var values = GetLocalValueEnumerator();
                while (values.MoveNext())
                {
                    if (BindingOperations.GetBinding(this, values.Current.Property) is { Source: null, ElementName: null, RelativeSource: null } binding)
                        _contextBindings.Add((values.Current.Property, binding));
                }
            }
            foreach (var (property, binding) in _contextBindings)
            {
                BindingOperations.SetBinding(this, property, new Binding
                {
                    Path = binding.Path,
                    Mode = binding.Mode,
                    Converter = binding.Converter,
                    ConverterParameter = binding.ConverterParameter,
                    ConverterCulture = binding.ConverterCulture,
                    StringFormat = binding.StringFormat,
                    FallbackValue = binding.FallbackValue,
                    TargetNullValue = binding.TargetNullValue,
                    Source = dataContext
                });
            }
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            var gridCell = new GridViewCell { Column = this };
            if (CellTemplate != null)
            {
                gridCell.ContentTemplate = CellTemplate;
                gridCell.SetBinding(ContentControl.ContentProperty, new Binding());
            }
            else if (Binding != null)
            {
                var text = new TextBlock { TextAlignment = TextAlignment, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
                BindingOperations.SetBinding(text, TextBlock.TextProperty, Binding);
                gridCell.Content = text;
            }
            return gridCell;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            var editor = new TextBox { TextAlignment = TextAlignment };
            if (Binding != null) BindingOperations.SetBinding(editor, TextBox.TextProperty, Binding);
            return new GridViewCell { Column = this, Content = editor };
        }

        protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
        {
            if ((editingElement as ContentControl)?.Content is not TextBox editor) return null;
            editor.Focus();
            editor.SelectAll();
            return editor.Text;
        }
    }

    public class GridViewBoundColumnBase : GridViewColumn
    {
        public BindingBase DataMemberBinding
        {
            get => Binding;
            set => Binding = value;
        }
    }

    public class GridViewDataColumn : GridViewBoundColumnBase { }

    /// <summary>
    /// Shows and edits its value as text in a TextBox, unlike Telerik's column, which edits in a
    /// combo box filled from its ItemsSource.
    /// </summary>
    public class GridViewComboBoxColumn : GridViewBoundColumnBase { }

    /// <summary>Shows and edits its DataMemberBinding in a CheckBox.</summary>
    public class GridViewCheckBoxColumn : GridViewBoundColumnBase
    {
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) => CreateCheckBox(false);

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) => CreateCheckBox(true);

        private GridViewCell CreateCheckBox(bool editable)
        {
            var box = new CheckBox { IsEnabled = editable, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            if (Binding != null) BindingOperations.SetBinding(box, ToggleButton.IsCheckedProperty, Binding);
            return new GridViewCell { Column = this, Content = box };
        }
    }

    /// <summary>A fixed column width in pixels.</summary>
    public readonly struct GridViewLength : IEquatable<GridViewLength>
    {
        public GridViewLength(double value) => Value = value;

        /// <summary>
        /// Only pixel widths exist here; Telerik's GridViewLength also has Auto, Star and
        /// size-to-content unit types.
        /// </summary>
        public double Value { get; }

        public static explicit operator GridViewLength(double value) => new(value);

        public static implicit operator DataGridLength(GridViewLength length) => new(length.Value);

        /// <summary>Compares the width that was set, not the one the layout measured.</summary>
        public static bool operator ==(DataGridLength width, GridViewLength length) =>
            width.UnitType == DataGridLengthUnitType.Pixel && width.Value == length.Value;

        public static bool operator !=(DataGridLength width, GridViewLength length) => !(width == length);

        public bool Equals(GridViewLength other) => Value == other.Value;

        public override bool Equals(object obj) => obj is GridViewLength other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>An item and a column of a grid.</summary>
    public class GridViewCellInfo
    {
        public GridViewCellInfo(object item, GridViewColumn column)
        {
            Item = item;
            Column = column;
        }

        public GridViewCellInfo(GridViewCell cell) : this(cell.DataContext, cell.Column) { }

        public object Item { get; }

        public GridViewColumn Column { get; }
    }

    public class GridViewCellEditEndedEventArgs : EventArgs
    {
        public GridViewCellEditEndedEventArgs(GridViewCell cell, GridViewEditAction editAction)
        {
            Cell = cell;
            EditAction = editAction;
        }

        public GridViewCell Cell { get; }

        public GridViewEditAction EditAction { get; }
    }

    public class GridViewRowEditEndedEventArgs : EventArgs
    {
        public GridViewRowEditEndedEventArgs(GridViewRow row, GridViewEditAction editAction)
        {
            Row = row;
            EditAction = editAction;
        }

        public GridViewRow Row { get; }

        public GridViewEditAction EditAction { get; }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    public enum GridViewEditAction { Commit, Cancel }

    /// <summary>Hosts a cell's content; paints its Background behind it. Column is the column that made it.</summary>
    public class GridViewCellBase : ContentControl
    {
        static GridViewCellBase()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            TemplateProperty.OverrideMetadata(typeof(GridViewCellBase),
                new FrameworkPropertyMetadata(new ControlTemplate(typeof(GridViewCellBase)) { VisualTree = border }));
        }

        public GridViewCellBase() => Loaded += (s, e) => this.ParentOfType<RadGridView>()?.OnCellLoaded(this);

        public GridViewColumn Column { get; set; }
    }

    public class GridViewCell : GridViewCellBase
    {
        public bool IsInEditMode => this.ParentOfType<DataGridCell>()?.IsEditing == true;
    }

    public class GridViewRow : DataGridRow
    {
        /// <summary>The realised cells of this row.</summary>
        public IEnumerable<GridViewCellBase> Cells => this.ChildrenOfType<GridViewCellBase>();
    }

    public class CellEventArgs : EventArgs
    {
        public CellEventArgs(GridViewCellBase cell) => Cell = cell;

        public GridViewCellBase Cell { get; }
    }

    /// <summary>
    /// Carries no cells here; Telerik's arguments list the added and removed cells.
    /// </summary>
    public class GridViewSelectedCellsChangedEventArgs : EventArgs { }

    /// <summary>
    /// Carries no data here; Telerik's arguments list the filter descriptors added and removed.
    /// </summary>
    public class GridViewFilteredEventArgs : EventArgs { }
}
