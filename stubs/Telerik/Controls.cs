// Stand-in for the basic controls, events and theming of Telerik UI for WPF: plain WPF controls that keep what they are given.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Telerik.Windows
{
    public class RadRoutedEventArgs : RoutedEventArgs { }

    public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);
}

namespace Telerik.Windows.Input.Touch
{
    public static class TouchManager
    {
        /// <summary>
        /// The flag is only stored and nothing here reads it, whereas setting it to false in
        /// Telerik turns off the touch support of its controls.
        /// </summary>
        public static bool IsTouchEnabled { get; set; } = true;
    }
}

namespace Telerik.Windows.Controls
{
    public class RadButton : Button { }

    public class RadToggleSwitchButton : ToggleButton { }

    public class RadProgressBar : ProgressBar { }

    public class RadListBox : ListBox { }

    public class RadComboBox : ComboBox { }

    public class RadComboBoxItem : ComboBoxItem { }

    public class RadMenuItem : MenuItem { }

    /// <summary>Editable combo box: typing picks the matching item; SelectedItems keeps the bound list.</summary>
    public class RadAutoCompleteBox : ComboBox
    {
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register(nameof(SelectedItems), typeof(IEnumerable), typeof(RadAutoCompleteBox));

        public RadAutoCompleteBox() => IsEditable = true;

        /// <summary>
        /// SelectedItems is only stored: choosing items in the box does not change it, unlike
        /// Telerik's box, where it holds the items picked in multiple selection.
        /// </summary>
        public IEnumerable SelectedItems
        {
            get => (IEnumerable)GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
        }
    }

    public class RadWatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkContentProperty =
            DependencyProperty.Register(nameof(WatermarkContent), typeof(object), typeof(RadWatermarkTextBox));

        /// <summary>
        /// Stored only: this stub gives the box no template that shows it, while Telerik's box
        /// displays the watermark while its text is empty.
        /// </summary>
        public object WatermarkContent
        {
            get => GetValue(WatermarkContentProperty);
            set => SetValue(WatermarkContentProperty, value);
        }

        /// <summary>Second name the XAML uses for <see cref="WatermarkContent"/>.</summary>
        public object Watermark
        {
            get => WatermarkContent;
            set => WatermarkContent = value;
        }
    }

    public class RadSelectionChangedEventArgs : SelectionChangedEventArgs
    {
        public RadSelectionChangedEventArgs(RoutedEvent id, IList removedItems, IList addedItems)
            : base(id, removedItems, addedItems) { }
    }

    public delegate void RadSelectionChangedEventHandler(object sender, RadSelectionChangedEventArgs e);

    /// <summary>
    /// TabControl whose selection events carry RadSelectionChangedEventArgs. PreviewSelectionChanged
    /// is raised just before SelectionChanged; both report only this control's own selection.
    /// </summary>
    public class RadTabControl : TabControl
    {
        public event RadSelectionChangedEventHandler PreviewSelectionChanged;
        public new event RadSelectionChangedEventHandler SelectionChanged;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            // Raised after the selection has already changed, and Handled on its arguments is
            // never read, so it cannot cancel the change as setting Handled does in Telerik.
            PreviewSelectionChanged?.Invoke(this, new RadSelectionChangedEventArgs(e.RoutedEvent, e.RemovedItems, e.AddedItems));
            base.OnSelectionChanged(e);
            SelectionChanged?.Invoke(this, new RadSelectionChangedEventArgs(e.RoutedEvent, e.RemovedItems, e.AddedItems));
        }
    }

    public class RadTabItem : TabItem { }

    /// <summary>TreeView with RadTreeViewItem containers and a SelectionChanged event.</summary>
    public class RadTreeView : TreeView
    {
        public event SelectionChangedEventHandler SelectionChanged;

        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent,
                e.OldValue == null ? Array.Empty<object>() : new[] { e.OldValue },
                e.NewValue == null ? Array.Empty<object>() : new[] { e.NewValue }));
        }
    }

    public class RadTreeViewItem : TreeViewItem
    {
        public RadTreeViewItem ParentItem => ItemsControlFromItemContainer(this) as RadTreeViewItem;

        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;
    }

    /// <summary>
    /// ContextMenu with the attached ContextMenu property: it becomes the element's ContextMenu,
    /// and Opening (set Handled to keep it closed) and GetClickedElement follow the element's
    /// ContextMenuOpening.
    /// </summary>
    public class RadContextMenu : ContextMenu
    {
        private DependencyObject _clickedElement;

        public event RadRoutedEventHandler Opening;

        public static new readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached(
            "ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu), new PropertyMetadata(null, OnContextMenuChanged));

        public static RadContextMenu GetContextMenu(DependencyObject element) => (RadContextMenu)element.GetValue(ContextMenuProperty);

        public static void SetContextMenu(DependencyObject element, RadContextMenu value) => element.SetValue(ContextMenuProperty, value);

        private static void OnContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement owner) return;
            owner.ContextMenu = e.NewValue as RadContextMenu;
            if (e.OldValue == null) owner.ContextMenuOpening += OnOwnerContextMenuOpening;
        }

        private static void OnOwnerContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (GetContextMenu((DependencyObject)sender) is not RadContextMenu menu) return;
            menu._clickedElement = e.OriginalSource as DependencyObject;
            var args = new RadRoutedEventArgs();
            menu.Opening?.Invoke(menu, args);
            if (args.Handled) e.Handled = true;
        }

        /// <summary>The element of type T at or above the point the menu was opened on, or null.</summary>
        public T GetClickedElement<T>() where T : DependencyObject =>
            _clickedElement as T ?? _clickedElement?.ParentOfType<T>();
    }

    public static class ParentOfTypeExtensions
    {
        /// <summary>Nearest ancestor of type T in the visual tree (logical tree where there is no visual parent).</summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (var parent = GetParent(element); parent != null; parent = GetParent(parent))
            {
                if (parent is T match) return match;
            }
            return null;
        }

        internal static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T match) yield return match;
                foreach (var descendant in child.ChildrenOfType<T>()) yield return descendant;
            }
        }

        private static DependencyObject GetParent(DependencyObject element) =>
            element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
    }

    public class Theme { }

    public class Windows11Theme : Theme { }

    public static class StyleManager
    {
        /// <summary>
        /// Only stored: setting it restyles no control here, whereas in Telerik it sets the theme
        /// applied to its controls.
        /// </summary>
        public static Theme ApplicationTheme { get; set; }
    }

    /// <summary>The Windows 11 theme's colours; kept for whoever reads them, drawn by nothing here.</summary>
    public class Windows11Palette
    {
        public static Windows11Palette Palette { get; } = new Windows11Palette();

        public bool UseSystemAccentColor { get; set; }
        public Color AccentColor { get; set; }
        public Color AccentMouseOverColor { get; set; }
        public Color AccentPressedColor { get; set; }
        public Color AccentSelectedColor { get; set; }
        public Color AccentControlBorderGradientStop1Color { get; set; }
        public Color AccentControlBorderGradientStop2Color { get; set; }
        public Color AccentControlForegroundColor { get; set; }
        public Color AlternativeColor { get; set; }
        public Color ButtonBorderGradientStop1Color { get; set; }
        public Color ButtonBorderGradientStop2Color { get; set; }
        public Color DisabledBackgroundColor { get; set; }
        public Color DisabledBorderColor { get; set; }
        public Color DisabledForegroundColor { get; set; }
        public Color FocusColor { get; set; }
        public Color FocusInnerColor { get; set; }
        public Color IconColor { get; set; }
        public Color IconSecondaryColor { get; set; }
        public Color InputBorderGradientStop1Color { get; set; }
        public Color InputBorderGradientStop2Color { get; set; }
        public Color MouseOverBorderGradientStop1Color { get; set; }
        public Color MouseOverBorderGradientStop2Color { get; set; }
        public Color MouseOverBackgroundColor { get; set; }
        public Color OverlayColor { get; set; }
        public Color PressedBackgroundColor { get; set; }
        public Color PrimaryBackgroundColor { get; set; }
        public Color PrimaryBorderColor { get; set; }
        public Color PrimaryForegroundColor { get; set; }
        public Color PrimarySolidBackgroundColor { get; set; }
        public Color PrimarySolidBorderColor { get; set; }
        public Color ReadOnlyBackgroundColor { get; set; }
        public Color ReadOnlyBorderColor { get; set; }
        public Color SecondaryBackgroundColor { get; set; }
        public Color SecondaryBorderColor { get; set; }
        public Color SecondaryForegroundColor { get; set; }
        public Color SelectedColor { get; set; }
        public Color SelectedMouseOverColor { get; set; }
        public Color SelectedUnfocusedColor { get; set; }
        public Color StrokeColor { get; set; }
        public Color SubtleColor { get; set; }
        public Color SubtleSecondaryColor { get; set; }
        public Color TertiaryBackgroundColor { get; set; }
        public Color TertiaryBorderColor { get; set; }
        public Color TertiaryForegroundColor { get; set; }
        public Color TertiarySmokeBackgroundColor { get; set; }
        public Color ValidationColor { get; set; }
    }

    public class RadDesktopAlert : ContentControl
    {
        /// <summary>How long the alert stays on screen, in milliseconds.</summary>
        public int ShowDuration { get; set; } = 5000;
    }

    /// <summary>Shows each alert in a small borderless window at the bottom right of the work area.</summary>
    public class RadDesktopAlertManager
    {
        /// <summary>
        /// useAnimation is ignored and every alert opens at the same corner spot, so several alerts
        /// overlap; Telerik's manager animates its alerts and stacks them.
        /// </summary>
        public void ShowAlert(RadDesktopAlert alert, bool useAnimation = true)
        {
            var window = new Window
            {
                Content = alert,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true
            };
            window.ContentRendered += (s, e) =>
            {
                window.Left = SystemParameters.WorkArea.Right - window.ActualWidth - 8;
                window.Top = SystemParameters.WorkArea.Bottom - window.ActualHeight - 8;
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(alert.ShowDuration) };
            timer.Tick += (s, e) => { timer.Stop(); window.Close(); };
            window.Show();
            timer.Start();
        }
    }
}

namespace Telerik.Windows.Controls.ColorPicker
{
    // No type of this namespace is used; the anchor keeps the namespace that TeacherEditView.xaml.cs imports.
    internal static class NamespaceAnchor { }
}
