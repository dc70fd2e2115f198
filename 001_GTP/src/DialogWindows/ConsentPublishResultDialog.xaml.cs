/*
 * Reports how many consent topics are visible and how many are not after publishing. The caption
 * is singular only for exactly one active topic, so zero and two both read as plural. All values
 * are set before DataContext, so bindings see them without change notifications.
 */
using System.Windows;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class ConsentPublishResultDialog : Window
    {
        public int ActiveTopics { get; }
        public int InactiveTopics { get; }
        public string ActiveTopicsCaption { get; }

        public ConsentPublishResultDialog(int activeTopics, int inactiveTopics)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            ActiveTopics = activeTopics;
            InactiveTopics = inactiveTopics;
            ActiveTopicsCaption = activeTopics == 1 ? "Thema sichtbar" : "Themen sichtbar";
            DataContext = this;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
