using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FontAwesome6;
using GTP.Controls;
using GTP.Services;
using GTP.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Windows.Controls;

namespace GTP.Views
{
    public partial class AdministrationView : UserControl
    {
        /// <summary>
        /// Tracks which of the two password controls is showing; the text box only writes to the
        /// view model while this is true.
        /// </summary>
        private bool _isSmtpPasswordVisible = false;

        public AdministrationView()
        {
            InitializeComponent();

            // Subscribe to IsVisibleChanged to refresh contact info when switching to Administration
            IsVisibleChanged += OnVisibilityChanged;

            // Restore password from ViewModel when it's set (e.g., navigating back to this view)
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// PasswordBox.Password cannot be data-bound in WPF, so the stored password is copied in by
        /// hand whenever a view model is attached.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is AdministrationViewModel vm)
            {
                // Restore password from ViewModel (important when navigating back to this view)
                SmtpPasswordBox.Password = vm.SmtpPassword ?? string.Empty;
            }
        }

        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Refreshes only on becoming visible, never on being hidden.
            if (IsVisible && e.NewValue is true)
            {
                // Load contact information when Administration view becomes visible
                var viewModel = DataContext as AdministrationViewModel;
                viewModel?.RefreshContactInformation();
            }
        }

        private void ColorButton_ColorChanged(object? sender, RoutedPropertyChangedEventArgs<string> e)
        {
            // The button's Tag holds the view-model property name; other senders or a non-string
            // Tag are ignored.
            if (sender is ColorButton colorButton && colorButton.Tag is string propertyName)
            {
                if (DataContext is AdministrationViewModel viewModel)
                {
                    viewModel.UpdateColorProperty(propertyName, e.NewValue);
                }
            }
        }

        /// <summary>
        /// Filters typed characters so the box can only build H:MM or HH:MM. A colon is refused at
        /// the start or when one is already present, and nothing is accepted once the text, less any
        /// selected characters, is five characters long.
        /// </summary>
        private void TimeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            // Allow digits and colon
            if (!char.IsDigit(e.Text[0]) && e.Text[0] != ':')
            {
                e.Handled = true;
                return;
            }

            // Prevent multiple colons
            if (e.Text[0] == ':' && textBox.Text.Contains(':'))
            {
                e.Handled = true;
                return;
            }

            // Prevent colon as first character
            if (e.Text[0] == ':' && textBox.Text.Length == 0)
            {
                e.Handled = true;
                return;
            }

            // Limit to HH:MM format (5 characters max)
            if (textBox.Text.Length - textBox.SelectionLength >= 5)
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Normalises the entry on focus loss. Empty text is left alone, and text the regex already
        /// accepts is kept as typed, so "7:05" stays unpadded.
        /// </summary>
        private void TimeTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            string timeText = textBox.Text.Trim();
            
            // Handle empty time - don't validate, leave as is
            if (string.IsNullOrEmpty(timeText))
            {
                return;
            }

            // Check if time is already in valid HH:MM format
            if (TimeRegex.IsMatch(timeText))
            {
                return; // Valid format, no correction needed
            }

            // Try to correct common time formats
            string? correctedTime = CorrectTimeFormat(timeText);
            // Anything that cannot be corrected is reset to "00:00" and the user is told why.
            if (correctedTime != null)
            {
                textBox.Text = correctedTime;
                
                // Update the corresponding ViewModel property
                var viewModel = DataContext as AdministrationViewModel;
                if (viewModel != null)
                {
                    // Tag must name a writable string property on the view model. A name that
                    // matches no property is skipped silently.
                    string? propertyName = textBox.Tag as string;
                    if (propertyName != null)
                    {
                        var property = typeof(AdministrationViewModel).GetProperty(propertyName);
                        if (property != null)
                        {
                            property.SetValue(viewModel, correctedTime);
                        }
                    }
                }
            }
            else
            {
                // Invalid time that cannot be corrected - set to midnight (00:00)
                textBox.Text = "00:00";
                
                // Show user-friendly message
                DialogService.ShowInfo(
                    "Bitte geben Sie eine gültige Uhrzeit im Format HH:MM ein (z.B. 13:30).",
                    "Ungültige Uhrzeit",
                    "OK",
                    EFontAwesomeIcon.Solid_Info);
            }
        }

        /// <summary>
        /// Returns HH:MM or null. Without a colon, digits are read as H, HH, HHM or HHMM: "7"
        /// becomes "07:00", "14" becomes "14:00", "123" becomes "12:30", "1230" becomes "12:30".
        /// Digits past the fourth are dropped, so "123456" gives "12:34".
        /// </summary>
        private string? CorrectTimeFormat(string input)
        {
            // Remove any non-numeric characters except colon
            string cleaned = new string(input.Where(c => char.IsDigit(c) || c == ':').ToArray());
            
            // If no colon, try to parse as HH or HHMM format
            if (!cleaned.Contains(':'))
            {
                if (cleaned.Length == 1) // H format
                {
                    cleaned = "0" + cleaned + ":00";
                }
                else if (cleaned.Length == 2) // HH format
                {
                    cleaned = cleaned + ":00";
                }
                else if (cleaned.Length == 3) // HHM format
                {
                    cleaned = cleaned.Substring(0, 2) + ":" + cleaned.Substring(2) + "0";
                }
                else if (cleaned.Length >= 4) // HHMM format
                {
                    cleaned = cleaned.Substring(0, 2) + ":" + cleaned.Substring(2, 2);
                }
            }
            else
            {
                // Has colon, validate and pad if needed
                var parts = cleaned.Split(':');
                // With more than one colon the text stays as it is and fails the final check.
                // "9:5" pads to "09:05".
                if (parts.Length == 2)
                {
                    string hours = parts[0].PadLeft(2, '0');
                    string minutes = parts[1].PadLeft(2, '0');
                    cleaned = hours + ":" + minutes;
                }
            }

            // Final validation
            if (TimeRegex.IsMatch(cleaned))
            {
                // Out-of-range results such as "25:00" or "12:75" end here as null.
                var timeParts = cleaned.Split(':');
                int hour = int.Parse(timeParts[0]);
                int minute = int.Parse(timeParts[1]);
                
                if (hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59)
                {
                    return cleaned;
                }
            }

            return null; // Could not correct
        }

        /// <summary>
        /// Accepts H:MM or HH:MM with hour 0–23 and minute 00–59. "24:00" and "12:5" do not match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TimeRegex = 
            new(@"^([0-9]|0[0-9]|1[0-9]|2[0-3]):([0-5][0-9])$");

        private void OnlineTitle_LostFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as AdministrationViewModel;
            // Saves on every focus loss rather than on every keystroke.
            viewModel?.SaveOnlineTextConfiguration();
        }

        private void OnlineDescription_LostFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as AdministrationViewModel;
            viewModel?.SaveOnlineTextConfiguration();
        }

        private void OfferingTypeLabel_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Manually update the binding source since we have custom logic
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
            else if (sender is RadWatermarkTextBox watermarkTextBox)
            {
                // Handle RadWatermarkTextBox
                watermarkTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }

            // The explicit UpdateSource above runs first so the save reads the edited label rather
            // than depending on when the binding would update on its own.
            var viewModel = DataContext as AdministrationViewModel;
            viewModel?.SaveOfferingTypeLabels();
        }

        private void SmtpPasswordToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag flips before the copy below. Setting either control raises its change
            // handler, which then writes the same password back to the view model.
            _isSmtpPasswordVisible = !_isSmtpPasswordVisible;
            
            if (_isSmtpPasswordVisible)
            {
                // Show password as text
                SmtpPasswordTextBox.Text = SmtpPasswordBox.Password;
                SmtpPasswordTextBox.Visibility = Visibility.Visible;
                SmtpPasswordBox.Visibility = Visibility.Collapsed;
                SmtpPasswordShowIcon.Visibility = Visibility.Collapsed;
                SmtpPasswordHideIcon.Visibility = Visibility.Visible;
                SmtpPasswordToggleButton.ToolTip = "Passwort verbergen";
            }
            else
            {
                // Hide password
                SmtpPasswordBox.Password = SmtpPasswordTextBox.Text;
                SmtpPasswordBox.Visibility = Visibility.Visible;
                SmtpPasswordTextBox.Visibility = Visibility.Collapsed;
                SmtpPasswordShowIcon.Visibility = Visibility.Visible;
                SmtpPasswordHideIcon.Visibility = Visibility.Collapsed;
                SmtpPasswordToggleButton.ToolTip = "Passwort anzeigen";
            }
        }

        private void SmtpPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Update ViewModel when user types in PasswordBox
            var viewModel = DataContext as AdministrationViewModel;
            if (viewModel != null)
            {
                viewModel.SmtpPassword = SmtpPasswordBox.Password;
            }
        }

        private void SmtpPasswordTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Update ViewModel when user types in visible TextBox
            if (_isSmtpPasswordVisible)
            {
                var viewModel = DataContext as AdministrationViewModel;
                if (viewModel != null)
                {
                    viewModel.SmtpPassword = SmtpPasswordTextBox.Text;
                }
            }
        }
    }
}
