/*
 * Shows one pupil's daily selection history and draws its trend as a line chart. The chart points
 * are rebuilt in code from the view model's item. The chart is filled once the window has loaded
 * and again whenever the view model raises ChartDataChanged.
 */
using System;
using System.Linq;
using System.Windows;
using GTP.Models;
using Telerik.Charting;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;

namespace GTP.DialogWindows
{
    public partial class DailySelectionHistoryDetailDialog : Window
    {
        private readonly DailySelectionHistoryDetailDialogViewModel _viewModel;

        public DailySelectionHistoryDetailDialog(
            DailySelectionHistoryReportItem item,
            Func<int, HistoryChartPoint, string, System.Threading.Tasks.Task<DailySelectionHistoryReportItem>> setStatusAsync)
        {
            InitializeComponent();
            GTP.Extensions.WindowExtensions.ApplyThemeTitleBar(this);
            _viewModel = new DailySelectionHistoryDetailDialogViewModel(item, setStatusAsync);
            DataContext = _viewModel;

            Loaded += (_, _) => UpdateTrendChart();
            _viewModel.ChartDataChanged += (_, _) => UpdateTrendChart();
        }

        private void UpdateTrendChart()
        {
            // Only the first series is used, and only if it is a LineSeries; otherwise the chart
            // is left unchanged.
            if (TrendChart.Series.Count == 0) return;
            if (TrendChart.Series[0] is not LineSeries lineSeries) return;

            lineSeries.DataPoints.Clear();
            // Points marked NotHeld are skipped, so those days get no plotted value.
            foreach (var point in _viewModel.Item.Points.Where(p => !p.NotHeld))
            {
                lineSeries.DataPoints.Add(new CategoricalDataPoint
                {
                    Category = point.Category,
                    Value = point.Value
                });
            }

            // Forces a fresh measure and layout so the replaced points are drawn at once.
            TrendChart.InvalidateMeasure();
            TrendChart.UpdateLayout();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
