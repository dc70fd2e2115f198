/*
 * Content control for the planner dialog; it only builds its XAML layout.
 */
using System.Windows.Controls;

namespace GTP.DialogWindows;

public partial class OfferingWishPlannerContent : UserControl
{
    public OfferingWishPlannerContent()
    {
        InitializeComponent();
    }
}
