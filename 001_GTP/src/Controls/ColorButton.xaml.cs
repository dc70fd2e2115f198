/*
 * Shows a button painted in the hex color held by SelectedColor and lets the user change it
 * through a popup picker. A click seeds the picker with the current color and opens the popup. A
 * selection writes the new color to SelectedColor, closes the popup and raises the bubbling
 * ColorChanged event with the old and new values. Cancel only closes the popup. Every change to
 * SelectedColor, whether from a binding, code or the picker, repaints the button through the
 * property-changed callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GTP.Controls
{
    /// <summary>
    /// Wiederverwendbare ColorButton-Komponente mit ColorPicker-Integration
    /// Kann überall verwendet werden wo Farbauswahl benötigt wird
    /// </summary>
    public partial class ColorButton : UserControl
    {
        /// <summary>
        /// Stores the color as a hex string that defaults to #6C757D, the same grey
        /// UpdateButtonAppearance falls back to; every change of the stored value runs
        /// OnSelectedColorChanged to repaint.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(
                nameof(SelectedColor),
                typeof(string),
                typeof(ColorButton),
                new PropertyMetadata("#6C757D", OnSelectedColorChanged));

        /// <summary>
        /// Bubbles up the visual tree, so a parent can handle ColorChanged from any nested
        /// ColorButton; it is raised only by a picker selection, not by setting SelectedColor from
        /// code or a binding.
        /// </summary>
        public static readonly RoutedEvent ColorChangedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(ColorChanged),
                RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<string>),
                typeof(ColorButton));

        public ColorButton()
        {
            InitializeComponent();
            // WPF does not run the change callback for a default value, so the initial grey is
            // painted here explicitly.
            UpdateButtonAppearance();
        }

        /// <summary>
        /// Aktuell ausgewählte Farbe (Hex-Format)
        /// </summary>
        public string SelectedColor
        {
            get => (string)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var colorButton = d as ColorButton;
            colorButton?.UpdateButtonAppearance();
        }

        /// <summary>
        /// Event wenn Farbe geändert wird
        /// </summary>
        public event RoutedPropertyChangedEventHandler<string>? ColorChanged
        {
            add => AddHandler(ColorChangedEvent, value);
            remove => RemoveHandler(ColorChangedEvent, value);
        }

        private void ColorDisplayButton_Click(object sender, RoutedEventArgs e)
        {
            // Öffne ColorPicker mit aktueller Farbe
            ColorPicker.SetColor(SelectedColor);
            // Seeding the picker before opening makes it start from the current color rather than
            // from whatever it showed last.
            ColorPickerPopup.IsOpen = true;
        }

        private void ColorPicker_ColorSelected(object sender, RoutedPropertyChangedEventArgs<string> e)
        {
            // Farbe übernehmen
            var oldColor = SelectedColor;
            // oldColor is captured before this assignment so the event can report the previous
            // value; the assignment itself triggers the repaint through OnSelectedColorChanged.
            SelectedColor = e.NewValue;

            // ColorPicker schließen
            ColorPickerPopup.IsOpen = false;

            // Event weiterleiten
            var args = new RoutedPropertyChangedEventArgs<string>(oldColor, e.NewValue, ColorChangedEvent);
            // Raised on every selection, even when the picked color equals the previous one.
            RaiseEvent(args);
        }

        private void ColorPicker_Cancel(object sender, RoutedEventArgs e)
        {
            // ColorPicker schließen ohne Änderung
            ColorPickerPopup.IsOpen = false;
        }

        private void UpdateButtonAppearance()
        {
            // Skips repainting while the named button field is not yet assigned; the constructor
            // repaints again after InitializeComponent.
            if (ColorDisplayButton == null) return;

            // A null or unparsable SelectedColor makes ConvertFromString throw, so the catch
            // paints the default grey with white text and records it in Tag, while SelectedColor
            // itself keeps the bad value.
            try
            {
                // Button-Hintergrund auf gewählte Farbe setzen
                var backgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(SelectedColor));
                ColorDisplayButton.Background = backgroundBrush;

                // Tag für Referenz setzen
                ColorDisplayButton.Tag = SelectedColor;

                // Kontrastfarbe für den Text berechnen
                var contrastColor = GetContrastColor(SelectedColor);
                ColorDisplayButton.Foreground = new SolidColorBrush(contrastColor);
            }
            catch
            {
                // Fallback auf Default-Farbe
                ColorDisplayButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6C757D"));
                ColorDisplayButton.Foreground = Brushes.White;
                ColorDisplayButton.Tag = "#6C757D";
            }
        }

        /// <summary>
        /// Weights the channels 0.299, 0.587 and 0.114 to get a brightness from 0 to 255 and
        /// chooses black above 128; for #6C757D that is 0.299*108 + 0.587*117 + 0.114*125 ≈ 115.2,
        /// so the text is white.
        /// </summary>
        private Color GetContrastColor(string hexColor)
        {
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(hexColor);
                // Berechne die Luminanz und wähle Schwarz oder Weiß
                var luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B);
                return luminance > 128 ? Colors.Black : Colors.White;
            }
            catch
            {
                // Input that cannot be parsed as a color yields black.
                return Colors.Black;
            }
        }
    }
}
