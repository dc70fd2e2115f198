/*
 * Code-behind for the about view, which only loads its markup.
 */
using System.Windows.Controls;

namespace GTP.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
