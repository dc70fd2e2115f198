// Stand-in for the RibbonView of Telerik UI for WPF: a TabControl of tabs holding groups of buttons.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Telerik.Windows.Controls
{
    public enum ButtonSize { Small, Medium, Large }

    public class RadRibbonView : TabControl { }

    /// <summary>A tab whose XAML children (the groups) go into Items and are laid out side by side.</summary>
    [ContentProperty(nameof(Items))]
    public class RadRibbonTab : TabItem
    {
        private readonly ItemsControl _groups = new() { ItemsPanel = RadRibbonGroup.HorizontalPanel };

        public RadRibbonTab() => Content = _groups;

        public ItemCollection Items => _groups.Items;
    }

    /// <summary>Buttons side by side with the header below them.</summary>
    public class RadRibbonGroup : HeaderedItemsControl
    {
        internal static readonly ItemsPanelTemplate HorizontalPanel = CreateHorizontalPanel();

        static RadRibbonGroup()
        {
            var root = new FrameworkElementFactory(typeof(StackPanel));
            root.SetValue(MarginProperty, new Thickness(4, 0, 4, 0));
            root.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(HeaderProperty));
            header.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            root.AppendChild(header);
            TemplateProperty.OverrideMetadata(typeof(RadRibbonGroup),
                new FrameworkPropertyMetadata(new ControlTemplate(typeof(RadRibbonGroup)) { VisualTree = root }));
            ItemsPanelProperty.OverrideMetadata(typeof(RadRibbonGroup), new FrameworkPropertyMetadata(HorizontalPanel));
        }

        private static ItemsPanelTemplate CreateHorizontalPanel()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            return new ItemsPanelTemplate(panel);
        }
    }

    /// <summary>Button with a Text label; the text is shown as the content when no other content is set.</summary>
    public class RadRibbonButton : Button
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(RadRibbonButton), new PropertyMetadata(null, OnTextChanged));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public ButtonSize Size { get; set; }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (RadRibbonButton)d;
            if (button.Content is null or string) button.Content = e.NewValue;
        }
    }

    /// <summary>Ribbon button that opens its DropDownContent (a context menu) below itself.</summary>
    public class RadRibbonDropDownButton : RadRibbonButton
    {
        public object DropDownContent { get; set; }

        public bool IsOpen
        {
            get => DropDownContent is ContextMenu { IsOpen: true };
            set
            {
                if (DropDownContent is not ContextMenu menu) return;
                menu.PlacementTarget = this;
                menu.DataContext = DataContext;
                menu.Placement = PlacementMode.Bottom;
                menu.IsOpen = value;
            }
        }

        protected override void OnClick()
        {
            base.OnClick();
            IsOpen = true;
        }
    }
}
