/*
 * Lists participants whose codes are not yet registered with the online parent app, then registers
 * them in one batch request. LoadDataAsync must run first: it asks the code management service for
 * the missing students, fills UploadItems and the counts, and turns registration off when none are
 * found. RegisterAsync marks every item as uploading and sends all students in a single API call.
 * It then marks the items successful one after another, or all failed; a thrown exception is
 * handled like a failed result. StudentCodeUploadItem holds each student's status and message for
 * the bound list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.Entities;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GTP.DialogWindows
{
    /// <summary>
    /// ViewModel für den Dialog zum Registrieren ausstehender Codes.
    /// Zeigt Teilnehmer an, die noch nicht im Online-Server registriert sind,
    /// und registriert ihre Codes.
    /// </summary>
    public partial class RegisterStudentCodesDialogViewModel : ObservableObject
    {
        private readonly IDataService _dataService;
        private readonly OnlineParentAppApiClient _apiClient;
        private readonly StudentCodeManagementService _codeManagementService;
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<RegisterStudentCodesDialogViewModel> _logger;

        /// <summary>
        /// Read on every access, so it follows the service's current configuration.
        /// </summary>
        private Configuration Configuration => _configurationService.Configuration;

        /// <summary>
        /// Set by the owning window. It is the owner for message boxes and the success dialog, and
        /// the Close command closes it. It may be null.
        /// </summary>
        public Window? DialogWindow { get; set; }

        [ObservableProperty]
        private ObservableCollection<StudentCodeUploadItem> uploadItems = new();

        [ObservableProperty]
        private bool isUploading;

        [ObservableProperty]
        private bool canRegister = true;

        [ObservableProperty]
        private int completedCount;

        [ObservableProperty]
        private int totalCount;

        [ObservableProperty]
        private string progressText;

        [ObservableProperty]
        private int studentsToRegisterCount;

        [ObservableProperty]
        private string serverUrl;

        [ObservableProperty]
        private StudentCodeUploadItem? currentItem;

        public RegisterStudentCodesDialogViewModel(
            IDataService dataService,
            OnlineParentAppApiClient apiClient,
            StudentCodeManagementService codeManagementService,
            IConfigurationService configurationService,
            ILogger<RegisterStudentCodesDialogViewModel> logger)
        {
            _dataService = dataService;
            _apiClient = apiClient;
            _codeManagementService = codeManagementService;
            _configurationService = configurationService;
            _logger = logger;
            // When no URL is configured, a fixed default address is shown instead.
            ServerUrl = Configuration.OnlineParentAppUrl ?? "https://parent-portal.example/online";
        }

        /// <summary>
        /// Lädt die Teilnehmer, die noch nicht online registriert sind
        /// </summary>
        public async Task LoadDataAsync()
        {
            try
            {
                _logger.LogInformation("Ermittle Kinder ohne Online-Registrierung");

                var studentsNotOnline = await _codeManagementService.GetStudentsNotOnlineAsync(_dataService, _apiClient);

                // Both counts start equal. TotalCount is the denominator of the final progress
                // text.
                StudentsToRegisterCount = studentsNotOnline.Count;
                TotalCount = studentsNotOnline.Count;

                // Assigning a new collection raises a change for UploadItems, so the list rebinds
                // to the loaded students.
                UploadItems = new ObservableCollection<StudentCodeUploadItem>(
                    studentsNotOnline.Select(s => new StudentCodeUploadItem(s)));

                _logger.LogInformation("Gefunden: {Count} Kinder ohne Online-Registrierung", studentsNotOnline.Count);

                // With nothing to register, the user is told and the register flag is turned off.
                if (studentsNotOnline.Count == 0)
                {
                    DialogService.ShowInfo(
                        "Alle Kinder mit Codes sind bereits in der Online-Anmeldung registriert.",
                        DialogWindow, "Keine neuen Codes");
                    CanRegister = false;
                }
            }
            catch (Exception ex)
            {
                // A load failure is logged and shown, but the previous items and counts stay as
                // they were.
                _logger.LogError(ex, "Fehler beim Laden der Daten");
                DialogService.ShowError($"Fehler beim Laden der Daten:\n{ex.Message}", DialogWindow);
            }
        }

        [RelayCommand]
        private async Task RegisterAsync()
        {
            // Returns before any flag changes, so an empty list keeps CanRegister as LoadDataAsync
            // left it.
            if (UploadItems.Count == 0)
                return;

            IsUploading = true;
            CanRegister = false;
            CompletedCount = 0;

            try
            {
                _logger.LogInformation("Beginne Registrierung von {Count} Codes", UploadItems.Count);

                // Takes the students in list order before the request.
                var studentsToRegister = UploadItems.Select(i => i.Student).ToList();

                // Every item is marked at once, because the request covers the whole batch rather
                // than one student at a time.
                foreach (var item in UploadItems)
                {
                    item.Status = UploadStatus.Uploading;
                    item.StatusMessage = "Wird registriert...";
                }

                ProgressText = "Registriere Codes...";
                // A single call registers all students and gives no result per student, so every
                // item ends with the same final status.
                var registerResult = await _apiClient.RegisterStudentCodesAsync(studentsToRegister, _dataService);

                if (registerResult.Success)
                {
                    _logger.LogInformation("Codes erfolgreich registriert");

                    // Success is applied item by item with a 30 ms pause between items and none
                    // after the last, so CurrentItem and CompletedCount visibly advance. For three
                    // items this adds 60 ms.
                    for (int i = 0; i < UploadItems.Count; i++)
                    {
                        var item = UploadItems[i];
                        CurrentItem = item;
                        item.Status = UploadStatus.Success;
                        item.StatusMessage = "Erfolgreich registriert";
                        CompletedCount++;

                        if (i < UploadItems.Count - 1)
                        {
                            await Task.Delay(30);
                        }
                    }

                    CurrentItem = null;

                    // The dialog shows the count taken from the API result, not CompletedCount.
                    var successDialog = new CodesRegisteredSuccessDialog(registerResult.StudentCodesCount)
                    {
                        Owner = DialogWindow
                    };
                    // ShowDialog blocks until the user closes it, so the finally block and its
                    // progress text run only afterwards.
                    successDialog.ShowDialog();
                }
                else
                {
                    // After a failed result CompletedCount stays 0, so the final text reads
                    // "Abgeschlossen: 0 von N".
                    foreach (var item in UploadItems)
                    {
                        item.Status = UploadStatus.Error;
                        item.StatusMessage = "Fehler beim Registrieren";
                    }
                    _logger.LogError("Fehler beim Registrieren: {Message}", registerResult.Message);
                    DialogService.ShowError($"Fehler beim Registrieren:\n{registerResult.Message}", DialogWindow);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Registrieren der Codes");

                // The exception message is copied into every item's status text.
                foreach (var item in UploadItems)
                {
                    item.Status = UploadStatus.Error;
                    item.StatusMessage = $"Fehler: {ex.Message}";
                }
                DialogService.ShowError($"Fehler beim Registrieren:\n{ex.Message}", DialogWindow);
            }
            finally
            {
                // Runs on every path and re-enables registration so the user can retry. After full
                // success with five items the text reads "Abgeschlossen: 5 von 5".
                IsUploading = false;
                CanRegister = true;
                ProgressText = $"Abgeschlossen: {CompletedCount} von {TotalCount}";
            }
        }

        [RelayCommand]
        private void Close()
        {
            // Does nothing when no window is attached.
            DialogWindow?.Close();
        }
    }

    /// <summary>
    /// Repräsentiert einen einzelnen Teilnehmer-Code, der registriert werden soll
    /// </summary>
    public partial class StudentCodeUploadItem : ObservableObject
    {
        /// <summary>
        /// The student whose code RegisterAsync sends to the API.
        /// </summary>
        public Student Student { get; }

        [ObservableProperty]
        private UploadStatus status = UploadStatus.Pending;

        public string StatusIcon => Status switch
        {
            UploadStatus.Pending => "⏸",
            UploadStatus.Uploading => "⏳",
            UploadStatus.Success => "✓",
            UploadStatus.Error => "✗",
            _ => "?"
        };

        [ObservableProperty]
        private string statusMessage = "Bereit";

        public StudentCodeUploadItem(Student student)
        {
            Student = student;
        }

        /// <summary>
        /// Raises the change for the derived StatusIcon whenever Status changes, so the bound
        /// symbol updates.
        /// </summary>
        partial void OnStatusChanged(UploadStatus value)
        {
            OnPropertyChanged(nameof(StatusIcon));
        }
    }

}
