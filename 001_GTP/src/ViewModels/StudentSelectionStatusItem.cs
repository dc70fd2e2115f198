using CommunityToolkit.Mvvm.ComponentModel;
using GTP.Entities;
using GTP.Helpers;
using GTP.Services.OnlineParentApp;

namespace GTP.ViewModels;

/// <summary>
/// Status-Item für einen Schüler mit Wahl-Information
/// </summary>
public class StudentSelectionStatusItem : ObservableObject
{
    public Student Student { get; set; } = null!;
    public bool HasSelection { get; set; }
    public ParentSelectionDto? Selection { get; set; }
    public string? ClassName { get; set; }

    /// <summary>
    /// Set from OnlineAllowAgWishRanking when the item is built.
    /// </summary>
    public bool ShowOfferingWishCounts { get; set; }

    /// <summary>
    /// The submitted first, second and third wishes laid out by weekday; empty without a
    /// selection or when wish ranking is off.
    /// </summary>
    public IReadOnlyList<OfferingWishDayView> Week { get; set; } = Array.Empty<OfferingWishDayView>();

    /// <summary>
    /// These status properties are computed from HasSelection and Selection and raise no change
    /// notification, so items are rebuilt on reload rather than updated in place.
    /// </summary>
    public string StatusIcon => HasSelection ? "✅" : "⚠️";
    
    /// <summary>
    /// A new brush is created on every read; 76,175,80 is green for submitted and 255,152,0 orange
    /// for pending.
    /// </summary>
    public System.Windows.Media.Brush StatusColor => HasSelection
        ? new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(76, 175, 80))  // Grün
        : new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(255, 152, 0)); // Orange

    public string StatusText => HasSelection 
        ? (Selection?.SelectedOfferingIds.Count == 0 
            ? "Leere Wahl abgegeben (0 Angebote)" 
            : "Wahl abgegeben")
        : "Wahl noch ausstehend";

    /// <summary>
    /// Missing selection or missing id list both count as 0.
    /// </summary>
    public int OfferingsCount => Selection?.SelectedOfferingIds?.Count ?? 0;

    public string OfferingsCountDisplay => HasSelection ? OfferingsCount.ToString() : "-";
    
    public System.Windows.Media.Brush OfferingsCountColor
    {
        get
        {
            if (!HasSelection) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            // Orange here marks a submitted but empty selection, matching the pending colour as a
            // warning.
            if (OfferingsCount == 0) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0)); // Orange warning for 0
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80)); // Green ok
        }
    }

    public string OfferingsTooltip => HasSelection 
        ? (OfferingsCount == 0 ? "Leere Wahl: Keine Angebote ausgewählt" : $"{OfferingsCount} Angebot(e) ausgewählt") 
        : "Noch keine Wahl abgegeben";

    /// <summary>
    /// Date shown as day.month.year hours:minutes, e.g. 05.03.2024 14:07, only when a selection
    /// exists.
    /// </summary>
    public string SelectionDateDisplay => HasSelection && Selection != null
        ? Selection.UpdatedAt.ToString("dd.MM.yyyy HH:mm")
        : "-";
}
