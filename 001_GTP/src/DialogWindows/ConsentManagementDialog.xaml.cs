/*
 * Builds the consent management window around a view model taken from the application's service
 * provider. The status grid always starts with three fixed pupil columns and gets one extra column
 * per status topic. The whole column set is rebuilt whenever the view model raises
 * StatusTopicsChanged. Double-clicking the topics grid runs the view model's edit command.
 */
using System.Windows;
using Telerik.Windows.Controls;
using GTP.ViewModels;
using GTP.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace GTP.DialogWindows
{

	public partial class ConsentManagementDialog : Window
	{
		private readonly ConsentManagementDialogViewModel _viewModel;

		public ConsentManagementDialog()
		{
			InitializeComponent();
			this.ApplyThemeTitleBar();

			_viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<ConsentManagementDialogViewModel>();
			DataContext = _viewModel;
			_viewModel.DialogWindow = this;

			// This is subscribed after DataContext and DialogWindow are set. The direct call below
			// fills the columns once for the topics already present.
			_viewModel.StatusTopicsChanged += (s, e) => RebuildStatusColumns();
			RebuildStatusColumns();
		}

		private void RebuildStatusColumns()
		{
			// Clearing first keeps repeated rebuilds from stacking duplicate columns.
			StatusGrid.Columns.Clear();
			StatusGrid.Columns.Add(new GridViewDataColumn { Header = "Nachname", DataMemberBinding = new System.Windows.Data.Binding("LastName"), Width = new GridViewLength(150) });
			StatusGrid.Columns.Add(new GridViewDataColumn { Header = "Vorname", DataMemberBinding = new System.Windows.Data.Binding("FirstName"), Width = new GridViewLength(150) });
			StatusGrid.Columns.Add(new GridViewDataColumn { Header = "Klasse", DataMemberBinding = new System.Windows.Data.Binding("ClassName"), Width = new GridViewLength(90) });

			foreach (var topic in _viewModel.StatusTopics)
			{
				var template = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
				// Each topic's key goes into an indexer path, so a topic with key 7 binds every
				// row to Cells[7].Text and Cells[7].Tooltip.
				template.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
					new System.Windows.Data.Binding($"Cells[{topic.Key}].Text"));
				template.SetBinding(System.Windows.Controls.TextBlock.ToolTipProperty,
					new System.Windows.Data.Binding($"Cells[{topic.Key}].Tooltip"));
				template.SetValue(System.Windows.Controls.TextBlock.VerticalAlignmentProperty,
					System.Windows.VerticalAlignment.Center);
				template.SetValue(System.Windows.Controls.TextBlock.MarginProperty,
					new System.Windows.Thickness(4, 0, 4, 0));

				StatusGrid.Columns.Add(new GridViewDataColumn
				{
					Header = topic.Title,
					DataMemberBinding = new System.Windows.Data.Binding($"Cells[{topic.Key}].Text"),
					CellTemplate = new System.Windows.DataTemplate { VisualTree = template },
					IsReadOnly = true,
					MinWidth = 120
				});
			}
		}

		private void TopicsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Null is passed both when asking whether the command can run and when running it.
			if (_viewModel.EditTopicCommand.CanExecute(null))
				_viewModel.EditTopicCommand.Execute(null);
		}
	}
}
