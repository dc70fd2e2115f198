// Stand-in for the ChartView of Telerik UI for WPF: charts and series that keep their data points; they draw nothing.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Markup;
using Telerik.Charting;

namespace Telerik.Charting
{
    public enum ChartSeriesCombineMode { None, Stack }

    public class CategoricalDataPoint
    {
        public object Category { get; set; }

        public double? Value { get; set; }
    }

    public class PieDataPoint
    {
        public object Label { get; set; }

        public double Value { get; set; }
    }
}

namespace Telerik.Windows.Controls.ChartView
{
    public abstract class CartesianSeries : Control { }

    public abstract class CategoricalSeries : CartesianSeries
    {
        public ObservableCollection<CategoricalDataPoint> DataPoints { get; } = new();
    }

    public class BarSeries : CategoricalSeries
    {
        public ChartSeriesCombineMode CombineMode { get; set; }
    }

    public class LineSeries : CategoricalSeries { }

    public class PieSeries : Control
    {
        public ObservableCollection<PieDataPoint> DataPoints { get; } = new();
    }

    [ContentProperty(nameof(Series))]
    public class RadCartesianChart : Control
    {
        public ObservableCollection<CartesianSeries> Series { get; } = new();
    }

    [ContentProperty(nameof(Series))]
    public class RadPieChart : Control
    {
        public ObservableCollection<PieSeries> Series { get; } = new();
    }
}

namespace Telerik.Windows.Controls.Chart
{
    // No type of this namespace is used; the anchor keeps the namespace that StudentView.CodeAndBusPrints.cs imports.
    internal static class NamespaceAnchor { }
}
