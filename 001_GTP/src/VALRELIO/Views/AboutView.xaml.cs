/*
 * Code-behind that only loads the XAML content of the about view.
 */
using System.Windows.Controls;

namespace VALRELIO.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
