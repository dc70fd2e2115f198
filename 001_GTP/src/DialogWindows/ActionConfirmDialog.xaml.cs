/*
 * Shows a modal yes/no confirmation whose header gradient, confirm button colours, message card
 * and German subtitle are picked by a ConfirmKind. The constructor sets the bound texts, makes the
 * window its own DataContext and applies the kind style, which also fills the two brush fields
 * read by the hover handlers. The result reaches the caller both as DialogResult and through the
 * optional ResultCallback, which fires exactly once with false on any close that is not a confirm.
 */
using FontAwesome6;
using GTP.Extensions;
using GTP.Services;
using System;
using System.Windows;
using System.Windows.Media;

namespace GTP.DialogWindows;

public partial class ActionConfirmDialog : Window
{
    /// <summary>
    /// Normal and hover backgrounds of the confirm button, set by ApplyKindStyle and swapped on
    /// mouse enter and leave.
    /// </summary>
    private Brush? _confirmBrush;
    private Brush? _confirmHoverBrush;

    public string Message { get; }
    public string ConfirmButtonText { get; }
    public string CancelButtonText { get; }

    public Action<bool>? ResultCallback { get; set; }

    public ActionConfirmDialog(string title, string message, ConfirmKind kind,
        string confirmText, string cancelText, EFontAwesomeIcon icon)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();        

        Title = title;
        Message = message;
        ConfirmButtonText = confirmText;
        CancelButtonText = cancelText;
        // The window is its own binding source, so Message and the button texts bind straight to
        // these read-only properties.
        DataContext = this;

        HeaderIcon.Icon = icon;
        ApplyKindStyle(kind);

        // These handlers read the brush fields on every hover, so they pick up whatever
        // ApplyKindStyle stored above.
        ConfirmButton.MouseEnter += (_, _) => ConfirmButton.Background = _confirmHoverBrush;
        ConfirmButton.MouseLeave += (_, _) => ConfirmButton.Background = _confirmBrush;
    }

    /// <summary>
    /// Warning and Danger have their own palettes, and every other ConfirmKind value falls back to
    /// the primary theme. FindResource throws if a key is missing.
    /// </summary>
    private void ApplyKindStyle(ConfirmKind kind)
    {
        Color tintColor;
        Color endColor;
        Brush messageBg;
        Brush messageBorder;

        switch (kind)
        {
            case ConfirmKind.Warning:
                tintColor = (Color)FindResource("WarningColor");
                endColor = Color.FromRgb(239, 108, 0);
                _confirmBrush = (Brush)FindResource("WarningBrush");
                // Warning has no dark brush resource, so the hover brush is built from the same
                // end colour used for the header gradient.
                _confirmHoverBrush = new SolidColorBrush(endColor);
                messageBg = (Brush)FindResource("WarningBackgroundBrush");
                messageBorder = (Brush)FindResource("WarningBorderBrush");
                HeaderSubtitle.Text = "Bitte prüfen Sie die Folgen sorgfältig";
                break;

            case ConfirmKind.Danger:
                tintColor = (Color)FindResource("ErrorColor");
                endColor = (Color)FindResource("ErrorTextColor");
                _confirmBrush = (Brush)FindResource("ErrorBrush");
                _confirmHoverBrush = (Brush)FindResource("ErrorTextBrush");
                messageBg = (Brush)FindResource("ErrorBackgroundBrush");
                messageBorder = (Brush)FindResource("ErrorBorderBrush");
                HeaderSubtitle.Text = "Dieser Vorgang kann nicht rückgängig gemacht werden";
                break;

            default:
                tintColor = (Color)FindResource("PrimaryColor");
                endColor = (Color)FindResource("PrimaryDarkColor");
                _confirmBrush = (Brush)FindResource("PrimaryBrush");
                _confirmHoverBrush = (Brush)FindResource("PrimaryDarkBrush");
                messageBg = (Brush)FindResource("VeryLightBlueBrush");
                messageBorder = (Brush)FindResource("BorderBrush");
                HeaderSubtitle.Text = "Bitte bestätigen Sie diese Aktion";
                break;
        }

        // In relative coordinates the gradient runs diagonally, from the tint colour at the top
        // left to the end colour at the bottom right.
        HeaderBorder.Background = new LinearGradientBrush(tintColor, endColor,
            new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
        ConfirmButton.Background = _confirmBrush;
        MessageCard.Background = messageBg;
        MessageCard.BorderBrush = messageBorder;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        ResultCallback?.Invoke(true);
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        ResultCallback?.Invoke(false);
        Close();
    }

    /// <summary>
    /// Closing through the title bar or Alt+F4 leaves DialogResult null, so the callback still
    /// reports false. The button handlers set it to true or false first, which keeps the callback
    /// from firing twice.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (DialogResult == null)
        {
            ResultCallback?.Invoke(false);
        }
    }
}
