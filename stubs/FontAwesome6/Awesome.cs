// Stand-in for ImageAwesome (FontAwesome6.Fonts.Net) and SvgAwesome (FontAwesome6.Svg.Net): they keep the icon and its colours; they draw no glyph.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.fontawesome.com/icons/fonts", "FontAwesome6.Fonts")]
[assembly: XmlnsDefinition("http://schemas.fontawesome.com/icons/", "FontAwesome6.Svg")]

namespace FontAwesome6.Fonts
{
    public class ImageAwesome : Image
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(EFontAwesomeIcon), typeof(ImageAwesome));

        public static readonly DependencyProperty PrimaryColorProperty =
            DependencyProperty.Register(nameof(PrimaryColor), typeof(Brush), typeof(ImageAwesome));

        /// <summary>
        /// Spin is registered with no default and no change callback, so setting it starts no
        /// rotation here, whereas the library's ImageAwesome and SvgAwesome start a spin animation
        /// when Spin is set to true.
        /// </summary>
        public static readonly DependencyProperty SpinProperty =
            DependencyProperty.Register(nameof(Spin), typeof(bool), typeof(ImageAwesome));

        public static readonly DependencyProperty ForegroundProperty = Control.ForegroundProperty.AddOwner(typeof(ImageAwesome));

        public EFontAwesomeIcon Icon
        {
            get => (EFontAwesomeIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public Brush PrimaryColor
        {
            get => (Brush)GetValue(PrimaryColorProperty);
            set => SetValue(PrimaryColorProperty, value);
        }

        public bool Spin
        {
            get => (bool)GetValue(SpinProperty);
            set => SetValue(SpinProperty, value);
        }

        public Brush Foreground
        {
            get => (Brush)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }
    }
}

namespace FontAwesome6.Svg
{
    using FontAwesome6.Fonts;

    public class SvgAwesome : Viewbox
    {
        public static readonly DependencyProperty IconProperty = ImageAwesome.IconProperty.AddOwner(typeof(SvgAwesome));

        public static readonly DependencyProperty PrimaryColorProperty = ImageAwesome.PrimaryColorProperty.AddOwner(typeof(SvgAwesome));

        public static readonly DependencyProperty SpinProperty = ImageAwesome.SpinProperty.AddOwner(typeof(SvgAwesome));

        public static readonly DependencyProperty ForegroundProperty = Control.ForegroundProperty.AddOwner(typeof(SvgAwesome));

        public EFontAwesomeIcon Icon
        {
            get => (EFontAwesomeIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public Brush PrimaryColor
        {
            get => (Brush)GetValue(PrimaryColorProperty);
            set => SetValue(PrimaryColorProperty, value);
        }

        public bool Spin
        {
            get => (bool)GetValue(SpinProperty);
            set => SetValue(SpinProperty, value);
        }

        public Brush Foreground
        {
            get => (Brush)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }
    }
}
