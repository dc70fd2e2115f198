using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Entities;
using GTP.Extensions;
using GTP.Models;
using GTP.Services;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using GTP.Views;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using GTP.Config;
using Microsoft.Extensions.DependencyInjection;
using GTP.DialogWindows;
using GTP.ViewModels;
using GTP.Dialogs;
using FontAwesome6;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Pdf;
using MigraDoc.Rendering;
using System.Windows.Controls;
using System.Diagnostics;
using ClosedXML.Excel;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using System.Windows.Threading;
using Microsoft.Win32;
using GTP.Types;

namespace GTP.ViewModels
{
	public partial class StudentViewModel : ViewModelBase
	{
		public StudentViewModel(IDataServiceProxy unitOfWork, ILogger<StudentViewModel> logger, GTP.Config.IConfigurationService configurationService, IServiceProvider serviceProvider,
			IBackupService backupService, INotificationService notificationService, IStudentCopyPasteService copyPasteService, 
			IStudentDataService dataService, IStudentUndoService undoService, IStudentValidationService validationService, IStudentStatisticsService statisticsService, IStudentClassChangeService classChangeService, IStudentReplaceOfferingsService replaceOfferingsService) : base(logger)
		{
			_dataServiceProxy = unitOfWork;
			_logger = logger;
			_configurationService = configurationService;
			_serviceProvider = serviceProvider;
			_backupService = backupService;
			_notificationService = notificationService;
			_copyPasteService = copyPasteService;
			_dataService = dataService;
			_undoService = undoService;
			_validationService = validationService;
			_statisticsService = statisticsService;
			_classChangeService = classChangeService;
			_replaceOfferingsService = replaceOfferingsService;
			
			// Initialize undo manager with default capacity
			_undoManager = new UndoActionService(null, 50);
			
			// Create and initialize the help view model
			HelpViewModel = _serviceProvider.GetRequiredService<HelpViewModel>();
			
			SubscribeToLabelChanges();
			
			// Initialize empty collection - data will be loaded on demand
			Students = new System.Collections.ObjectModel.ObservableCollection<Student>();

			// Initialize search debounce timer
			_searchDebounceTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(300)
			};
			// The timer is restarted on every keystroke in OnStudentSearchTextChanged, so
			// filtering runs only once typing pauses for 300 ms; stopping it here makes each pause
			// filter exactly once.
			_searchDebounceTimer.Tick += (s, e) =>
			{
				_searchDebounceTimer.Stop();
				FilterStudents();
			};

			// Subscribe to copy/paste service events
			if (_copyPasteService != null)
			{
				_copyPasteService.CopyPasteStateChanged += OnCopyPasteStateChanged;
			}

			// Subscribe to data service changes
			WeakEventManager<IDataServiceProxy, GTPPersistence.Repositories.EntityTypeChangedEventArgs>.AddHandler(
				_dataServiceProxy, "EntityTypeChanged", OnEntityTypeChanged);
		}

		public HelpViewModel HelpViewModel { get; }

		public async Task InitializeAsync()
		{
			await InitializeWithExistingDataAsync();
		}

		protected override async Task InitializeWithExistingDataAsync()
		{
			// Always reload the data from the repository to ensure fresh references after context recreation
			await Application.Current.Dispatcher.InvokeAsync(() =>
			{
				// Update the collection with property change notification
				Students = new ObservableCollection<Student>(_dataServiceProxy.StudentsCollection);
				OnPropertyChanged(nameof(Students));

				// Load dropdown data for dialogs
				DropDownOfferings = Offerings.ToList();
				DropDownSchoolClasses = SchoolClasses.ToList();
				
				// Ensure dropdown collections are also updated
				OnPropertyChanged(nameof(DropDownOfferings));
				OnPropertyChanged(nameof(DropDownSchoolClasses));

				// Update the count label with the new data
				UpdateCountLabel();
			}, DispatcherPriority.DataBind);
		}

		/// <summary>
		/// Access to application configuration
		/// </summary>
		public Config.Configuration Configuration => _configurationService.Configuration;

		/// <summary>
		/// Display labels for offering types (dynamic) - for backward compatibility with XAML
		/// </summary>
		public string GroupUntil13LabelDisplay => OfferingType.GROUP_UNTIL_13.GetDescription();
		public string LunchLabelDisplay => OfferingType.LUNCH.GetDescription();
		public string LearnTimeLabelDisplay => OfferingType.LEARN_TIME.GetDescription();
		public string AgLabelDisplay => OfferingType.AG.GetDescription();

		/// <summary>
		/// Subscribe to label change events
		/// </summary>
		private void SubscribeToLabelChanges()
		{
			var labelService = _serviceProvider?.GetService<OfferingTypeLabelService>();
			if (labelService != null)
			{
				labelService.LabelsChanged += (s, e) =>
				{
					// Notify UI that all label display properties have changed
					OnPropertyChanged(nameof(GroupUntil13LabelDisplay));
					OnPropertyChanged(nameof(LunchLabelDisplay));
					OnPropertyChanged(nameof(LearnTimeLabelDisplay));
					OnPropertyChanged(nameof(AgLabelDisplay));
				};
			}
		}


		/// <summary>
		/// Whether SMTP is configured for email sending
		/// </summary>
		public bool IsSmtpConfigured => Configuration?.IsSmtpConfigured ?? false;
		
		/// <summary>
		/// Get access to the configuration service
		/// </summary>
		public GTP.Config.IConfigurationService ConfigurationService => _configurationService;

		/// <summary>
		/// Get the full licence information including issuer/owner
		/// </summary>
		public string LicenceOwner => Configuration?.LicenceOwner ?? "Nicht lizenziert";

		/// <summary>  
		/// Get access to teachers collection
		/// </summary>  
		public System.Collections.ObjectModel.ObservableCollection<GTP.Entities.Teacher> Teachers => _dataServiceProxy.TeachersCollection;

		/// <summary>
		/// Get access to school classes collection
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<SchoolClass> SchoolClasses => _dataServiceProxy.SchoolClassesCollection;

		/// <summary>
		/// Get access to offerings for dropdown - this replaces OfferingsViewModel.Offerings
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<Offering> Offerings => _dataServiceProxy.OfferingsCollection;

		/// <summary>
		/// List of all offerings for dropdown selection
		/// </summary>
		public List<Offering> DropDownOfferings { get; private set; }

		/// <summary>
		/// List of all school classes for dropdown selection
		/// </summary>
		public List<SchoolClass> DropDownSchoolClasses { get; private set; }

		/// <summary>
		/// Computed offerings for Monday
		/// </summary>
		public IEnumerable<Offering> OfferingsMonday => Offerings.Where(o => o.Day == Day.MONDAY).OrderBy(o => o.OfferingType).ThenBy(o => o.Acronym);

		/// <summary>
		/// Computed offerings for Tuesday
		/// </summary>
		public IEnumerable<Offering> OfferingsTuesday => Offerings.Where(o => o.Day == Day.TUESDAY).OrderBy(o => o.OfferingType).ThenBy(o => o.Acronym);

		/// <summary>
		/// Computed offerings for Wednesday
		/// </summary>
		public IEnumerable<Offering> OfferingsWednesday => Offerings.Where(o => o.Day == Day.WEDNESDAY).OrderBy(o => o.OfferingType).ThenBy(o => o.Acronym);

		/// <summary>
		/// Computed offerings for Thursday
		/// </summary>
		public IEnumerable<Offering> OfferingsThursday => Offerings.Where(o => o.Day == Day.THURSDAY).OrderBy(o => o.OfferingType).ThenBy(o => o.Acronym);

		/// <summary>
		/// Computed offerings for Friday
		/// </summary>
		public IEnumerable<Offering> OfferingsFriday => Offerings.Where(o => o.Day == Day.FRIDAY).OrderBy(o => o.OfferingType).ThenBy(o => o.Acronym);

		[RelayCommand]
		private async Task RefreshStudentsAsync()
		{
			// Remove all filters before refreshing data
			RemoveFilter(); // Remove filters before reloading
			
			Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "RefreshStudentsAsync started. IsLoading before: {IsLoading}", IsLoading);
			
			// Clear undo manager as we're reloading all data from database
			_undoManager.Clear();
			UndoCommand.NotifyCanExecuteChanged();
			
			try
			{
				await ExecuteWithLoadingAsync(LoadDataAsync, message: "Kinder werden aktualisiert...");
				Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "RefreshStudentsAsync completed. IsLoading after: {IsLoading}", IsLoading);
			}
			catch (Exception ex)
			{
				Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Error during RefreshStudentsAsync. IsLoading: {IsLoading}", IsLoading);
				// Rethrown after logging, so the caller of the command sees the failure.
				throw;
			}
		}

		[RelayCommand]
		private async Task NewStudentAsync()
		{
			// Create a fresh view model for each dialog
			var viewModel = new StudentEditViewModel(_dataServiceProxy, _serviceProvider.GetRequiredService<ILogger<StudentEditViewModel>>(), null, SchoolClasses.ToList(), Offerings.ToList());

			var dialog = new StudentEditView
			{
				DataContext = viewModel,
				Owner = WindowHelper.GetSafeOwner()
			};

			var dialogResult = dialog.ShowDialog();
			if (dialogResult == true)
			{
				// Update UI only after dialog says SAVE was successful.
				await ExecuteWithLoadingAsync(LoadStudentsAsync, message: "Kinder werden aktualisiert...");
			}
		}

		[RelayCommand(CanExecute = nameof(CanEditOrDelete))]
		private async Task EditStudentAsync()
		{
			if (SelectedStudent == null) return;
			
			var currentStudent = SelectedStudent;
			
			// Create a fresh view model for each dialog
			var editViewModel = new StudentEditViewModel(_dataServiceProxy, _serviceProvider.GetRequiredService<ILogger<StudentEditViewModel>>(), currentStudent, SchoolClasses.ToList(), Offerings.ToList(),  true);
			
			var dialog = new StudentEditView
			{
				DataContext = editViewModel,
				Owner = WindowHelper.GetSafeOwner()
			};
			
			editViewModel.ContinueWithNextRequested += (sender, student) =>
			{
				// The next student is taken from the visible, possibly filtered, list; when the
				// edited student is last or not in the list, the dialog closes as saved.
				var currentIndex = Students.IndexOf(Students.FirstOrDefault(s => s.Id == student.Id));
				if (currentIndex >= 0 && currentIndex < Students.Count - 1)
				{
					var nextStudent = Students[currentIndex + 1];
					SelectedStudent = nextStudent;
					currentStudent = nextStudent;
					editViewModel.UpdateStudent(nextStudent);
				}
				else
				{
					// No more students, close dialog
					dialog.DialogResult = true;
					dialog.Close();
				}
			};
			
			var dialogResult = dialog.ShowDialog();
			if (dialogResult == true)
			{
				// Update UI only after dialog says SAVE was successful.
				await ExecuteWithLoadingAsync(LoadStudentsAsync, message: "Kinder werden aktualisiert...");
			}
		}

		[RelayCommand(CanExecute = nameof(CanEditOrDelete))]
		private Task DeleteStudentAsync()
		{
			if (SelectedStudent == null) return Task.CompletedTask;

			// Check for dependencies using the validation service
			var dependenciesWarning = _validationService.GetStudentDependenciesWarning(SelectedStudent);

			DialogService.ShowDeleteConfirm(
				objectName: $"{SelectedStudent.LastName}, {SelectedStudent.FirstName}",
				callback: async (bool result) =>
				{
					if (result)
					{
						await ExecuteWithLoadingAsync(async () =>
						{
							try
							{
								// Single delete operation with safe entity access
								await _dataService.DeleteStudentAsync(SelectedStudent.Id);
								await LoadStudentsAsync();
							}
							catch (Exception ex)
							{
								Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Error deleting student");
								DialogService.ShowError(
									$"Fehler beim Löschen des Kindes: {ex.Message}");
							}
						}, message: "Kind wird gelöscht...");
					}
				},
				warningMessage: dependenciesWarning
			);
			return Task.CompletedTask;
		}

		[RelayCommand(CanExecute = nameof(CanEditOrDelete))]
		private Task CopyToClassAsync()
		{
			if (SelectedStudent == null) return Task.CompletedTask;

			// Get all students from the same class except the selected one
			var classMates = Students
				.Where(s => s.SchoolClassId == SelectedStudent.SchoolClassId && s.Id != SelectedStudent.Id)
				.OrderBy(s => s.LastName)
				.ThenBy(s => s.FirstName)
				.ToList();
			var classStudents = classMates
				.Select(s => new StudentSelectionItem 
				{ 
					FirstName = s.FirstName, 
					LastName = s.LastName,
					ClassName = s.SchoolClass?.Name ?? "",
					IsSelected = true
				})
				.ToList();

			if (!classStudents.Any())
			{
				DialogService.ShowInfo(
					"Es sind keine anderen Kinder in dieser Klasse vorhanden.",
					"Keine Kinder gefunden");
				return Task.CompletedTask;
			}

			var dialog = new SelectStudentsDialog(
				classStudents,
				"Angebote auf Klasse anwenden",
				$"Wählen Sie die Kinder aus der Klasse {SelectedStudent.SchoolClass.Name} aus, auf die die Angebote aller Tage von {SelectedStudent.FirstName} {SelectedStudent.LastName} übertragen werden sollen.\n\nAlle eventuell bereits zugewiesenen Angebote werden überschrieben!")
			{
				Owner = WindowHelper.GetSafeOwner(),
				Title = $"Angebote auf Klasse {SelectedStudent.SchoolClass.Name} anwenden"
			};

			if (dialog.ShowDialog() == true)
			{
				var selectedStudentItems = dialog.SelectedStudents.ToList();
				if (!selectedStudentItems.Any())
				{
					DialogService.ShowInfo(
						"Es wurden keine Kinder ausgewählt.",
						"Keine Auswahl");
					return Task.CompletedTask;
				}

				// Find the actual student entities for the selected items by position, not by name
				var tickedStudents = classMates.Where((s, i) => classStudents[i].IsSelected).ToList();
				var selectedStudents = Students.Where(s => tickedStudents.Contains(s)).ToList();

				// Open preview dialog
				var previewResult = new ApplyToClassResult
				{
					SourceStudent = SelectedStudent,
					TargetStudents = selectedStudents,
					ParticipationsToCopy = SelectedStudent.Participations.ToList()
				};
				var previewDialog = new ApplyToClassPreviewDialog(previewResult, _dataServiceProxy, _logger);
				previewDialog.Owner = WindowHelper.GetSafeOwner();
				
				if (previewDialog.ShowDialog() == true)
				{
					// Refresh the UI
					RefreshGridRequested?.Invoke(this, EventArgs.Empty);
					
					_notificationService.ShowSuccess(
						"Angebote übertragen",
						"Die Angebote wurden erfolgreich auf die ausgewählten Kinder übertragen.",
						durationMs: 4000);
				}
			}

			return Task.CompletedTask;
		}

		[RelayCommand]
		private void ToggleCopyMode()
		{
			_copyPasteService?.HandleCopyPasteOperation();
		}

		[RelayCommand]
		private void CancelCopyMode()
		{
			var shouldShowDialog = _copyPasteService?.HandleEscapeKey();
			
			// HandleEscapeKey returns null outside copy mode; any non-null value, true or false,
			// shows the confirmation.
			if (shouldShowDialog.HasValue)
			{
				// Show confirmation dialog on UI thread
				DialogService.ShowConfirm(
					message: "Möchten Sie alle durchgeführten Änderungen übernehmen?",
					callback: (acceptChanges) =>
					{
						// Use fire-and-forget pattern for async operations from sync commands
						_ = Task.Run(async () => await ProcessEscapeDecisionAsync(acceptChanges));
					},
					confirmText: "Ja",
					cancelText: "Nein"
				);
			}
		}

		[RelayCommand]
		private void HandleCopyPaste()
		{
			_copyPasteService?.HandleCopyPasteOperation();
		}

		[RelayCommand]
		private void HandleEscape()
		{
			var shouldShowDialog = _copyPasteService?.HandleEscapeKey();
			
			if (shouldShowDialog.HasValue)
			{
				// Show confirmation dialog on UI thread
				DialogService.ShowConfirm(
					message: "Möchten Sie alle durchgeführten Änderungen übernehmen?",
					callback: (acceptChanges) =>
					{
						// Use fire-and-forget pattern for async operations from sync commands
						_ = Task.Run(async () => await ProcessEscapeDecisionAsync(acceptChanges));
					},
					confirmText: "Ja",
					cancelText: "Nein"
				);
			}
		}

		[RelayCommand(CanExecute = nameof(CanUndo))]
		private void Undo()
		{
			var action = _undoManager.PopAction();
			if (action != null)
			{
				Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, $"Performing undo for: {action}");
				
				// Request undo action through event - no direct grid access
				UndoRequested?.Invoke(this, new UndoActionEventArgs 
				{ 
					Action = action
				});
				
				// Update can execute state
				UndoCommand.NotifyCanExecuteChanged();
				
				Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, $"Undo completed. Remaining undo actions: {_undoManager.UndoCount}");
			}
		}

		/// <summary>
		/// Remove all applied filters
		/// </summary>
		[RelayCommand]
		private void RemoveFilter()
		{
			// Raise filter request event to clear all filters
			FilterRequested?.Invoke(this, new FilterEventArgs { ClearFilters = true });

			// Update UI state
			FilterDescription = "";
			HasStudentFilters = false;
		}

		[RelayCommand]
		private void ShowWeekView()
		{
			ViewMode = StudentViewMode.Week;
			ViewModeChangeRequested?.Invoke(this, new ViewModeEventArgs { ViewMode = StudentViewMode.Week });
		}

		[RelayCommand]
		private void ShowPresenceView()
		{
			ViewMode = StudentViewMode.Presence;
			ViewModeChangeRequested?.Invoke(this, new ViewModeEventArgs { ViewMode = StudentViewMode.Presence });
		}

		[RelayCommand]
		private async Task ClearAllOfferingsAsync()
		{
			// Show school year change dialog
			var configurationService = _serviceProvider.GetService<GTP.Config.IConfigurationService>();
			var schoolYearDialog = new SchoolYearChangeDialog(configurationService)
			{
				Owner = WindowHelper.GetSafeOwner()
			};

			if (schoolYearDialog.ShowDialog() == true)
			{
				await ExecuteWithLoadingAsync(async () =>
				{
					// Perform school year change with class change option
					await _classChangeService.PerformSchoolYearChangeAsync(schoolYearDialog.PerformClassChange);

					// Retract online data if requested
					if (schoolYearDialog.RetractOfferings || schoolYearDialog.RetractSelections || schoolYearDialog.RetractCodes)
					{
						var apiClient = _serviceProvider.GetService<GTP.Services.OnlineParentApp.OnlineParentAppApiClient>();
						var dataService = _serviceProvider.GetService<GTP.Services.IDataService>();

						if (apiClient != null && dataService != null)
						{
							try
							{
								var allStudents = await dataService.GetAllStudentsAsync();
								var allOfferings = await dataService.GetAllOfferingsAsync();
								var uploadedStudents = allStudents.Where(s => s.OnlineRegistrationUploadedAt.HasValue).ToList();
								var publishedOfferings = allOfferings.Where(o => o.OnlinePublishedAt.HasValue).ToList();
								GTP.Services.OnlineParentApp.RetractAllResult retractResult = null;

								// If offerings are being retracted, also unpublish everything
								if (schoolYearDialog.RetractOfferings)
								{
									Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
										"Ziehe Angebote und Anmeldungen während Schuljahreswechsel zurück");
									retractResult = await apiClient.RetractAllOfferingsAsync(schoolYearDialog.RetractCodes, dataService, uploadedStudents, publishedOfferings);
								}
								else if (schoolYearDialog.RetractSelections)
								{
									// Only retract selections if offerings weren't retracted
									Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
										"Ziehe Anmeldungen während Schuljahreswechsel zurück");
									retractResult = await apiClient.RetractAllSelectionsAsync(schoolYearDialog.RetractCodes, dataService, uploadedStudents);
								}
								else if (schoolYearDialog.RetractCodes)
								{
									// Only delete code if nothing else was selected (orphaned code scenario)
									Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
										"Lösche Anmelde-Codes während Schuljahreswechsel");
									retractResult = await apiClient.RetractAllSelectionsAsync(true, dataService, uploadedStudents);
								}

								// The client reports a failed server call in its result instead of throwing.
								if (retractResult?.Success == false)
									DialogService.ShowError(
										$"Die Online-Daten konnten nicht zurückgezogen werden:\n{retractResult.Message}",
										"Fehler");
							}
							catch (Exception ex)
							{
								Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex,
									"Fehler beim Zurückziehen der Online-Daten während Schuljahreswechsel");
								DialogService.ShowError(
									$"Die Online-Daten konnten nicht zurückgezogen werden:\n{ex.Message}",
									"Fehler");
							}
						}
					}

					// Reload all data
					await LoadDataAsync();

					// Refresh the UI
					RefreshGridRequested?.Invoke(this, EventArgs.Empty);
				}, message: "Schuljahreswechsel wird durchgeführt...");
			}
		}

		[RelayCommand(CanExecute = nameof(CanPrint))]
		private void Print()
		{
			// Request printing through event - no direct grid access
			try
			{
				PrintRequested?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Error during print operation");
				DialogService.ShowError(
				$"Fehler beim Drucken: {ex.Message}");
			}
		}

		[RelayCommand]
		private async Task CreateManualBackupAsync()
		{
			try
			{
				var backupName = $"Datensicherung vom {DateTime.Now:dd.MM.yyyy HH:mm}";
				var statistics = _statisticsService.GenerateBackupStatistics();
				await _backupService.CreateBackupAsync(backupName, null, statistics);
				Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Manual backup created from StudentView: " + backupName);
				
				// Show notification
				_notificationService.ShowSuccess(
					"Datensicherung erfolgreich",
					"Die Sicherung wurde erfolgreich erstellt.",
					durationMs: 4000);
			}
			catch (Exception ex)
			{
				Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Error creating manual backup from StudentView");
				DialogService.ShowError(
				  $"Fehler beim Erstellen der Datensicherung: {ex.Message}");
			}
		}

		[RelayCommand]
		private async Task ImportStudentParticipationsFromExcelAsync()
		{
			var openDialog = new Microsoft.Win32.OpenFileDialog
			{
				Filter = "Excel Dateien (*.xlsx)|*.xlsx|Excel 2003 (*.xls)|*.xls",
				Title = "Excel-Datei mit Schüler-Zuordnungen auswählen"
			};
			if (openDialog.ShowDialog() == true)
			{
				await ExecuteWithLoadingAsync(async () =>
				{
					try
					{
						var importService = _serviceProvider.GetRequiredService<ImportMasterdataService>();
						var preview = await importService.ImportStudentParticipationsFromExcelAsync(openDialog.FileName);
						
						var dlg = new StudentParticipationImportDialog(preview, _dataServiceProxy, _logger)
						{
							Owner = WindowHelper.GetSafeOwner()
						};
						if (dlg.ShowDialog() == true)
						{
							await LoadStudentsAsync();
							RefreshGridRequested?.Invoke(this, EventArgs.Empty);
						}
					}
					catch (Exception ex)
					{
						Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Error importing student participations from Excel");
						DialogService.ShowError(
							$"Fehler beim Import: {ex.Message}",
							"Import-Fehler");
					}
				}, message: "Excel-Datei wird eingelesen...");
			}
		}

		[RelayCommand]
		private async Task DownloadStudentParticipationsTemplateAsync()
		{
			var saveDialog = new SaveFileDialog
			{
				Filter = "Excel Dateien (*.xlsx)|*.xlsx",
				FileName = "Schüler_Zuordnungen_Vorlage.xlsx",
				Title = "Vorlage für Schüler-Zuordnungen speichern"
			};
			if (saveDialog.ShowDialog() == true)
			{
				await ExecuteWithLoadingAsync(async () =>
				{
					try
					{
						var importService = _serviceProvider.GetRequiredService<ImportMasterdataService>();
						await importService.CreateStudentParticipationsTemplateAsync(saveDialog.FileName);
						DialogService.ShowSuccess(
							$"Die Vorlage wurde erfolgreich nach\n{saveDialog.FileName}\ngespeichert.",
							"Vorlage erstellt");
					}
					catch (Exception ex)
					{
						Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Error creating student participations template");
						DialogService.ShowError(
							$"Fehler beim Erstellen der Vorlage: {ex.Message}",
							"Fehler");
					}
				}, message: "Vorlage wird erstellt...");
			}
		}

		[RelayCommand(CanExecute = nameof(CanEditOrDelete))]
		private async Task GridDoubleClickAsync()
		{
			// Call the existing EditStudentAsync method
			await EditStudentAsync();
		}

		[RelayCommand(CanExecute = nameof(GetCanReplaceOfferings))]
		private async Task ReplaceOfferingsByClassAsync()
		{
			// The command acts on the cell set through SetCurrentCell, not on SelectedStudent.
			if (_currentCellStudent == null || !_currentCellDay.HasValue)
				return;

			var result = await _replaceOfferingsService.ShowReplaceOfferingsDialogAsync(_currentCellStudent, _currentCellDay.Value, ReplaceMode.ByClass);

			if (result.Success)
			{
				await LoadStudentsAsync();
				// Force grid refresh to update visual state of replaced offerings
				RefreshGridRequested?.Invoke(this, EventArgs.Empty);
				// Force reset of current cell state after refresh
				SetCurrentCell(null, null);
			}
			else if (!string.IsNullOrEmpty(result.ErrorMessage))
			{
				DialogService.ShowError(result.ErrorMessage, "Fehler");
			}
		}

		[RelayCommand(CanExecute = nameof(GetCanReplaceOfferings))]
		private async Task ReplaceOfferingsByNameAsync()
		{
			if (_currentCellStudent == null || !_currentCellDay.HasValue)
				return;

			var result = await _replaceOfferingsService.ShowReplaceOfferingsDialogAsync(_currentCellStudent, _currentCellDay.Value, ReplaceMode.ByName);

			if (result.Success)
			{
				await LoadStudentsAsync();
				// Force grid refresh to update visual state of replaced offerings
				RefreshGridRequested?.Invoke(this, EventArgs.Empty);
				// Force reset of current cell state after refresh
				SetCurrentCell(null, null);
			}
			else if (!string.IsNullOrEmpty(result.ErrorMessage))
			{
				DialogService.ShowError(result.ErrorMessage, "Fehler");
			}
		}

		[RelayCommand]
		private async Task BatchAssignOfferingsAsync()
		{
			try
			{
				var batchViewModel = new BatchOfferingsAssignmentViewModel(_dataServiceProxy,
					_serviceProvider.GetRequiredService<ILogger<BatchOfferingsAssignmentViewModel>>(),
					Students.ToList(),
					Offerings.ToList());

				var dialog = new BatchOfferingsAssignmentDialog
				{
					DataContext = batchViewModel,
					Owner = WindowHelper.GetSafeOwner()
				};

				var dialogResult = dialog.ShowDialog();
				if (dialogResult == true)
				{
					// Update UI only after dialog says SAVE was successful.
					await ExecuteWithLoadingAsync(LoadStudentsAsync, message: "Angebots-Zuweisungen werden aktualisiert...");
					
					// Refresh the grid to show the updated assignments
					RefreshGridRequested?.Invoke(this, EventArgs.Empty);
				}
			}
			catch (Exception ex)
			{
				Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Error showing batch offerings assignment dialog");
				DialogService.ShowError(
					$"Fehler beim Öffnen des Dialogs: {ex.Message}",
					"Fehler");
			}
		}

		[RelayCommand]
		private void ClearStudentSearch()
		{
			_searchDebounceTimer.Stop();
			StudentSearchText = string.Empty;
		}

		[RelayCommand]
		private async Task RetractOnlineSelectionsAsync()
		{
			try
			{
				_logger.LogInformation("Öffne Dialog zum Zurückziehen der Online-Anmeldungen");

				var dialog = new RetractSelectionsDialog
				{
					Owner = WindowHelper.GetSafeOwner()
				};

				var result = dialog.ShowDialog();

				if (result == true)
				{
					// Refresh data to show changes
					await ExecuteWithLoadingAsync(LoadStudentsAsync, message: "Kinder werden aktualisiert...");
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Fehler beim Öffnen des RetractSelections-Dialogs");
				DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
			}
		}

		[RelayCommand]
		private async Task DeleteStudentsWithoutOfferingsAsync()
		{
			try
			{
				_logger.LogInformation("Öffne Dialog zum Löschen von Kindern ohne Angebote");

				// Get all students without offerings
				var allStudents = await _dataServiceProxy.GetAllStudentsAsync();
				var studentsWithoutOfferings = allStudents.Where(s => !s.Participations.Any()).ToList();

				var dialog = new DeleteStudentsWithoutOfferingsDialog(
					studentsWithoutOfferings,
					async (studentId) =>
					{
						// Each deletion goes through the student data service; the list is
						// reloaded only if the dialog returns true.
						await _dataService.DeleteStudentAsync(studentId);
					},
					() => { } // No cache update for students
				)
				{
					Owner = WindowHelper.GetSafeOwner()
				};

				var result = dialog.ShowDialog();

				if (result == true)
				{
					// Refresh data to show changes
					await ExecuteWithLoadingAsync(LoadStudentsAsync, message: "Kinder werden aktualisiert...");
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Fehler beim Öffnen des DeleteStudentsWithoutOfferings-Dialogs");
				DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
			}
		}

		[RelayCommand]
		private async Task OnlineImportAsync()
		{
			try
			{
				_logger.LogInformation("Öffne Dialog für Online-Import");

				var dialog = new OnlineImportDialog();

				if (dialog.ShowDialog() == true)
				{
					_logger.LogInformation("Import-Dialog geschlossen, lade Daten neu");
					await ExecuteWithLoadingAsync(LoadStudentsAsync, message: "Kinder werden aktualisiert...");
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Fehler beim Öffnen des Online-Import-Dialogs");
				DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
			}
		}

		[RelayCommand]
		private async Task RegisterNewStudentCodes()
		{
			try
			{
				_logger.LogInformation("Öffne Dialog zum Nachmelden von Codes");

				var dialog = new RegisterStudentCodesDialog();
				// Data is reloaded whatever the dialog result, since codes may have been
				// registered before it closed.
				dialog.ShowDialog();

				// Reload data to show new codes
				await InitializeWithExistingDataAsync();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Fehler beim Öffnen des RegisterStudentCodes-Dialogs");
				DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
			}
		}

		[RelayCommand]
		private void ShowOnlineSelectionStatus()
		{
			try
			{
				_logger.LogInformation("Öffne Dialog für Wahl-Status");

				var dialog = new OnlineSelectionStatusDialog
				{
					Owner = WindowHelper.GetSafeOwner()
				};
				dialog.ShowDialog();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Fehler beim Öffnen des Wahl-Status-Dialogs");
				DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
			}
		}

		[RelayCommand]
		private void OpenOnlineRegistration(Student student)
		{
			try
			{
				if (student == null || !student.IsOnlineRegistrationActive)
				{
					_logger.LogWarning("Online-Anmeldung kann nicht geöffnet werden - Student oder Code nicht aktiv");
					return;
				}

				// A trailing slash is trimmed so the joined address never contains a double slash.
				var baseUrl = _configurationService.Configuration.OnlineParentAppUrl ?? "https://parent-portal.example/online";
				if (baseUrl.EndsWith("/"))
				{
					baseUrl = baseUrl.TrimEnd('/');
				}

				// The code is escaped as a query value; the log line records only the base path,
				// not the code.
				var url = $"{baseUrl}/angebote?code={Uri.EscapeDataString(student.OnlineRegistrationCode)}";
				_logger.LogInformation("Öffne Online-Anmeldung für {Student}: {Url}", $"{student.FirstName} {student.LastName}", $"{baseUrl}/angebote");

				Process.Start(new ProcessStartInfo
				{
					FileName = url,
					UseShellExecute = true
				});
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Fehler beim Öffnen der Online-Anmeldung");
				DialogService.ShowError($"Fehler beim Öffnen der Online-Anmeldung:\n{ex.Message}", "Fehler");
			}
		}

		/// <summary>
		/// Returns true if items can be edited or deleted
		/// </summary>
		private bool CanEditOrDelete()
		{
			return SelectedStudent != null;
		}

		/// <summary>
		/// Check if printing is currently allowed
		/// </summary>
		private bool CanPrint()
		{
			return !IsLoading;
		}

		/// <summary>
		/// Check if undo is currently possible
		/// </summary>
		private bool CanUndo()
		{
			// Undo is blocked while loading so it cannot act on students that are being replaced.
			return _undoManager.HasUndoActions && !IsLoading;
		}

		/// <summary>
		/// React to loading state changes
		/// </summary>
		protected override void OnLoadingStateChanged(bool isLoading)
		{
			base.OnLoadingStateChanged(isLoading); // Call base class implementation first
			
			// Notify command states that they might need to be re-evaluated
			PrintCommand.NotifyCanExecuteChanged();
			UndoCommand.NotifyCanExecuteChanged();
		}

		/// <summary>
		/// Loads all data from the database using the central data service
		/// </summary>
		protected override async Task LoadDataAsync()
		{
			await ExecuteLoadOperationAsync(async () =>
			{
				// Load core data that all views need
				await _dataServiceProxy.LoadDataAsync();
				// Students are updated through the collection update call after loading
			}, updateDropdowns: true, errorMessage: "Error loading students");
		}

		/// <summary>
		/// Loads only students collection - used after individual student operations to avoid full data reload
		/// </summary>
		private async Task LoadStudentsAsync()
		{
			await ExecuteLoadOperationAsync(async () =>
			{
				// Load only students - optimized for student-only operations
				await _dataServiceProxy.LoadEntityTypeAsync<Student>();
			}, updateDropdowns: false, errorMessage: "Error loading students");
		}

		/// <summary>
		/// Shared method for data loading operations with unified error handling
		/// </summary>
		private async Task ExecuteLoadOperationAsync(Func<Task> loadOperation, bool updateDropdowns, string errorMessage)
		{
			// The short delay yields once so the loading indicator set by ExecuteWithLoadingAsync
			// can render before the load starts.
			try
			{
				// Small delay to ensure UI updates are processed
				await Task.Delay(10);

				// Execute the actual load operation
				await loadOperation();

				// Update collections and UI
				await UpdateStudentsCollectionAsync(updateDropdowns);
				
				// Reset current cell state after data reload to ensure proper context menu command behavior
				SetCurrentCell(null, null);
			}
			catch (Exception ex)
			{
				// Load errors are logged and shown but not rethrown, so callers such as
				// RefreshStudentsAsync keep running after a failed load.
				Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, errorMessage);
				await Application.Current.Dispatcher.InvokeAsync(() =>
				{
					DialogService.ShowError(
						$"Die Kinder konnten nicht geladen werden:\n{ex.Message}",
						"Fehler beim Laden");
				});
			}
		}

		/// <summary>
		/// Updates students collection with current data - replaces collections entirely for proper WPF binding
		/// Optimized for data load operations by replacing collection instead of individual add/remove operations
		/// </summary>
		private async Task UpdateStudentsCollectionAsync(bool updateDropdowns)
		{
			// All collection swaps run on the dispatcher at DataBind priority, because they may be
			// reached from background work such as ProcessEscapeDecisionAsync started with
			// Task.Run.
			await Application.Current.Dispatcher.InvokeAsync(() =>
			{
				// Update Students collection - replace entirely for proper binding
				var sortedStudents = _dataServiceProxy.StudentsCollection.OrderBy(s => s.SchoolClass?.Name).ThenBy(s => s.LastName).ToList();
				
				// A new collection replaces the old one instead of adding and removing items, so
				// the grid rebinds once per reload rather than once per student.
				Students = new ObservableCollection<Student>(sortedStudents);
				OnPropertyChanged(nameof(Students));
				
				// Clear SelectedStudent if it no longer exists after collection replacement
				if (SelectedStudent != null)
				{
					// The selection is dropped when its Id is gone after reload; Edit, Delete and
					// CopyToClass then become disabled through OnSelectedStudentChanged.
					if (!sortedStudents.Any(s => s.Id == SelectedStudent.Id))
					{
						SelectedStudent = null;
					}
				}
				
				// Update dropdown collections only when needed (offerings/school classes changed)
				if (updateDropdowns)
				{
					DropDownOfferings = Offerings.ToList();
					DropDownSchoolClasses = SchoolClasses.ToList();
					OnPropertyChanged(nameof(DropDownOfferings));
					OnPropertyChanged(nameof(DropDownSchoolClasses));
				}
				
				// Update the count label
				UpdateCountLabel();
			}, DispatcherPriority.DataBind);
		}

		/// <summary>
		/// Method to handle copy operation - delegates to copy/paste service
		/// </summary>
		public void HandleCopyOperation(Student student, Day day, CopyItem[] items)
		{
			_copyPasteService?.HandleCopyOperation(student, day, items);
		}

		/// <summary>
		/// Method to handle paste operation - delegates to copy/paste service with undo tracking
		/// </summary>
		public async Task<CopyPasteResult> HandlePasteOperationAsync(Student targetStudent, Day targetDay)
		{
			// Without a copy/paste service the paste always fails and nothing is pushed on the
			// undo stack.
			var result = _copyPasteService != null
				? await _copyPasteService.HandlePasteOperationAsync(targetStudent, targetDay)
				: new CopyPasteResult { Success = false };

			// Track undo action for successful paste operations (outside DB transaction)
			if (result?.Success == true)
			{
				// The undo entry is recorded only after the paste succeeded, so a failed paste
				// never leaves an undo step that would revert nothing.
				_undoManager.PushAction(targetStudent, targetDay, "Paste operation");
				UndoCommand.NotifyCanExecuteChanged();
			}

			// A null result from the service is turned into a failure, so callers never receive
			// null.
			return result ?? new CopyPasteResult { Success = false };
		}

		/// <summary>
		/// Method to handle undo operation - delegates to undo service
		/// </summary>
		public async Task HandleUndoAsync(Student student, Day day)
		{
			await _undoService.HandleUndoAsync(student, day);
		}

		/// <summary>
		/// Reset all undo states - delegates to undo service
		/// </summary>
		public void ResetAllUndoStates()
		{
			_undoService.ResetAllUndoStates(Students);
		}

		/// <summary>
		/// Update the filter description and enable filter button
		/// </summary>
		public void UpdateFilterDescription(string description, int? filteredCount = null)
		{
			FilterDescription = description;
			HasStudentFilters = !string.IsNullOrEmpty(description);

			// Update label with filter info
			if (filteredCount.HasValue)
			{
				var totalCount = _dataServiceProxy.StudentsCollection?.Count ?? 0;
				// Same label rule as UpdateCountLabel, but with a count supplied by the grid
				// filter instead of the Students collection.
				if (filteredCount == totalCount)
				{
					CountLabel = $"{filteredCount} von {totalCount} Kinder";
				}
				else
				{
					CountLabel = $"{filteredCount} von {totalCount} Kinder (gefiltert)";
				}
				if (!string.IsNullOrEmpty(FilterDescription))
				{
					CountLabel += $" | {FilterDescription}";
				}
			}
			else
			{
				// Update count display when filter is removed
				UpdateCountLabel();
			}
		}

		/// <summary>
		/// Set the current cell for context menu commands
		/// </summary>
		public void SetCurrentCell(Student student, Day? day)
		{
			_logger.LogDebug($"SetCurrentCell called: Student={student?.FirstName} {student?.LastName}, Day={day}");
			_currentCellStudent = student;
			_currentCellDay = day;
			// Check if replace offerings is possible
			var canReplace = GetCanReplaceOfferings();
			CanReplaceOfferings = canReplace;
			_logger.LogDebug($"SetCurrentCell result: CanReplaceOfferings={canReplace}");
			
			ReplaceOfferingsByClassCommand.NotifyCanExecuteChanged();
			ReplaceOfferingsByNameCommand.NotifyCanExecuteChanged();
		}

		/// <summary>
		/// Check if replace offerings commands can execute
		/// </summary>
		private bool GetCanReplaceOfferings()
		{
			// Without a replace service both replace commands stay disabled.
			return _replaceOfferingsService?.CanReplaceOfferings(_currentCellStudent, _currentCellDay) ?? false;
		}


		/// <summary>
		/// Save student changes to the database
		/// </summary>
		public async Task SaveStudentAsync(Student student)
		{
			await _dataService.SaveStudentAsync(student);
		}

		/// <summary>
		/// Save student changes with proper concurrency handling for copy/paste operations.
		/// Returns true if the operation can continue, false if it should be cancelled.
		/// </summary>
		public async Task<bool> SafeSaveStudentAsync(Student student)
		{
			try
			{
				await _dataService.SaveStudentAsync(student);
				return true; // Success
			}
			catch (DbUpdateConcurrencyException ex)
			{
				_logger.LogWarning(ex, "Direct concurrency conflict while saving student {StudentId} in copy/paste operation", student.Id);

				// The dialog receives the refresh command as a callback, so a reload it triggers
				// clears filters and the undo stack like a manual refresh.
				var dialog = new DataConflictDialog(async () => await RefreshStudentsCommand.ExecuteAsync(null))
				{
					Owner = WindowHelper.GetSafeOwner()
				};

				var dialogResult = dialog.ShowDialog();
				return dialogResult == true && dialog.ShouldReloadData;
			}
			catch (System.InvalidOperationException ex) when (ex.InnerException is DbUpdateConcurrencyException)
			{
				// Check if there are any preserved participation values (data conflict resolution)
				var hasPreservedParticipations = _dataServiceProxy.StudentsCollection.Any(s =>
					s.OldParticipationsFriday != null || s.OldParticipationsThursday != null ||
					s.OldParticipationsWednesday != null || s.OldParticipationsTuesday != null ||
					s.OldParticipationsMonday != null);

				_logger.LogWarning(ex, "Concurrency conflict while saving student {StudentId} in copy/paste operation", student.Id);
				
				if (hasPreservedParticipations)
				{
					// Signal that copy mode should be ended due to data staleness
					_logger.LogInformation("Processing copy mode escape due to optimistic locking conflict");
					ExitCopyModeRequested?.Invoke(this, EventArgs.Empty);
				}

				var dialog = new DataConflictDialog(async () => await RefreshStudentsCommand.ExecuteAsync(null))
				{
					Owner = WindowHelper.GetSafeOwner()
				};
				
				var dialogResult = dialog.ShowDialog();
				return dialogResult == true && dialog.ShouldReloadData;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error saving student {StudentId} in copy/paste operation", student.Id);
				
				var dialog = new DataConflictDialog(async () => await RefreshStudentsCommand.ExecuteAsync(null))
				{
					Owner = WindowHelper.GetSafeOwner()
				};
				
				var dialogResult = dialog.ShowDialog();
				return dialogResult == true && dialog.ShouldReloadData;
			}
		}

		/// <summary>
		/// Show tab switching blocked notification - delegates to copy/paste service
		/// </summary>
		public void SetTabSwitchingAllowed(bool canSwitch, string reason = "")
		{
			SetTabSwitchAllowed(canSwitch, reason);
		}

		/// <summary>
		/// Show notification when expert mode changes are accepted or canceled
		/// </summary>
		public void ShowExpertModeNotification(bool acceptedChanges)
		{
			// The count is read from the undo stack before any reset, so it must run before the
			// stack is cleared; with 0 entries the message says there were no changes.
			var numberOfChanges = UndoManager.UndoCount;
			if (acceptedChanges)
			{
				if (numberOfChanges == 1)
				{
					_notificationService.ShowSuccess(
						"Angebote aktualisiert",
						"1 Tag wurde erfolgreich aktualisiert.",
						durationMs: 4000);
				}
				else if (numberOfChanges >= 1)
				{
					_notificationService.ShowSuccess(
						"Angebote aktualisiert",
						$"{numberOfChanges} Tage wurden erfolgreich aktualisiert.",
						durationMs: 4000);
				}
				else
				{
					_notificationService.ShowSuccess(
						"Angebote aktualisiert",
						"Es gab keine Änderungen.",
						durationMs: 4000);
				}
			}
			else
			{
				_notificationService.ShowInfo(
					"Änderungen rückgängig",
					"Alle Änderungen wurden rückgängig gemacht.",
					durationMs: 3000);
			}

		}

		/// <summary>
		/// Handle copy paste state changes from the service
		/// </summary>
		private void OnCopyPasteStateChanged(object sender, CopyPasteStateChangedEventArgs e)
		{
			// Tab switching follows copy mode: while tabs are disabled, a switch is refused with
			// the ESC hint as reason.
			CurrentCursor = e.Cursor;
			TabsEnabled = e.TabsEnabled;
			TabsEnabledChanged?.Invoke(this, e.TabsEnabled);
			
			// Update tab switching allowed state
			SetTabSwitchAllowed(e.TabsEnabled, e.TabsEnabled ? "" : "Tab-Wechsel ist im Kopiermodus nicht möglich. Drücken Sie ESC zum Beenden.");
			
			// Notify computed properties that might change
			OnPropertyChanged(nameof(IsCopyModeActive));
			OnPropertyChanged(nameof(CopyButtonText));
			OnPropertyChanged(nameof(CopyGroupHeader));
		}

		/// <summary>
		/// Handle entity type changed events from data service
		/// </summary>
		private async void OnEntityTypeChanged(object sender, GTPPersistence.Repositories.EntityTypeChangedEventArgs e)
		{
			// Handle specific entity type changes that affect this view
			if (e.EntityType == typeof(Student) && e.Operation == "Load")
			{
				// Students collection has been updated, update UI
				try
				{
					await UpdateStudentsCollectionAsync(false);
				}
				catch (Exception ex)
				{
					Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Error updating students collection from entity change event");
				}
			}
			else if (e.EntityType == typeof(Offering) && e.Operation == "Load")
			{
				// Offerings have been updated - refresh Students to update navigation properties
				try
				{
					Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Offering collection changed, refreshing Students to update navigation properties");
					await UpdateStudentsCollectionAsync(true);  // true = also update dropdowns
				}
				catch (Exception ex)
				{
					Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Error updating students collection after offering changes");
				}
			}
		}

		/// <summary>
		/// Handle escape key from view - delegates to copy/paste service
		/// Returns true if dialog should be shown, null if not in copy mode
		/// </summary>
		public bool? HandleEscapeKeyFromView()
		{
			return _copyPasteService?.HandleEscapeKey();
		}

		/// <summary>
		/// Handle expert mode decision asynchronously to prevent UI blocking
		/// </summary>
		public async Task ProcessEscapeDecisionAsync(bool acceptChanges)
		{
			// Both branches end by resetting undo states; rejecting first reverts every change
			// through the copy/paste service.
			await ExecuteWithLoadingAsync(async () =>
			{
				if (acceptChanges)
				{
					// Clear undo actions
					_undoService.ResetAllUndoStates(Students);
				}
				else
				{
					// Revert all changes
					await _copyPasteService.RevertAllChangesAsync();

					// Clear undo actions
					_undoService.ResetAllUndoStates(Students);
				}
				// Notify the user about the changes
				await Application.Current.Dispatcher.InvokeAsync(() =>
				{
					ShowExpertModeNotification(acceptChanges);
					RefreshGridRequested?.Invoke(this, EventArgs.Empty);
				});
			}, message: acceptChanges ? "Änderungen werden übernommen..." : "Änderungen werden rückgängig gemacht...");
		}

		[ObservableProperty]
		private Student _selectedStudent;

		/// <summary>
		/// Filter students based on search text
		/// </summary>
		private void FilterStudents()
		{
			// Filtering builds a new collection from the data service, so the sort applied in
			// UpdateStudentsCollectionAsync is not kept here; whitespace-only text counts as no
			// search.
			if (string.IsNullOrWhiteSpace(StudentSearchText))
			{
				// No filter - show all students
				Students = new ObservableCollection<Student>(_dataServiceProxy.StudentsCollection);
			}
			else
			{
				// Filter students by name
				var filteredStudents = _dataServiceProxy.StudentsCollection
					.Where(student =>
						student.FirstName?.IndexOf(StudentSearchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
						student.LastName?.IndexOf(StudentSearchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
						student.SchoolClass?.Name?.IndexOf(StudentSearchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
						student.BusInfo?.IndexOf(StudentSearchText, StringComparison.OrdinalIgnoreCase) >= 0)
					.ToList();
				Students = new ObservableCollection<Student>(filteredStudents);
			}
			UpdateCountLabel();
		}

		[ObservableProperty]
		private string _countLabel;

		/// <summary>
		/// Update the count display label
		/// </summary>
		private void UpdateCountLabel()
		{
			var totalCount = _dataServiceProxy.StudentsCollection?.Count ?? 0;
			var filteredCount = Students?.Count ?? 0;
			if (totalCount == filteredCount)
			{
				CountLabel = $"{filteredCount} von {totalCount} Kinder";
			}
			else
			{
				CountLabel = $"{filteredCount} von {totalCount} Kinder (gefiltert)";
			}
			if (!string.IsNullOrEmpty(FilterDescription))
			{
				CountLabel += $" | {FilterDescription}";
			}
		}

		/// <summary>
		/// Update command states when the selection changes
		/// </summary>
		partial void OnSelectedStudentChanged(Student value)
		{
			// Update command states
			EditStudentCommand.NotifyCanExecuteChanged();
			DeleteStudentCommand.NotifyCanExecuteChanged();
			GridDoubleClickCommand.NotifyCanExecuteChanged();
			CopyToClassCommand.NotifyCanExecuteChanged();
			
			// Update CopyToClassButtonEnabled property
			CopyToClassButtonEnabled = value != null;
		}

		[ObservableProperty]
		private ObservableCollection<Student> _students;
		
		[ObservableProperty]
		private string _filterDescription;
		
		[ObservableProperty]
		private bool _hasStudentFilters;

		[ObservableProperty]
		private bool _copyToClassButtonEnabled;

		// Store current cell for context menu commands
		private Student _currentCellStudent;
		private Day? _currentCellDay;

		[ObservableProperty]
		private bool _canReplaceOfferings;

		/// <summary>
		/// Called when the Students collection changes
		/// </summary>
		partial void OnStudentsChanged(ObservableCollection<Student> value)
		{
			// Update count label when Students collection changes
			UpdateCountLabel();
		}
		
		/// <summary>
		/// Debounce filtering when the search text changes
		/// </summary>
		partial void OnStudentSearchTextChanged(string value)
		{
			// Stop any pending debounce operation
			_searchDebounceTimer.Stop();
			
			// Clearing the text filters at once without the timer, so an empty box restores the
			// full list with no delay.
			if (string.IsNullOrWhiteSpace(value))
			{
				// No debounce needed when clearing - update immediately
				FilterStudents();
				return;
			}
			
			// If a filter is active, remove it when searching
			if (HasStudentFilters)
			{
				RemoveFilter();
			}
			
			// Start debounce timer for search text
			_searchDebounceTimer.Start();
		}
		
		public readonly IDataServiceProxy _dataServiceProxy;

		private readonly ILogger<StudentViewModel> _logger;
		private readonly GTP.Config.IConfigurationService _configurationService;
		private readonly IServiceProvider _serviceProvider;
		private readonly IBackupService _backupService;
		private readonly INotificationService _notificationService;
		private readonly IStudentCopyPasteService _copyPasteService;
		private readonly IStudentDataService _dataService;
		private readonly IStudentUndoService _undoService;
		private readonly IStudentValidationService _validationService;
		private readonly IStudentStatisticsService _statisticsService;
		private readonly IStudentClassChangeService _classChangeService;
		private readonly IStudentReplaceOfferingsService _replaceOfferingsService;
		
		/// <summary>
		/// Current view mode
		/// </summary>
		public StudentViewMode ViewMode
		{
			get => _viewMode;
			set
			{
				if (SetProperty(ref _viewMode, value))
				{
					OnPropertyChanged(nameof(IsWeekViewActive));
					OnPropertyChanged(nameof(IsPresenceViewActive));
				}
			}
		}

		/// <summary>
		/// Computed property to determine if week view is active
		/// </summary>
		public bool IsWeekViewActive => ViewMode == StudentViewMode.Week;

		/// <summary>
		/// Computed property to determine if presence view is active
		/// </summary>
		public bool IsPresenceViewActive => ViewMode == StudentViewMode.Presence;

		private StudentViewMode _viewMode;
		
		/// <summary>
		/// Gets the undo manager instance
		/// </summary>
		public UndoActionService UndoManager => _undoManager;
		
		private readonly UndoActionService _undoManager;
		private DispatcherTimer _searchDebounceTimer;

		[ObservableProperty]
		private string studentSearchText;

		/// <summary>
		/// Current cursor to display based on copy/paste state
		/// </summary>
		[ObservableProperty]
		private Cursor _currentCursor = Cursors.Arrow;

		/// <summary>
		/// Indicates whether tabs are enabled (disabled in copy mode)
		/// </summary>
		[ObservableProperty]
		private bool _tabsEnabled = true;

		/// <summary>
		/// Whether copy mode is currently active
		/// </summary>
		public bool IsCopyModeActive => _copyPasteService?.IsCopyModeActive ?? false;

		/// <summary>
		/// Text for the copy mode button
		/// </summary>
		public string CopyButtonText => _copyPasteService?.CopyButtonText ?? "-- (F4/ESC)";

		/// <summary>
		/// Header for the copy mode group
		/// </summary>
		public string CopyGroupHeader => _copyPasteService?.CopyGroupHeader ?? "Kopiermodus (inaktiv)";

		/// <summary>
		/// Event fired when grid needs to be refreshed
		/// </summary>
		public event EventHandler RefreshGridRequested;

		/// <summary>
		/// Event fired when tabs should be enabled/disabled (for copy/paste mode)
		/// </summary>
		public event EventHandler<bool> TabsEnabledChanged;

		/// <summary>
		/// Event fired when printing is requested (moved from view code-behind)
		/// </summary>
		public event EventHandler PrintRequested;

		/// <summary>
		/// Event fired when filter actions are requested (moved from view code-behind)
		/// </summary>
		public event EventHandler<FilterEventArgs> FilterRequested;

		/// <summary>
		/// Event fired when view mode change is requested (moved from view code-behind)
		/// </summary>
		public event EventHandler<ViewModeEventArgs> ViewModeChangeRequested;

		/// <summary>
		/// Event fired when undo action is requested (moved from view code-behind)
		/// </summary>
		public event EventHandler<UndoActionEventArgs> UndoRequested;

		/// <summary>
		/// Event fired when copy mode should be exited due to data issues (like optimistic locking conflicts)
		/// </summary>
		public event EventHandler ExitCopyModeRequested;
	}
}
