/*
 * Shows the report view model's figures and does what needs the grids and charts themselves. A
 * print request from the view model carries a key; the view hands the matching grids to
 * IPrintService, which builds the preview. Whenever the view model replaces its Report, the charts
 * are redrawn through ChartDrawer; when the daily-choice history is rebuilt, the ranking chart is
 * drawn from HistoryRankPoints. DataContext changes keep the view attached to the current view
 * model only.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GTP.Services;
using GTP.Utils;
using GTP.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Charting;
using Telerik.Windows.Controls.ChartView;

namespace GTP.Views;

public partial class ReportView : UserControl
{
    public ReportView()
    {
        InitializeComponent();

        // ChartDrawer fills the first series of each pie chart.
        FullTimePieChart.Series.Add(new PieSeries());
        FullTimePieChart2.Series.Add(new PieSeries());

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ReportViewModel oldVm)
        {
            oldVm.PrintRequested -= OnPrintRequested;
            oldVm.HistoryChartsChanged -= OnHistoryChartsChanged;
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (e.NewValue is ReportViewModel newVm)
        {
            newVm.PrintRequested += OnPrintRequested;
            newVm.HistoryChartsChanged += OnHistoryChartsChanged;
            newVm.PropertyChanged += OnViewModelPropertyChanged;
            DrawCharts(newVm);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReportViewModel.Report) && sender is ReportViewModel vm)
        {
            Dispatcher.InvokeAsync(() => DrawCharts(vm));
        }
    }

    private void DrawCharts(ReportViewModel vm)
    {
        if (vm.Report == null) return;

        try
        {
            ChartDrawer.Draw(vm.Report,
                LunchStudentsChart, LunchGroupsChart,
                GroupStudentsChart, GroupGroupsChart,
                LearnTimeStudentsChart, LearnTimeGroupsChart,
                AgGroupsStudentsChart, AgGroupsGroupsChart,
                FullTimePieChart, FullTimePieChart2);
        }
        catch (Exception ex)
        {
            // A report without rows (e.g. before the first calculation) has nothing to draw.
            Serilog.Log.Debug(ex, "Charts could not be drawn");
        }
    }

    private void OnHistoryChartsChanged(object? sender, EventArgs e)
    {
        if (sender is not ReportViewModel vm) return;

        var series = new BarSeries();
        foreach (var point in vm.HistoryRankPoints)
        {
            series.DataPoints.Add(new CategoricalDataPoint { Category = point.Category, Value = point.Value });
        }

        HistoryRankChart.Series.Clear();
        HistoryRankChart.Series.Add(series);
    }

    /// <summary>
    /// The key names the report; each one goes to the IPrintService method that prints it.
    /// </summary>
    private void OnPrintRequested(object? sender, string key)
    {
        if (DataContext is not ReportViewModel vm) return;

        var printService = (Application.Current as App)?.ServiceProvider?.GetService<IPrintService>();
        if (printService == null) return;

        switch (key)
        {
            case "FullTimeOverview":
                printService.PrintFullTimeOverview(LearntimeGridView, AgGroupGridView, LunchGridView, GroupGridView, vm.Report, vm.Configuration, vm.LicenceOwner);
                break;
            case "FulltimeStudentCountOverview":
                printService.PrintFulltimeStudentCountOverview(FulltimeStudentCountGridView, vm.Report, vm.Configuration, vm.LicenceOwner);
                break;
            case "Overview":
                printService.PrintOverview(vm.Students.ToList(), vm.Offerings.ToList(), vm.Configuration, vm.LicenceOwner);
                break;
            case "FulltimeClassOverview":
                printService.PrintFulltimeClassOverview(FulltimeClassOverviewGridView, vm.Report, vm.Configuration, vm.LicenceOwner);
                break;
            case "FulltimeClassOverviewDetailed":
                printService.PrintFulltimeClassOverviewDetailed(FulltimeClassOverviewDetailedGridView, vm.Report, vm.Configuration, vm.LicenceOwner);
                break;
            case "GanztagsStundenplan":
                printService.PrintGanztagsStundenplan(vm.Offerings.ToList(), vm.Teachers.ToList(), vm.Configuration, vm.LicenceOwner);
                break;
        }
    }
}
