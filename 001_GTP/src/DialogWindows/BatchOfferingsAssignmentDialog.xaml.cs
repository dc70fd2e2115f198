/*
 * Runs a batch assignment of offerings to students, driven by events from a
 * BatchOfferingsAssignmentViewModel that is rewired whenever the DataContext changes. A preview
 * request opens a modal preview dialog, and only a true result starts execution. The window then
 * swaps its main grid for a progress grid and gets the per-student change list from the view
 * model. Each student is edited day by day and saved through the view model's data service proxy,
 * while that change's status fields and the progress bar are updated. A summary then replaces the
 * progress bar, and the close button reports whether any assignment succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GTP.ViewModels;
using GTP.Models;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Interaction logic for BatchOfferingsAssignmentDialog.xaml
    /// </summary>
    public partial class BatchOfferingsAssignmentDialog : Window
    {
        public BatchOfferingsAssignmentDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            // Subscribe to ViewModel events
            this.DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Detaches the previous view model before attaching the new one, so a replaced view model
        /// can no longer close or preview through this window and the handlers are never attached
        /// twice.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is BatchOfferingsAssignmentViewModel oldViewModel)
            {
                oldViewModel.CloseRequested -= OnCloseRequested;
                oldViewModel.PreviewRequested -= OnPreviewRequested;
            }

            if (e.NewValue is BatchOfferingsAssignmentViewModel newViewModel)
            {
                newViewModel.CloseRequested += OnCloseRequested;
                newViewModel.PreviewRequested += OnPreviewRequested;
            }
        }

        private void OnCloseRequested(object? sender, EventArgs e)
        {
            if (DataContext is BatchOfferingsAssignmentViewModel viewModel)
            {
                // DialogResult is copied before Close so the caller of ShowDialog receives it;
                // without that view model, Close runs with DialogResult left unset.
                DialogResult = viewModel.DialogResult;
            }
            
            Close();
        }

        private async void OnPreviewRequested(object? sender, BatchOfferingsAssignmentResult result)
        {
            // Open preview dialog
            var previewDialog = new BatchOfferingsAssignmentPreviewDialog
            {
                DataContext = new BatchOfferingsAssignmentPreviewViewModel(result),
                Owner = this
            };

            // ShowDialog blocks until the preview closes, and a false or null result leaves this
            // dialog unchanged with nothing applied.
            var previewResult = previewDialog.ShowDialog();
            
            if (previewResult == true)
            {
                // User confirmed - execute assignment with progress display
                var viewModel = DataContext as BatchOfferingsAssignmentViewModel;
                if (viewModel != null)
                {
                    await ShowProgressAndExecute(viewModel, result);
                }
            }
        }

        private async Task ShowProgressAndExecute(BatchOfferingsAssignmentViewModel viewModel, BatchOfferingsAssignmentResult result)
        {
            // Switch from main view to progress view
            MainContentGrid.Visibility = Visibility.Collapsed;
            ProgressGrid.Visibility = Visibility.Visible;
            
            // Calculate changes BEFORE execution
            var changes = viewModel.CalculateChanges(result);
            // The grid shows the same change objects whose status fields ExecuteWithProgress later
            // sets.
            ProgressDataGrid.ItemsSource = changes;
            AssignmentProgressBar.Visibility = Visibility.Visible;
            
            // Execute with progress tracking
            await ExecuteWithProgress(viewModel, result, changes);
        }

        /// <summary>
        /// Processes students one at a time, and a failure for one student does not stop the rest.
        /// For example, with 3 changes where the second throws, the counts end at 2 successes and 1
        /// error, and the summary reads 2 of 3.
        /// </summary>
        private async Task ExecuteWithProgress(BatchOfferingsAssignmentViewModel viewModel, BatchOfferingsAssignmentResult result, List<BatchOfferingsChange> changes)
        {
            int totalChanges = changes.Count;
            int currentChange = 0;
            int successCount = 0;
            int errorCount = 0;
            
            // Process each student
            foreach (var change in changes)
            {
                // Mark as processing
                change.IsWaiting = false;
                change.IsProcessing = true;
                change.StatusText = "Wird zugewiesen...";
                change.StatusColor = "#1976D2";
                
                // Scroll to current item in grid
                ProgressDataGrid.ScrollIntoView(change);
                
                // Any exception from editing or saving the student is caught here and its message
                // is shown in that student's row.
                try
                {
                    // Execute actual assignment
                    await ApplyOfferingsToStudent(change.Student, result);
                    
                    // Mark as success
                    change.IsProcessing = false;
                    change.IsSuccess = true;
                    change.StatusText = "Erfolgreich zugewiesen";
                    change.StatusColor = "#4CAF50";
                    successCount++;
                }
                catch (Exception ex)
                {
                    // Mark as error
                    change.IsProcessing = false;
                    change.IsError = true;
                    change.StatusText = $"Fehler: {ex.Message}";
                    change.StatusColor = "#F44336";
                    errorCount++;
                }
                
                // Update progress bar
                currentChange++;
                // The counter advances after both success and error, so the bar reaches 100 after
                // the last change.
                UpdateProgress(currentChange, totalChanges);
                
                // Small delay for UI update so user can see status change
                await Task.Delay(50);
            }
            
            // Show summary
            ShowSummary(successCount, totalChanges, errorCount);
        }

        /// <summary>
        /// Only days with at least one offering are touched, so in replace mode a day with an empty
        /// list keeps its existing participations. The student is saved once, after every day has
        /// been edited. Without the expected view model, nothing is changed or saved and the task
        /// completes normally.
        /// </summary>
        private async Task ApplyOfferingsToStudent(Entities.Student student, BatchOfferingsAssignmentResult result)
        {
            // Get the ViewModel to access _dataServiceProxy
            var viewModel = DataContext as BatchOfferingsAssignmentViewModel;
            if (viewModel != null)
            {
                var offeringsByDay = result.GetOfferingsByDay();
                
                foreach (var kvp in offeringsByDay)
                {
                    var day = kvp.Key;
                    var dayOfferings = kvp.Value;
                    
                    if (dayOfferings.Any())
                    {
                        // Remove existing participations for this day if in replace mode
                        if (result.ReplaceMode)
                        {
                            // Removal runs before the additions and before the duplicate check
                            // below, so in replace mode an offering that was just removed is added
                            // again as a new participation.
                            student.Participations.RemoveAll(p => p.Offering.Day == day);
                        }
                        
                        // Add new participations
                        foreach (var offering in dayOfferings)
                        {
                            // Only add if not already participating
                            if (!student.Participations.Any(p => p.OfferingId == offering.Id))
                            {
                                // The Offering navigation is set because the day filter above
                                // reads p.Offering.Day.
                                var participation = new Entities.Participation
                                {
                                    StudentId = student.Id,
                                    OfferingId = offering.Id,
                                    Offering = offering // Set navigation property for ViewModel logic
                                };
                                student.AddParticipation(participation);
                            }
                        }
                    }
                }
                
                // Persist changes via service
                await viewModel._dataServiceProxy.UpdateStudentAsync(student);
            }
        }

        /// <summary>
        /// For example, current 3 of total 4 gives 75. ExecuteWithProgress calls this only inside
        /// its loop, so total is at least 1 here.
        /// </summary>
        private void UpdateProgress(int current, int total)
        {
            double percentage = ((double)current / total) * 100;
            
            // BeginInvoke queues the update on the dispatcher rather than setting the value
            // directly.
            Dispatcher.BeginInvoke(() =>
            {
                AssignmentProgressBar.Value = percentage;
            });
        }

        private void ShowSummary(int successCount, int totalCount, int errorCount)
        {
            // Hide progress bar, show summary
            AssignmentProgressBar.Visibility = Visibility.Collapsed;
            SummaryPanel.Visibility = Visibility.Visible;
            
            // Change button to "Schließen"
            CancelCloseButton.Content = "Schließen";
            // With Command cleared, a click only reaches CancelCloseButton_Click.
            CancelCloseButton.Command = null; // Remove close-without-executing logic
            
            _isExecutionComplete = true;
            // Counts as success if at least one assignment succeeded, even when others failed.
            _executionSuccess = successCount > 0;
            
            string summaryText = $"Es wurden {successCount} von {totalCount} Zuweisungen erfolgreich durchgeführt.";
            // For example, 2 successes of 3 with 1 error produce three lines: the count, the
            // refresh note and "Fehler: 1".
            if (successCount > 0)
            {
                summaryText += "\nDie Ansicht wurde automatisch aktualisiert.";
            }
            
            // The panel switches to warning colors whenever at least one assignment failed.
            if (errorCount > 0)
            {
                summaryText += $"\nFehler: {errorCount}";
                
                // Change color to warning
                SummaryPanel.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF3E0"));
                SummaryPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF9800"));
            }
            
            SummaryText.Text = summaryText;
        }

        /// <summary>
        /// Both flags are set only by ShowSummary, so until execution finishes the button click
        /// does nothing in this class.
        /// </summary>
        private bool _isExecutionComplete = false;
        private bool _executionSuccess = false;

        /// <summary>
        /// Before execution completes, this handler ignores the click.
        /// </summary>
        private void CancelCloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isExecutionComplete)
            {
                // Close the dialog and signal success to refresh view
                DialogResult = _executionSuccess;
                Close();
            }
        }
    }
}
