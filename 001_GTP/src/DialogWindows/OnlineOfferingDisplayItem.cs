using GTP.Entities;
using GTP.Extensions;
using GTP.Services.OnlineParentApp;
using GTP.Types;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GTP.DialogWindows
{
  /// <summary>
  /// Display wrapper for online offerings with preferences
  /// </summary>
  public class OnlineOfferingDisplayItem : ObservableObject
  {
    private readonly List<SchoolClass> _allSchoolClasses;

    /// <summary>
    /// Gets the underlying offering DTO
    /// </summary>
    public PublishedOfferingWithStatsDto Offering { get; }

    /// <summary>
    /// Day of week (0=Monday, 4=Friday)
    /// </summary>
    public int DayOfWeek => Offering.DayOfWeek;

    /// <summary>
    /// Short acronym for the offering
    /// </summary>
    public string Acronym => Offering.Acronym;

    /// <summary>
    /// Full name of the offering
    /// </summary>
    public string Name => Offering.Name;

    /// <summary>
    /// Room where the offering takes place
    /// </summary>
    public string Room => Offering.Room ?? "-";

    /// <summary>
    /// Teacher name
    /// </summary>
    public string TeacherName => Offering.TeacherName ?? "-";

    /// <summary>
    /// Number of student selections/preferences
    /// </summary>
    public long SelectionsCount => Offering.SelectionsCount;

    /// <summary>
    /// German day name
    /// </summary>
    public string DayName => Offering.DayOfWeek switch
    {
      0 => "Montag",
      1 => "Dienstag",
      2 => "Mittwoch",
      3 => "Donnerstag",
      4 => "Freitag",
      _ => "Unbekannt"
    };

    /// <summary>
    /// German offering type name
    /// </summary>
    public string OfferingTypeName => System.Enum.IsDefined(typeof(OfferingType), Offering.OfferingType)
      ? ((OfferingType)Offering.OfferingType).GetDescription()
      : "Unbekannt";

    /// <summary>
    /// Color for the selections count badge based on demand
    /// </summary>
    public Brush SelectionsCountColor
    {
      get
      {
        // Thresholds by count: 0 gray, 1 to 4 orange, 5 to 14 green, 15 and more blue. A new brush
        // is created on every read.
        if (SelectionsCount == 0)
          return new SolidColorBrush(Color.FromRgb(158, 158, 158)); // Gray - no interest
        if (SelectionsCount < 5)
          return new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange - low interest
        if (SelectionsCount < 15)
          return new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green - good interest
        return new SolidColorBrush(Color.FromRgb(33, 150, 243)); // Blue - high interest
      }
    }

    /// <summary>
    /// Display text for allowed school classes
    /// </summary>
    public string AllowedClassesDisplay
    {
      get
      {
        // A null or empty id list means the offering is unrestricted, so no lookup is done.
        if (Offering.AllowedSchoolClassIds == null || !Offering.AllowedSchoolClassIds.Any())
          return "Alle Klassen";

        // Only ids that match a known class count, so unknown ids are dropped and names come out
        // sorted, e.g. "5a, 5b, 6c".
        var allowedClassNames = _allSchoolClasses
          .Where(sc => Offering.AllowedSchoolClassIds.Contains(sc.Id))
          .Select(sc => sc.Name)
          .OrderBy(name => name)
          .ToList();

        // If every known class is allowed the list collapses to the generic text; this check must
        // come before the empty check, or an empty class list would show "Keine Klassen" for an
        // offering with ids.
        if (allowedClassNames.Count == _allSchoolClasses.Count)
          return "Alle Klassen";

        // If no valid classes found, return generic message
        if (!allowedClassNames.Any())
          return "Keine Klassen";

        return string.Join(", ", allowedClassNames);
      }
    }

    /// <summary>
    /// Count of allowed school classes
    /// </summary>
    public int AllowedClassesCount
    {
      get
      {
        // Unrestricted offerings count as open to all known classes, which is zero when no classes
        // were passed in.
        if (Offering.AllowedSchoolClassIds == null || !Offering.AllowedSchoolClassIds.Any())
          return _allSchoolClasses?.Count ?? 0;

        // This counts raw ids, including ones with no matching class, so it can differ from the
        // names shown in AllowedClassesDisplay.
        return Offering.AllowedSchoolClassIds.Count;
      }
    }

    /// <summary>
    /// Creates a new OnlineOfferingDisplayItem from PublishedOfferingWithStatsDto
    /// </summary>
    /// <param name="offering">The DTO containing offering and statistics</param>
    /// <param name="allSchoolClasses">All available school classes for class restriction display</param>
    public OnlineOfferingDisplayItem(PublishedOfferingWithStatsDto offering, List<SchoolClass> allSchoolClasses)
    {
      Offering = offering;
      // A null list becomes empty so the display properties can enumerate it without null checks.
      _allSchoolClasses = allSchoolClasses ?? new List<SchoolClass>();
    }
  }
}
