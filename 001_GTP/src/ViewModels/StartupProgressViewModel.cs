/*
 * Tracks named startup steps for a splash screen: callers register each step with AddStep, then
 * mark it running and finished with StartStep and CompleteStep, or both at once with UpdateStep.
 * Every change to the collection or the counters runs through the WPF application dispatcher, so
 * bound controls see it on the UI thread. Each StartupStepItem raises notifications for its status
 * and its derived flags, so a bound list can restyle single rows while the counters drive overall
 * progress.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace GTP.ViewModels
{
    /// <summary>
    /// Setters raise PropertyChanged only when the value really changes, so assigning the same
    /// value again causes no rebinding.
    /// </summary>
    public class StartupProgressViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _currentStep;
        private int _completedSteps;
        private int _totalSteps;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string CurrentStep
        {
            get => _currentStep;
            set { if (_currentStep != value) { _currentStep = value; OnPropertyChanged(nameof(CurrentStep)); } }
        }

        public int CompletedSteps
        {
            get => _completedSteps;
            set { if (_completedSteps != value) { _completedSteps = value; OnPropertyChanged(nameof(CompletedSteps)); } }
        }

        public int TotalSteps
        {
            get => _totalSteps;
            set { if (_totalSteps != value) { _totalSteps = value; OnPropertyChanged(nameof(TotalSteps)); } }
        }

        /// <summary>
        /// Steps is the source of TotalSteps, which AddStep recalculates from the collection count.
        /// </summary>
        public ObservableCollection<StartupStepItem> Steps { get; set; }

        /// <summary>
        /// Fields are set directly here, so no change events fire during construction, and
        /// CurrentStep shows placeholder text until the first StartStep.
        /// </summary>
        public StartupProgressViewModel()
        {
            Steps = new ObservableCollection<StartupStepItem>();
            _currentStep = "Initialisierung...";
            _completedSteps = 0;
            _totalSteps = 0;
        }

        public void AddStep(string stepName)
        {
          // Dispatcher.Invoke blocks the caller until the lambda has run on the UI thread; without
          // a current Application the null-conditional skips the whole update, and the step is
          // never recorded.
          System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                Steps.Add(new StartupStepItem { Name = stepName, Status = StepStatus.Pending });
                // Duplicate names are accepted and each one counts, e.g. three AddStep calls give
                // TotalSteps 3.
                TotalSteps = Steps.Count;
            });
        }

        public void StartStep(string stepName)
        {
          System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // CurrentStep changes even when no registered step has this name.
                CurrentStep = stepName;
                // Find and update the step
                foreach (var step in Steps)
                {
                    // Names compare case-sensitively, and because of the break only the first not
                    // yet completed step with a matching name is changed.
                    if (step.Name == stepName && step.Status != StepStatus.Completed)
                    {
                        step.Status = StepStatus.InProgress;
                        break;
                    }
                }
            });
        }

        public void CompleteStep(string stepName)
        {
          System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                foreach (var step in Steps)
                {
                    if (step.Name == stepName && step.Status != StepStatus.Completed)
                    {
                        step.Status = StepStatus.Completed;
                        // The counter grows only when a matching step is found, e.g. completing 2
                        // of 4 registered steps gives CompletedSteps 2 and TotalSteps 4.
                        CompletedSteps++;
                        break;
                    }
                }
            });
        }

        public void UpdateStep(string stepName)
        {
            // StartStep, a 50 ms blocking wait on the calling thread, and CompleteStep run in
            // sequence, so the row briefly shows InProgress before Completed.
            StartStep(stepName);
            System.Threading.Tasks.Task.Delay(50).Wait(); // Small delay for visual feedback
            CompleteStep(stepName);
        }

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public class StartupStepItem : System.ComponentModel.INotifyPropertyChanged
    {
        private string _name;
        private StepStatus _status;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get => _name;
            set { if (_name != value) { _name = value; OnPropertyChanged(nameof(Name)); } }
        }

        public StepStatus Status
        {
            get => _status;
            // IsCompleted, IsInProgress and IsPending have no backing fields, so Status must
            // announce them too, or their bindings would not refresh.
            set { if (_status != value) { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsCompleted)); OnPropertyChanged(nameof(IsInProgress)); OnPropertyChanged(nameof(IsPending)); } }
        }

        public bool IsCompleted => Status == StepStatus.Completed;
        public bool IsInProgress => Status == StepStatus.InProgress;
        public bool IsPending => Status == StepStatus.Pending;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
