/*
 * Colour picker shown in ColorButton's popup: a palette of swatches and a hex field. SetColor seeds
 * the field with the current colour; a swatch click or OK raises ColorSelected with the new hex
 * value (#AARRGGBB), "Abbrechen" raises Cancel. OK stays disabled while the text is no colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GTP.Controls
{
    public partial class ColorPickerControl : UserControl
    {
        /// <summary>
        /// Bubbles up from the picker, so a containing element can handle it. OldValue carries the
        /// starting colour and NewValue the chosen one.
        /// </summary>
        public static readonly RoutedEvent ColorSelectedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(ColorSelected),
                RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<string>),
                typeof(ColorPickerControl));

        /// <summary>
        /// Bubbles like ColorSelected and carries no colour, so a handler gets no value to apply.
        /// </summary>
        public static readonly RoutedEvent CancelEvent =
            EventManager.RegisterRoutedEvent(
                nameof(Cancel),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(ColorPickerControl));

        /// <summary>
        /// Swatch values in the #AARRGGBB form that the OK path also produces from a parsed colour.
        /// </summary>
        private static readonly string[] Palette =
        {
            "#FF000000", "#FF424242", "#FF757575", "#FFBDBDBD", "#FFE0E0E0", "#FFF5F5F5", "#FFFFFFFF", "#FF6C757D",
            "#FFB71C1C", "#FFF44336", "#FFE91E63", "#FF9C27B0", "#FF673AB7", "#FF3F51B5", "#FF1976D2", "#FF2E9DE6",
            "#FF03A9F4", "#FF00BCD4", "#FF2ACACD", "#FF009688", "#FF4CAF50", "#FF8BC34A", "#FFCDDC39", "#FFFFEB3B",
            "#FFFFC107", "#FFFF9800", "#FFFF5722", "#FF795548", "#FF7370E3", "#FFE3F2FD", "#FFEDE7F6", "#FFE0F7FA"
        };

        /// <summary>
        /// Starting colour: it refills the hex field in SetColor and becomes OldValue of every
        /// ColorSelected. Only a parsable SetColor argument replaces it.
        /// </summary>
        private string _originalColor = "#FF6C757D";

        public ColorPickerControl()
        {
            InitializeComponent();
            SwatchList.ItemsSource = Palette;
        }

        public event RoutedPropertyChangedEventHandler<string> ColorSelected
        {
            add => AddHandler(ColorSelectedEvent, value);
            remove => RemoveHandler(ColorSelectedEvent, value);
        }

        public event RoutedEventHandler Cancel
        {
            add => AddHandler(CancelEvent, value);
            remove => RemoveHandler(CancelEvent, value);
        }

        /// <summary>
        /// Shows the given colour as the starting value; an unparsable value keeps the previous one.
        /// </summary>
        public void SetColor(string color)
        {
            // For example, SetColor("xyz") fails to parse, so the field is reset to the previous
            // starting colour instead of showing the bad text.
            if (TryParse(color, out _))
            {
                _originalColor = color;
            }
            HexTextBox.Text = _originalColor;
        }

        private void Swatch_Click(object sender, RoutedEventArgs e)
        {
            // A swatch's Tag string is raised exactly as stored, without the parse and reformat
            // the OK path applies.
            if (sender is FrameworkElement { Tag: string color })
            {
                RaiseColorSelected(color);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // This re-parses rather than trusting OkButton.IsEnabled. Color.ToString yields the
            // #AARRGGBB form, so an entry "#f00" is raised as "#FFFF0000".
            if (TryParse(HexTextBox.Text.Trim(), out var color))
            {
                RaiseColorSelected(color.ToString());
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(CancelEvent, this));
        }

        private void HexTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Trimming here matches the OK path, so the button state and preview agree with what
            // OK would accept.
            var valid = TryParse(HexTextBox.Text.Trim(), out var color);
            OkButton.IsEnabled = valid;
            // Text that is not a colour shows a transparent preview rather than the last valid
            // colour.
            PreviewBorder.Background = valid ? new SolidColorBrush(color) : Brushes.Transparent;
        }

        private void RaiseColorSelected(string color)
        {
            // OldValue is the starting colour, not whatever the preview showed last.
            RaiseEvent(new RoutedPropertyChangedEventArgs<string>(_originalColor, color, ColorSelectedEvent));
        }

        private static bool TryParse(string? text, out Color color)
        {
            color = default;
            // Blank text is rejected before ColorConverter, which throws on unreadable strings.
            // The catch turns any such failure into false with color left at default.
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                color = (Color)ColorConverter.ConvertFromString(text);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
