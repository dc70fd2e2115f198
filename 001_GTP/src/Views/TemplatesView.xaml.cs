/*
 * Loads the templates screen's markup, an empty grid, and adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using GTP.Printer;

namespace GTP.Views;

/// <summary>
/// Interaction logic for TemplatesView.xaml
/// </summary>
public partial class TemplatesView : UserControl
{
    public TemplatesView()
    {
        InitializeComponent();
    }
}
