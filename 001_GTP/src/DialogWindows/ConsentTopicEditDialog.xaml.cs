/*
 * Edits a consent topic on a detached copy, so the caller's item stays untouched until ApplyTo is
 * called. Apply checks that a title is present and then sets DialogResult to true. The bold and
 * italic buttons wrap the current text selection in Markdown markers.
 */
using System.Windows;
using GTP.Extensions;
using GTP.ViewModels;
using Telerik.Windows.Controls;

namespace GTP.DialogWindows
{

    public partial class ConsentTopicEditDialog : Window
    {
        private readonly ConsentTopicItem _workingCopy;

        public ConsentTopicEditDialog(ConsentTopicItem source, bool isNew)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            _workingCopy = new ConsentTopicItem
            {
                Key = source.Key,
                Title = source.Title,
                Text = source.Text,
                IsActive = source.IsActive
            };
            DataContext = _workingCopy;

            Title = isNew ? "Neues Einwilligungs-Thema" : "Einwilligungs-Thema bearbeiten";
            HeaderText.Text = Title;

            Loaded += (s, e) => TitleTextBox.Focus();
        }

        /// <summary>
        /// Copies title, text and active flag back; the target's key is left as it is.
        /// </summary>
        public void ApplyTo(ConsentTopicItem target)
        {
            target.Title = _workingCopy.Title;
            target.Text = _workingCopy.Text;
            target.IsActive = _workingCopy.IsActive;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only title keeps the dialog open and returns focus to the
            // title box.
            if (string.IsNullOrWhiteSpace(_workingCopy.Title))
            {
                GTP.Services.DialogService.ShowError("Bitte geben Sie einen Titel für das Thema an.", owner: this, title: "Titel erforderlich");
                TitleTextBox.Focus();
                return;
            }

            DialogResult = true;
        }

        private void WrapBold_Click(object sender, RoutedEventArgs e)
        {
            WrapConsentSelection("**", "**");
        }

        private void WrapItalic_Click(object sender, RoutedEventArgs e)
        {
            WrapConsentSelection("*", "*");
        }

        private void WrapConsentSelection(string prefix, string suffix)
        {
            var start = ConsentTextBox.SelectionStart;
            var length = ConsentTextBox.SelectionLength;
            var selected = ConsentTextBox.Text ?? string.Empty;
            // With nothing selected, the placeholder Text is inserted at the caret, so bold at
            // caret 3 puts **Text** at index 3.
            var current = length > 0 ? selected.Substring(start, length) : "Text";
            var replacement = prefix + current + suffix;

            ConsentTextBox.Text = selected.Remove(start, length).Insert(start, replacement);
            // The selection moves past the prefix so the same words stay selected. For example,
            // selecting def (start 4, length 3) in "abc def" yields "abc **def**" with selection
            // start 6 and length 3.
            ConsentTextBox.Select(start + prefix.Length, current.Length);
            ConsentTextBox.Focus();
            // Text was set in code, so this pushes it into the bound working copy at once,
            // whatever the binding's update trigger.
            ConsentTextBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        }
    }
}
