using System.Windows.Controls;

namespace GTP.Views;

/// <summary>
/// Anwesenheiten des Tages; alles Weitere erledigt das AttendanceViewModel.
/// </summary>
public partial class AttendanceView : UserControl
{
    public AttendanceView()
    {
        InitializeComponent();
    }
}
