using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GTP.Entities;
using GTP.Types;

namespace GTP.DialogWindows;

/// <summary>
/// Repräsentiert einen Schüler im Import-Prozess (für UI-Darstellung)
/// </summary>
public partial class StudentImportItem : ObservableObject
{
    /// <summary>
    /// Every row starts selected, so an import with no user action takes all pupils; the checkbox
    /// is independent of Status.
    /// </summary>
    [ObservableProperty]
    private bool isSelected = true; // Standardmäßig alle ausgewählt

    /// <summary>
    /// Null when no matching pupil was found; StudentName, ClassName and ExistingCount then fall
    /// back to placeholders or zero.
    /// </summary>
    public Student? Student { get; set; }
    /// <summary>
    /// May be null; OfferingsCount and OfferingsTooltip treat null like an empty list.
    /// </summary>
    public List<Offering> SelectedOfferings { get; set; }

    [ObservableProperty]
    private string studentCode;

    [ObservableProperty]
    private UploadStatus status;

    [ObservableProperty]
    private string statusMessage;

    [ObservableProperty]
    private bool hasExistingParticipations;

    // Computed properties für Binding
    public string StudentName => Student != null
        ? $"{Student.FirstName} {Student.LastName}"
        : "Nicht gefunden";

    public string ClassName => Student?.SchoolClass?.Name ?? "-";

    public int OfferingsCount => SelectedOfferings?.Count ?? 0;

    /// <summary>
    /// Counts the pupil's stored participations, not SelectedOfferings, and is zero when the pupil
    /// or the list is missing.
    /// </summary>
    public int ExistingCount => Student?.Participations?.Count ?? 0;

    public string OfferingsTooltip
    {
        get
        {
            if (SelectedOfferings == null || !SelectedOfferings.Any())
                return "Keine Angebote ausgewählt";

            // Sorting before grouping keeps the days in enum order and, within a day, acronyms in
            // type order; GroupBy preserves first-seen order, so for example Tuesday offerings
            // sorted first give a Tuesday line first.
            var grouped = SelectedOfferings
                .OrderBy(o => o.Day)           // NACH Tag sortieren
                .ThenBy(o => o.OfferingType)    // Dann nach Typ
                .GroupBy(o => o.Day);           // Dann gruppieren

            var lines = new List<string>();
            foreach (var group in grouped)
            {
                // Any Day value outside Monday to Friday shows as "?" instead of failing.
                var dayName = group.Key switch
                {
                    Day.MONDAY => "Montag",
                    Day.TUESDAY => "Dienstag",
                    Day.WEDNESDAY => "Mittwoch",
                    Day.THURSDAY => "Donnerstag",
                    Day.FRIDAY => "Freitag",
                    _ => "?"
                };
                var offerings = string.Join(", ", group.Select(o => o.Acronym));
                lines.Add($"{dayName}: {offerings}");
            }

            return string.Join("\n", lines);
        }
    }

    // Icon zeigt IMMER den Status (Pending/Uploading/Success/Error)
    public string StatusIcon
    {
        get
        {
            // Wenn noch nicht importiert wird, zeige "Pending" (Pause-Symbol)
            // Dies unterscheidet sich vom IsSelected (Checkbox) Zustand
            return Status switch
            {
                UploadStatus.Pending => "⏸",      // Noch nicht importiert
                UploadStatus.Uploading => "⏳",
                UploadStatus.Success => "✓",
                UploadStatus.Error => "✗",
                _ => "?"
            };
        }
    }

    /// <summary>
    /// StatusIcon is computed, so the UI only refreshes it because this hook raises its change
    /// notice whenever Status is set to a new value.
    /// </summary>
    partial void OnStatusChanged(UploadStatus value)
    {
        OnPropertyChanged(nameof(StatusIcon));
    }
}


public enum UploadStatus
{
    /// <summary>
    /// Bereit zum Upload
    /// </summary>
    Pending,

    /// <summary>
    /// Wird aktuell hochgeladen
    /// </summary>
    Uploading,

    /// <summary>
    /// Erfolgreich hochgeladen
    /// </summary>
    Success,

    /// <summary>
    /// Fehler beim Upload
    /// </summary>
    Error
}
