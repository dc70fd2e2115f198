/*
 * Exposes the online-registration letter settings held in the configuration service's
 * Configuration object for two-way binding, and saves the configuration after every accepted
 * change. Each wrapper property writes through SetConfigurationProperty, which uses the
 * _isUpdating flag to drop nested writes, then calls SaveConfiguration and raises its own change
 * notification. Commands switch the editor between two heights and open a print preview built from
 * one invented sample student. They also open a modal email preview, and render a PDF of letters
 * for all stored students after calling the code service's EnsureAllStudentsHaveCodesAsync. Apart
 * from configuration and logging, services are resolved from the application's service provider
 * when a command runs rather than injected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontAwesome6;
using Microsoft.Extensions.Logging;
using GTP.Config;
using GTP.Entities;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.DialogWindows;
using GTP.Printer;
using GTP.Dialogs;
using Microsoft.Win32;
using MigraDoc.DocumentObjectModel;
using MigraDoc.Rendering;
using Microsoft.Extensions.DependencyInjection;
using GTP.Utils;
using PdfDocument = PdfSharpCore.Pdf.PdfDocument;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel for Online Templates settings page
    /// Manages online registration and email templates
    /// </summary>
    public partial class OnlineTemplatesViewModel : ViewModelBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<OnlineTemplatesViewModel> _logger;
        /// <summary>
        /// True only while a setter lambda runs inside SetConfigurationProperty; a property write
        /// made during that time is ignored and SaveConfiguration returns early.
        /// </summary>
        private bool _isUpdating = false;

        [ObservableProperty]
        private Configuration _configuration;

        [ObservableProperty]
        private List<string> _letterFontFamilies;

        [ObservableProperty]
        private bool _isTextBoxExpanded = false;

        public OnlineTemplatesViewModel(IConfigurationService configurationService, ILogger<OnlineTemplatesViewModel> logger) : base(logger)
        {
            _configurationService = configurationService;
            _logger = logger;
            // Holds the object returned by the service; the property setters write into it and
            // then ask the same service to save.
            Configuration = _configurationService.Configuration;

            // Fixed choice of fonts for the picker; a stored font outside this list is still
            // returned by OnlineRegistrationLetterFontFamily.
            LetterFontFamilies = new List<string> { "Arial", "Times New Roman", "Calibri", "Comic Sans MS", "Verdana" };

            // The wrapper properties below read through to Configuration and get no generated
            // notifications, so they are announced explicitly once Configuration is assigned.
            OnPropertyChanged(nameof(OnlineRegistrationLetterHeading));
            OnPropertyChanged(nameof(OnlineRegistrationLetterIntroText));
            OnPropertyChanged(nameof(OnlineRegistrationLetterMainText));
            OnPropertyChanged(nameof(OnlineRegistrationLetterClosingText));
            OnPropertyChanged(nameof(OnlineRegistrationLetterFontFamily));
            OnPropertyChanged(nameof(OnlineRegistrationLetterHeadingFontSize));
            OnPropertyChanged(nameof(OnlineRegistrationLetterContentFontSize));
            OnPropertyChanged(nameof(OnlineRegistrationLetterClosingFontSize));
        }

        #region Properties

        public string OnlineRegistrationLetterHeading
        {
            get => Configuration.OnlineRegistrationLetterHeading;
            // Same pattern for all eight wrappers: the save and the notification happen only when
            // SetConfigurationProperty returns true. No comparison with the old value is made, so
            // assigning an unchanged value still saves the whole configuration.
            set { if (SetConfigurationProperty(value, v => Configuration.OnlineRegistrationLetterHeading = v)) { SaveConfiguration(); OnPropertyChanged(); } }
        }

        public string OnlineRegistrationLetterIntroText
        {
            get => Configuration.OnlineRegistrationLetterIntroText;
            set { if (SetConfigurationProperty(value, v => Configuration.OnlineRegistrationLetterIntroText = v)) { SaveConfiguration(); OnPropertyChanged(); } }
        }

        public string OnlineRegistrationLetterMainText
        {
            get => Configuration.OnlineRegistrationLetterMainText;
            set { if (SetConfigurationProperty(value, v => Configuration.OnlineRegistrationLetterMainText = v)) { SaveConfiguration(); OnPropertyChanged(); } }
        }

        public string OnlineRegistrationLetterClosingText
        {
            get => Configuration.OnlineRegistrationLetterClosingText;
            set { if (SetConfigurationProperty(value, v => Configuration.OnlineRegistrationLetterClosingText = v)) { SaveConfiguration(); OnPropertyChanged(); } }
        }

        public string OnlineRegistrationLetterFontFamily
        {
            get => Configuration.OnlineRegistrationLetterFontFamily;
            set { if (SetConfigurationProperty(value, v => Configuration.OnlineRegistrationLetterFontFamily = v)) { SaveConfiguration(); OnPropertyChanged(); } }
        }

        public int OnlineRegistrationLetterHeadingFontSize
        {
            get => Configuration.OnlineRegistrationLetterHeadingFontSize;
            // Font sizes are passed through as given; no range check happens at this level.
            set { if (SetConfigurationProperty(value, v => Configuration.OnlineRegistrationLetterHeadingFontSize = v)) { SaveConfiguration(); OnPropertyChanged(); } }
        }

        public int OnlineRegistrationLetterContentFontSize
        {
            get => Configuration.OnlineRegistrationLetterContentFontSize;
            set { if (SetConfigurationProperty(value, v => Configuration.OnlineRegistrationLetterContentFontSize = v)) { SaveConfiguration(); OnPropertyChanged(); } }
        }

        public int OnlineRegistrationLetterClosingFontSize
        {
            get => Configuration.OnlineRegistrationLetterClosingFontSize;
            set { if (SetConfigurationProperty(value, v => Configuration.OnlineRegistrationLetterClosingFontSize = v)) { SaveConfiguration(); OnPropertyChanged(); } }
        }

        /// <summary>
        /// Editor height is 850 when expanded and 250 otherwise; none of these four derived values
        /// notifies on its own when IsTextBoxExpanded changes.
        /// </summary>
        public double TextBoxHeight => IsTextBoxExpanded ? 850 : 250;

        public EFontAwesomeIcon TextBoxSizeIcon => IsTextBoxExpanded ? EFontAwesomeIcon.Solid_CompressAlt : EFontAwesomeIcon.Solid_ExpandAlt;
        
        public string TextBoxSizeText => IsTextBoxExpanded ? "Verkleinern" : "DIN A4 Größe";
        
        public string TextBoxSizeTooltip => IsTextBoxExpanded ? "Textfeld auf normale Größe verkleinern" : "Textfeld auf DIN A4-Höhe vergrößern für bessere Übersicht";

        #endregion

        #region Commands

        [RelayCommand]
        private void ToggleTextBoxSize()
        {
            // The generated setter announces only IsTextBoxExpanded, so the four derived
            // properties are raised by hand; any other code that sets IsTextBoxExpanded must raise
            // them too.
            IsTextBoxExpanded = !IsTextBoxExpanded;
            OnPropertyChanged(nameof(TextBoxHeight));
            OnPropertyChanged(nameof(TextBoxSizeIcon));
            OnPropertyChanged(nameof(TextBoxSizeText));
            OnPropertyChanged(nameof(TextBoxSizeTooltip));
        }

        [RelayCommand]
        private async Task PreviewOnlineRegistrationLetter()
        {
            try
            {
                _logger.LogInformation("Erstelle Online-Anmeldung-Vorschau");

                // A single invented student lets the layout be previewed without reading the
                // database.
                var sampleStudent = CreateSampleStudent();
                var sampleStudents = new List<Student> { sampleStudent };

                var qrService = ((App)System.Windows.Application.Current).ServiceProvider
                    .GetRequiredService<QRCodeService>();

                var printerLogger = ((App)System.Windows.Application.Current).ServiceProvider
                    .GetRequiredService<ILogger<OnlineRegistrationLetterPrinter>>();

                // Without a licence owner the preview prints "Demo-Lizenz", whereas the real PDF
                // generation falls back to "Schule".
                string schoolName = Configuration.LicenceOwner ?? "Demo-Lizenz";

                var printer = new OnlineRegistrationLetterPrinter(
                    Configuration,
                    sampleStudents,
                    schoolName,
                    qrService,
                    printerLogger);

                var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;

                // The window is created on the UI dispatcher. Show is non-modal, so the success
                // log follows as soon as the window is opened, not when it is closed.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var preview = new PrintPreviewWindow(printer, GTPOrientation.PORTRAIT, serviceProvider)
                    {
                        Owner = WindowHelper.GetSafeOwner()
                    };
                    preview.Show();
                });

                _logger.LogInformation("Online-Anmeldung-Vorschau erfolgreich geöffnet");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Erstellen der Online-Anmeldung-Vorschau");
                DialogService.ShowError($"Fehler beim Erstellen der Vorschau:\n{ex.Message}", "Vorschau-Fehler");
            }
        }

        [RelayCommand]
        private void PreviewOnlineRegistrationEmail()
        {
            try
            {
                _logger.LogInformation("Öffne Online-Registrierungs-E-Mail-Vorschau");

                // Unlike the letter preview, this dialog receives this view model's own logger
                // rather than a printer logger.
                var serviceProvider = ((App)System.Windows.Application.Current).ServiceProvider;
                var qrService = serviceProvider.GetRequiredService<QRCodeService>();
                var emailService = serviceProvider.GetRequiredService<IEmailService>();

                var previewDialog = new GTP.Dialogs.OnlineRegistrationEmailPreviewDialog(Configuration, _logger, qrService, emailService)
                {
                    Owner = WindowHelper.GetSafeOwner()
                };
                // ShowDialog blocks until the dialog closes, so the following log entry is written
                // only after the user dismisses it.
                previewDialog.ShowDialog();

                _logger.LogInformation("Online-Registrierungs-E-Mail-Vorschau erfolgreich angezeigt");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Öffnen der E-Mail-Vorschau");
                DialogService.ShowError($"Fehler beim Öffnen der E-Mail-Vorschau:\n{ex.Message}", "Vorschau-Fehler");
            }
        }

        [RelayCommand]
        private async Task GenerateOnlineRegistrationLettersAsync()
        {
            // Declared outside the try so the finally block can reach it; it stays null if
            // anything fails before construction, hence the null-conditional Cleanup call.
            OnlineRegistrationLetterPrinter printer = null;
            try
            {
                _logger.LogInformation("Generiere Onlineanmeldungs-Briefe");

                var allStudents = await ((App)System.Windows.Application.Current).ServiceProvider
                    .GetRequiredService<IDataService>()
                    .GetAllStudentsAsync();

                // Materialised once so the emptiness check and the printer see the same list; no
                // filtering is applied, every stored student gets a letter.
                var selectedStudents = allStudents.ToList();

                if (!selectedStudents.Any())
                {
                    DialogService.ShowInfo(
                        "Keine Kinder in der Datenbank vorhanden.",
                        "Keine Daten");
                    return;
                }

                var codeService = ((App)System.Windows.Application.Current).ServiceProvider
                    .GetRequiredService<StudentCodeManagementService>();

                // Uses a separately resolved data service; the count of generated codes is logged
                // only when it is positive.
                var (codesGenerated, updatedStudents) =
                    await codeService.EnsureAllStudentsHaveCodesAsync(
                        ((App)System.Windows.Application.Current).ServiceProvider.GetRequiredService<IDataService>());

                if (codesGenerated > 0)
                {
                    _logger.LogInformation("{Count} Codes wurden generiert", codesGenerated);
                }

                var qrService = ((App)System.Windows.Application.Current).ServiceProvider
                    .GetRequiredService<QRCodeService>();

                var printerLogger = ((App)System.Windows.Application.Current).ServiceProvider
                    .GetRequiredService<ILogger<OnlineRegistrationLetterPrinter>>();

                printer = new OnlineRegistrationLetterPrinter(
                    Configuration,
                    selectedStudents,
                    Configuration.LicenceOwner ?? "Schule",
                    qrService,
                    printerLogger);

                // The whole document is built and rendered before the user picks a file, so
                // cancelling the save dialog throws the rendered result away.
                var document = printer.Print(GTPOrientation.PORTRAIT);
                var renderer = new PdfDocumentRenderer(true) { Document = document };
                renderer.RenderDocument();

                // The default name carries the current date in yyyyMMdd form after the prefix
                // Onlineanmeldung_.
                var saveDialog = new SaveFileDialog
                {
                    Filter = "PDF Dateien (*.pdf)|*.pdf",
                    FileName = $"Onlineanmeldung_{DateTime.Now:yyyyMMdd}.pdf"
                };

                // ShowDialog returns a nullable bool; comparing with true treats both false and
                // null as a cancel, which skips saving and the follow-up prompts.
                if (saveDialog.ShowDialog() == true)
                {
                    renderer.PdfDocument.Save(saveDialog.FileName);

                    DialogService.ShowSuccess(
                        $"PDF erfolgreich erstellt!\n\n{saveDialog.FileName}", "Erfolg");

                    if (DialogService.Confirm("Möchten Sie das PDF jetzt öffnen?", "PDF öffnen"))
                    {
                        // UseShellExecute must be true for a document path to open in the system's
                        // default PDF viewer; with false, .NET tries to run the file as an
                        // executable.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = saveDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Erstellen der Onlineanmeldungs-Briefe");
                // Failures from any step, including loading students, rendering, saving or
                // launching the viewer, end up in this one error dialog.
                DialogService.ShowError("Fehler: " + ex.Message, "Fehler");
            }
            finally
            {
                // Cleanup runs whether the save succeeded, was cancelled or failed.
                printer?.Cleanup();
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Sets the flag for the duration of the setter and clears it in finally, so a setter that
        /// throws cannot block later writes; that exception propagates to the property setter,
        /// which then skips saving and notifying. A call arriving while the flag is set returns
        /// false without writing.
        /// </summary>
        private bool SetConfigurationProperty<T>(T value, Action<T> setter)
        {
            if (_isUpdating)
            {
                return false;
            }

            try
            {
                _isUpdating = true;
                setter(value);
                return true;
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private void SaveConfiguration()
        {
            // In the normal setter flow the flag has already been cleared by
            // SetConfigurationProperty, so this early return only takes effect when a save is
            // requested from inside a running setter lambda.
            if (_isUpdating)
            {
                return;
            }

            try
            {
                // Errors are logged and shown but not rethrown, so the in-memory value keeps the
                // new setting even when writing it out fails.
                _configurationService.SaveConfiguration();
                _logger.LogInformation("Online Templates configuration saved automatically");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving online templates configuration");
                DialogService.ShowError("Fehler beim Speichern der Vorlagen: " + ex.Message, "Speicherfehler");
            }
        }

        private Student CreateSampleStudent()
        {
            // The class and the student both use Id 999, and the registration code is a literal
            // string rather than one from the code service; the object is only handed to the
            // preview printer and never stored by this class.
            var sampleClass = new SchoolClass
            {
                Name = "4a",
                Id = 999
            };

            var sampleStudent = new Student
            {
                Id = 999,
                FirstName = "Maxi",
                LastName = "Mustermann",
                SchoolClass = sampleClass,
                OnlineRegistrationCode = "DEMO-CODE-123"
            };

            return sampleStudent;
        }

        #endregion
    }
}
