/*
 * Loads the XAML-defined content only; it has no code-behind logic.
 */
using System.Windows.Controls;

namespace GTP.Views
{
    public partial class TemplatesView : UserControl
    {
        public TemplatesView()
        {
            InitializeComponent();
        }
    }
}
