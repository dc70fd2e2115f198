/*
 * Backs the settings page for the parents' letter template. Each wrapper property reads directly
 * from the Configuration object taken from the configuration service. On a change, it writes the
 * value back through SetConfigurationProperty, has the service persist the whole configuration,
 * and raises change notification. Two commands open previews: a print preview built from an
 * invented student, and a modal email preview dialog. A third command switches the template text
 * box between two heights and refreshes the labels derived from that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.Dialogs;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Printer;
using GTP.Services;
using GTP.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GTP.ViewModels;

public partial class TemplatesViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies the Configuration object in the constructor and is asked to persist it after every
    /// accepted edit.
    /// </summary>
    private readonly IConfigurationService _configurationService;
    private readonly ILogger<TemplatesViewModel> _logger;
    /// <summary>
    /// True only while a setter lambda inside SetConfigurationProperty runs. It makes a nested
    /// property set during that window return false and skip saving.
    /// </summary>
    private bool _isUpdating;

    /// <summary>
    /// The wrapper properties mutate this object in place and then call the service's parameterless
    /// save, so they rely on it being the same object the service holds.
    /// </summary>
    [ObservableProperty]
    private Configuration _configuration;

    [ObservableProperty]
    private List<string> _letterFontFamilies;

    [ObservableProperty]
    private bool _isTextBoxExpanded;

    public TemplatesViewModel(IConfigurationService configurationService, ILogger<TemplatesViewModel> logger) 
        : base(logger)
    {
        _configurationService = configurationService;
        _logger = logger;
        Configuration = _configurationService.Configuration;
        
        // Fixed family names built once; the font setter stores whatever string it receives,
        // whether or not it appears here.
        LetterFontFamilies = new List<string> 
        { 
            "Arial", 
            "Times New Roman", 
            "Calibri", 
            "Comic Sans MS", 
            "Verdana"
        };

        // Für Bindungen an Konfigurationswerte, ohne temporäre Werte zu verwenden
        OnPropertyChanged(nameof(LetterToParentsHeading));
        OnPropertyChanged(nameof(LetterToParentsText));
        OnPropertyChanged(nameof(LetterToParentsEnding));
        OnPropertyChanged(nameof(LetterToParentsFontFamily));
        OnPropertyChanged(nameof(LetterToParentsHeadingFontSize));
        OnPropertyChanged(nameof(LetterToParentsContentFontSize));
        OnPropertyChanged(nameof(LetterToParentsClosingFontSize));
        OnPropertyChanged(nameof(ShowOfferingTimes));
        OnPropertyChanged(nameof(UseTableFormatInLetter));
    }

    /// <summary>
    /// Every wrapper below follows this shape: the getter reads the live configuration value, and
    /// the setter saves and notifies only when SetConfigurationProperty accepts the write. Each
    /// accepted change triggers a full save with no batching.
    /// </summary>
    public string LetterToParentsHeading
    {
        get => Configuration.LetterToParentsHeading;
        set
        {
            // Returns false only when another configuration write is already in progress on this
            // view model. The value is then dropped without saving or notification.
            if (SetConfigurationProperty(value, v =>
            {
                Configuration.LetterToParentsHeading = v;
            }))
            {
                SaveConfiguration();
                // Raised by hand because the value lives on Configuration, not in a
                // toolkit-generated backing field.
                OnPropertyChanged(nameof(LetterToParentsHeading));
            }
        }
    }

    public string LetterToParentsText
    {
        get => Configuration.LetterToParentsText;
        set
        {
            if (SetConfigurationProperty(value, v =>
            {
                Configuration.LetterToParentsText = v;
            }))
            {
                SaveConfiguration();
                OnPropertyChanged(nameof(LetterToParentsText));
            }
        }
    }

    public string LetterToParentsEnding
    {
        get => Configuration.LetterToParentsEnding;
        set
        {
            if (SetConfigurationProperty(value, v =>
            {
                Configuration.LetterToParentsEnding = v;
            }))
            {
                SaveConfiguration();
                OnPropertyChanged(nameof(LetterToParentsEnding));
            }
        }
    }

    public string LetterToParentsFontFamily
    {
        get => Configuration.LetterToParentsFontFamily;
        set
        {
            if (SetConfigurationProperty(value, v =>
            {
                Configuration.LetterToParentsFontFamily = v;
            }))
            {
                SaveConfiguration();
                OnPropertyChanged(nameof(LetterToParentsFontFamily));
            }
        }
    }

    /// <summary>
    /// No range check on font sizes: zero or negative values are written and saved as given.
    /// </summary>
    public int LetterToParentsHeadingFontSize
    {
        get => Configuration.LetterToParentsHeadingFontSize;
        set
        {
            if (SetConfigurationProperty(value, v =>
            {
                Configuration.LetterToParentsHeadingFontSize = v;
            }))
            {
                SaveConfiguration();
                OnPropertyChanged(nameof(LetterToParentsHeadingFontSize));
            }
        }
    }

    public int LetterToParentsContentFontSize
    {
        get => Configuration.LetterToParentsContentFontSize;
        set
        {
            if (SetConfigurationProperty(value, v =>
            {
                Configuration.LetterToParentsContentFontSize = v;
            }))
            {
                SaveConfiguration();
                OnPropertyChanged(nameof(LetterToParentsContentFontSize));
            }
        }
    }

    public int LetterToParentsClosingFontSize
    {
        get => Configuration.LetterToParentsClosingFontSize;
        set
        {
            if (SetConfigurationProperty(value, v =>
            {
                Configuration.LetterToParentsClosingFontSize = v;
            }))
            {
                SaveConfiguration();
                OnPropertyChanged(nameof(LetterToParentsClosingFontSize));
            }
        }
    }

    /// <summary>
    /// Toggling this persists immediately, like the text properties above.
    /// </summary>
    public bool ShowOfferingTimes 
    { 
        get => Configuration.ShowOfferingTimes; 
        set
        {
            if (SetConfigurationProperty(value, v =>
            {
                Configuration.ShowOfferingTimes = v;
            }))
            {
                SaveConfiguration();
                OnPropertyChanged(nameof(ShowOfferingTimes));
            }
        }
    }

    public bool ShowOfferingRooms 
    { 
        get => Configuration.ShowOfferingRooms; 
        set
        {
            if (SetConfigurationProperty(value, v =>
            {
                Configuration.ShowOfferingRooms = v;
            }))
            {
                SaveConfiguration();
                OnPropertyChanged(nameof(ShowOfferingRooms));
            }
        }
    }

    public bool UseTableFormatInLetter 
    { 
        get => Configuration.UseTableFormatInLetter; 
        set
        {
            if (SetConfigurationProperty(value, v =>
            {
                Configuration.UseTableFormatInLetter = v;
            }))
            {
                SaveConfiguration();
                OnPropertyChanged(nameof(UseTableFormatInLetter));
            }
        }
    }

    /// <summary>
    /// Height in WPF device-independent units, 850 when expanded and 250 otherwise; the tooltip
    /// calls the larger size DIN A4 height.
    /// </summary>
    public double TextBoxHeight => IsTextBoxExpanded ? 850 : 250;
    
    public string TextBoxSizeIcon => IsTextBoxExpanded ? "Solid_Compress" : "Solid_Expand";
    public string TextBoxSizeText => IsTextBoxExpanded ? "Verkleinern" : "DIN A4 Größe";
    public string TextBoxSizeTooltip => IsTextBoxExpanded ? 
        "Textfeld auf normale Größe verkleinern" : 
        "Textfeld auf DIN A4-Höhe vergrößern für bessere Übersicht";

    /// <summary>
    /// The toolkit generates a ToggleTextBoxSizeCommand property from this method for binding.
    /// </summary>
    [RelayCommand]
    private void ToggleTextBoxSize()
    {
        // The generated IsTextBoxExpanded setter notifies only its own name. The four computed
        // properties read it, so each must be notified explicitly or the view keeps stale height,
        // icon, text and tooltip.
        IsTextBoxExpanded = !IsTextBoxExpanded;
        OnPropertyChanged(nameof(TextBoxHeight));
        OnPropertyChanged(nameof(TextBoxSizeIcon));
        OnPropertyChanged(nameof(TextBoxSizeText));
        OnPropertyChanged(nameof(TextBoxSizeTooltip));
    }

    /// <summary>
    /// Exposed as a generated async command. All work up to opening the window sits inside one try,
    /// so any failure becomes a logged error and a message box instead of an unhandled exception.
    /// </summary>
    [RelayCommand]
    private async Task PreviewLetterToParents()
    {
        try
        {
            _logger.LogInformation("Erstelle Anschreiben-Vorschau aus TemplatesView");

            var sampleStudent = CreateSampleStudent();
            var students = new List<Student> { sampleStudent };
            // A null licence owner falls back to the literal "Demo-Lizenz" for the school name
            // passed to the printer.
            var school = Configuration.LicenceOwner ?? "Demo-Lizenz";
            var orientation = GTPOrientation.PORTRAIT;
            
            // The printer receives the live configuration, so the preview reflects the current,
            // already saved template values.
            var printer = new LetterToParentsPrinter(Configuration, students, school);
            
            // The as-cast yields null when the current application is not App, and that null is
            // passed on to the preview window unchanged.
            var serviceProvider = (Application.Current as App)?.ServiceProvider;
            // Window creation is marshalled to the UI dispatcher. Show is non-modal, so the await
            // completes as soon as the window is displayed, not when it closes.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var previewWindow = new PrintPreviewWindow(printer, orientation, serviceProvider)
                {
                    Owner = Utils.WindowHelper.GetSafeOwner()
                };
                previewWindow.Show();
            });
            
            _logger.LogInformation("Anschreiben-Vorschau erfolgreich geöffnet");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Erstellen der Anschreiben-Vorschau");
            // Errors are only logged and shown; the command completes normally afterwards.
            GTP.Services.DialogService.ShowError($"Fehler beim Erstellen der Vorschau:\n{ex.Message}", "Vorschau-Fehler");
        }
    }

    [RelayCommand]
    private void PreviewLetterToParentsEmail()
    {
        try
        {
            _logger.LogInformation("Öffne Elternbrief-E-Mail-Vorschau");

            // Unlike the print preview, this uses a direct cast and GetRequiredService. A non-App
            // application or an unregistered IEmailService throws, and the catch below reports it.
            var emailService = ((App)Application.Current).ServiceProvider.GetRequiredService<IEmailService>();
            
            var previewDialog = new ParentLetterEmailPreviewDialog(Configuration, _logger, emailService)
            {
                Owner = Utils.WindowHelper.GetSafeOwner()
            };
            
            // ShowDialog is modal, so the following success log is written only after the user
            // closes the dialog.
            previewDialog.ShowDialog();
            
            _logger.LogInformation("Elternbrief-E-Mail-Vorschau erfolgreich angezeigt");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Öffnen der Elternbrief-E-Mail-Vorschau");
            GTP.Services.DialogService.ShowError($"Fehler beim Öffnen der E-Mail-Vorschau:\n{ex.Message}", "Vorschau-Fehler");
        }
    }

    /// <summary>
    /// Runs the setter with the reentrancy flag raised. Example: a set arrives while the flag is
    /// false, so the flag goes true, the setter runs, and true is returned. A second set triggered
    /// from inside that setter sees the flag true and returns false without writing.
    /// </summary>
    private bool SetConfigurationProperty<T>(T value, Action<T> setter)
    {
        if (_isUpdating)
            return false;

        try
        {
            _isUpdating = true;
            setter(value);
            return true;
        }
        finally
        {
            // Cleared in finally so a throwing setter cannot leave every later edit blocked. The
            // exception itself still propagates to the property's caller.
            _isUpdating = false;
        }
    }

    private void SaveConfiguration()
    {
        // In the shown setters this runs after the flag has been cleared, so the guard only stops
        // a save requested from inside a setter lambda.
        if (_isUpdating)
            return;

        try
        {
            _configurationService.SaveConfiguration();
            _logger.LogInformation("Templates configuration saved automatically");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving templates configuration");
            // On failure the in-memory configuration keeps the new value even though it was not
            // persisted.
            DialogService.ShowError($"Fehler beim Speichern der Vorlagen: {ex.Message}", "Speicherfehler");
        }
    }

    /// <summary>
    /// Erstellt ein Beispiel-Student für die Anschreiben-Vorschau
    /// </summary>
    /// <returns>Beispiel-Student mit vollständigen Daten</returns>
    private Student CreateSampleStudent()
    {
        // Erstelle Beispiel-Klasse
        var sampleClass = new SchoolClass { Name = "4a", Id = 999 };
        
        // Erstelle Beispiel-Angebote mit verschiedenen Tagen (Montag bis Freitag)
        var sampleOfferings = new List<Offering>
        {
            // Montag (3 Angebote)
            new Offering { Id = 1001, Name = "Mittagessen", Room = "Mensa", Day = Day.MONDAY },
            new Offering { Id = 1002, Name = "Lernzeit", Room = "Klassenzimmer", Day = Day.MONDAY },
            new Offering { Id = 1003, Name = "Spiel und Sport", Room = "Pausenhof", Day = Day.MONDAY },
            
            // Dienstag (3 Angebote)
            new Offering { Id = 2001, Name = "Mittagessen", Room = "Mensa", Day = Day.TUESDAY },
            new Offering { Id = 2002, Name = "Fußball-AG", Room = "Sporthalle", Day = Day.TUESDAY },
            new Offering { Id = 2003, Name = "Hausaufgabenbetreuung", Room = "Klassenzimmer", Day = Day.TUESDAY },
            
            // Mittwoch (3 Angebote)
            new Offering { Id = 3001, Name = "Mittagessen", Room = "Mensa", Day = Day.WEDNESDAY },
            new Offering { Id = 3002, Name = "Kunst-AG", Room = "Kunstraum", Day = Day.WEDNESDAY },
            new Offering { Id = 3003, Name = "Lesen", Room = "Bibliothek", Day = Day.WEDNESDAY },
            
            // Donnerstag (3 Angebote)
            new Offering { Id = 4001, Name = "Mittagessen", Room = "Mensa", Day = Day.THURSDAY },
            new Offering { Id = 4002, Name = "Lernzeit", Room = "Klassenzimmer", Day = Day.THURSDAY },
            new Offering { Id = 4003, Name = "Musik-AG", Room = "Musikraum", Day = Day.THURSDAY },
            
            // Freitag (2 Angebote)
            new Offering { Id = 5001, Name = "Mittagessen", Room = "Mensa", Day = Day.FRIDAY },
            new Offering { Id = 5002, Name = "Freispiel", Room = "Gruppenraum", Day = Day.FRIDAY }
        };

        // Erstelle Beispiel-Teilnahmen für alle Angebote
        var sampleParticipations = sampleOfferings.Select(offering => new Participation
        {
            OfferingId = offering.Id,
            Offering = offering,
            StudentId = 999
        }).ToList();

        // The sample student has Id 999, matching the StudentId on all 14 participations. These
        // cover five weekdays: three offerings on each of Monday to Thursday and two on Friday,
        // each with a room, so room and day output can be previewed.
        return new Student
        {
            Id = 999,
            FirstName = "Maxi",
            LastName = "Mustermann",
            SchoolClass = sampleClass,
            Participations = sampleParticipations
        };
    }
}
