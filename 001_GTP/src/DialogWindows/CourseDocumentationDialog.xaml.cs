/*
 * Opens course documentation for one offering. The view model comes from the service provider and
 * gets this window as its DialogWindow. It is initialized with the offering only after it is bound
 * as DataContext.
 */
using System.Windows;
using GTP.Entities;
using GTP.Extensions;
using GTP.ViewModels;
using GTP.DialogWindows;
using GTP.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GTP.DialogWindows
{

	public partial class CourseDocumentationDialog : Window
	{
		private readonly CourseDocumentationDialogViewModel _viewModel;

		public CourseDocumentationDialog(Offering offering)
		{
			InitializeComponent();
			this.ApplyThemeTitleBar();

			_viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<CourseDocumentationDialogViewModel>();
			DataContext = _viewModel;
			_viewModel.DialogWindow = this;

			_viewModel.Initialize(offering);
		}
	}
}
