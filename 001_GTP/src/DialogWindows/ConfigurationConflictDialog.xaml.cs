/*
 * Shows the server and local parent-app configurations side by side and records which one the user
 * keeps. The constructor copies each setting into its matching Server or Local TextBlock through
 * the format helpers, putting German placeholder text in place of null values.
 * HighlightDifferences then marks every pair whose underlying values differ, using
 * AreOfferingTimesEqual for the nested times dictionary. The dialog writes nothing back to either
 * configuration; it only records the choice in UserChoice. Both buttons return DialogResult true,
 * so only UserChoice tells the two choices apart, and closing from the title bar leaves it at
 * None.
 */
using System.Windows;
using GTP.Extensions;
using GTP.Models;
using GTP.Types;

namespace GTP.DialogWindows;

/// <summary>
/// Dialog zur Auflösung von Konfigurationskonflikten zwischen lokaler und Server-Konfiguration
/// </summary>
public partial class ConfigurationConflictDialog : Window
{
    /// <summary>
    /// Benutzerwahl: UseServer = Serverkonfiguration verwenden, UseLocal = lokale Konfiguration behalten, None = keine Wahl
    /// </summary>
    public enum ConflictResolution
    {
        /// <summary>
        /// Default value; it stays in place when the window is closed without pressing either
        /// button.
        /// </summary>
        None,
        UseServer,
        UseLocal
    }

    /// <summary>
    /// Set only by the two button handlers; read it after ShowDialog returns, because DialogResult
    /// is true for both choices.
    /// </summary>
    public ConflictResolution UserChoice { get; private set; } = ConflictResolution.None;

    /// <summary>
    /// Konstruktor für den Konfliktauflösungsdialog
    /// </summary>
    /// <param name="serverConfig">Serverkonfiguration</param>
    /// <param name="localConfig">Lokale Konfiguration</param>
    public ConfigurationConflictDialog(
        OnlineParentAppConfigurationDto serverConfig,
        OnlineParentAppConfigurationDto localConfig)
    {
        // Must run first, because it assigns the named TextBlock fields that the rest of the
        // constructor writes to.
        InitializeComponent();
        this.ApplyThemeTitleBar();

        // Populate Server configuration
        ServerShowTimes.Text = FormatBoolean(serverConfig.ShowOfferingTimes);
        ServerShowRooms.Text = FormatBoolean(serverConfig.ShowOfferingRooms);
        ServerShowTeachers.Text = FormatBoolean(serverConfig.ShowOfferingTeachers);
        ServerShowAdditionalInfo.Text = FormatBoolean(serverConfig.ShowOfferingAdditionalInfo);
        ServerAllowGaps.Text = FormatBoolean(serverConfig.AllowGapsInSelection);
        ServerRequireAllTypes.Text = FormatBoolean(serverConfig.RequireAllOfferingTypes);
        ServerRequireClassSelection.Text = FormatBoolean(serverConfig.RequireClassSelection);
        ServerDocumentStorageEnabled.Text = FormatBoolean(serverConfig.DocumentStorageEnabled);
        // A null AllowAgWishRanking is shown as deactivated, and HighlightDifferences applies the
        // same null-to-false rule, so the displayed text and the highlighting agree.
        ServerAllowAgWishRanking.Text = FormatBoolean(serverConfig.AllowAgWishRanking ?? false);
        // Only null gets the placeholder and an empty string shows as an empty line;
        // HighlightDifferences compares the raw values, so null on one side and an empty string on
        // the other are highlighted as different.
        ServerOnlineTitle.Text = serverConfig.OnlineTitle ?? "(nicht gesetzt)";
        ServerOnlineDescription.Text = serverConfig.OnlineDescription ?? "(nicht gesetzt)";
        // The null-conditional call yields null for a missing deadline, which the ?? then
        // replaces; present values show as two-digit day, two-digit month and four-digit year
        // separated by dots.
        ServerSelectionDeadline.Text = serverConfig.SelectionDeadline?.ToString("dd.MM.yyyy") ?? "(keine Deadline)";
        // FormatOfferingTimes sorts the types itself, so two dictionaries with the same entries
        // produce the same text whatever their internal order.
        ServerOfferingTimes.Text = FormatOfferingTimes(serverConfig.OfferingTimes);
        ServerGroupUntil13Label.Text = serverConfig.GroupUntil13Label ?? "(nicht gesetzt)";
        ServerLunchLabel.Text = serverConfig.LunchLabel ?? "(nicht gesetzt)";
        ServerLearnTimeLabel.Text = serverConfig.LearnTimeLabel ?? "(nicht gesetzt)";
        ServerAgLabel.Text = serverConfig.AgLabel ?? "(nicht gesetzt)";

        // Populate Local configuration
        LocalShowTimes.Text = FormatBoolean(localConfig.ShowOfferingTimes);
        // Mirrors the server block field by field with the same helpers and placeholders, so equal
        // values render identically in both columns.
        LocalShowRooms.Text = FormatBoolean(localConfig.ShowOfferingRooms);
        LocalShowTeachers.Text = FormatBoolean(localConfig.ShowOfferingTeachers);
        LocalShowAdditionalInfo.Text = FormatBoolean(localConfig.ShowOfferingAdditionalInfo);
        LocalAllowGaps.Text = FormatBoolean(localConfig.AllowGapsInSelection);
        LocalRequireAllTypes.Text = FormatBoolean(localConfig.RequireAllOfferingTypes);
        LocalRequireClassSelection.Text = FormatBoolean(localConfig.RequireClassSelection);
        LocalDocumentStorageEnabled.Text = FormatBoolean(localConfig.DocumentStorageEnabled);
        LocalAllowAgWishRanking.Text = FormatBoolean(localConfig.AllowAgWishRanking ?? false);
        LocalOnlineTitle.Text = localConfig.OnlineTitle ?? "(nicht gesetzt)";
        LocalOnlineDescription.Text = localConfig.OnlineDescription ?? "(nicht gesetzt)";
        LocalSelectionDeadline.Text = localConfig.SelectionDeadline?.ToString("dd.MM.yyyy") ?? "(keine Deadline)";
        LocalOfferingTimes.Text = FormatOfferingTimes(localConfig.OfferingTimes);
        LocalGroupUntil13Label.Text = localConfig.GroupUntil13Label ?? "(nicht gesetzt)";
        LocalLunchLabel.Text = localConfig.LunchLabel ?? "(nicht gesetzt)";
        LocalLearnTimeLabel.Text = localConfig.LearnTimeLabel ?? "(nicht gesetzt)";
        LocalAgLabel.Text = localConfig.AgLabel ?? "(nicht gesetzt)";

        // Highlight differences
        HighlightDifferences(serverConfig, localConfig);
    }

    /// <summary>
    /// Used for every boolean row, so both columns show a flag as the same check or cross text.
    /// </summary>
    private string FormatBoolean(bool value)
    {
        return value ? "✓ Aktiviert" : "✗ Deaktiviert";
    }

    /// <summary>
    /// Builds one newline-separated line per offering type from the startTime and durationMinutes
    /// entries of each inner dictionary, for example a key with startTime 12:00 and durationMinutes
    /// 45 becomes the type name followed by "12:00 Uhr (45 Min.)".
    /// </summary>
    private string FormatOfferingTimes(Dictionary<string, Dictionary<string, object>>? offeringTimes)
    {
        // Null and empty give the same placeholder that is also returned when every entry lacks
        // the two keys.
        if (offeringTimes == null || offeringTimes.Count == 0)
        {
            return "(keine Zeitkonfiguration)";
        }

        // OrderBy is stable, so keys that GetOfferingTypeDisplayOrder does not know all get 99,
        // sort after the known ones and keep their enumeration order among themselves.
        var times = new List<string>();

        // Sortiere nach Displayreihenfolge für konsistente Darstellung
        foreach (var kvp in offeringTimes.OrderBy(x => GetOfferingTypeDisplayOrder(x.Key)))
        {
            var offeringType = kvp.Key;
            var config = kvp.Value;

            // An entry is skipped entirely unless both keys are present; a key present with a null
            // value prints as a question mark.
            if (config.TryGetValue("startTime", out var startTime) &&
                config.TryGetValue("durationMinutes", out var duration))
            {
                string typeName = GetGermanOfferingTypeName(offeringType);
                times.Add($"{typeName}: {startTime?.ToString() ?? "?"} Uhr ({duration?.ToString() ?? "?"} Min.)");
            }
        }

        // If every entry was skipped, the placeholder is returned instead of an empty string.
        return times.Count > 0
            ? string.Join("\n", times)
            : "(keine Zeitkonfiguration)";
    }

    /// <summary>
    /// Keys that Enum.TryParse cannot match to an OfferingType member name (the match is
    /// case-sensitive) are returned unchanged, so unknown types still appear under their raw key.
    /// </summary>
    private string GetGermanOfferingTypeName(string offeringType)
    {
        // Versuche, den OfferingType-Enum-Wert zu parsen
        if (Enum.TryParse<OfferingType>(offeringType, out var parsedType))
        {
            return parsedType.GetDescription();
        }

        return offeringType;
    }

    /// <summary>
    /// Maps the keys to fixed sort positions; any other key, including the same word in different
    /// case, gets 99 and sorts last.
    /// </summary>
    private int GetOfferingTypeDisplayOrder(string offeringType)
    {
        // Feste Reihenfolge: Morgenbetreuung → Mittagessen → Gruppe bis 13 → Lernzeit → AG → Freizeit → Nachmittagsbetreuung
        return offeringType switch
        {
            "MORNING_CARE" => 1,
            "LUNCH" => 2,
            "GROUP_UNTIL_13" => 3,
            "LEARN_TIME" => 4,
            "AG" => 5,
            "FREE_TIME" => 6,
            "AFTERNOON_CARE" => 7,
            _ => 99
        };
    }

    /// <summary>
    /// Hebt Felder hervor, bei denen sich Server und lokale Konfiguration unterscheiden
    /// </summary>
    private void HighlightDifferences(
        OnlineParentAppConfigurationDto serverConfig,
        OnlineParentAppConfigurationDto localConfig)
    {
        // One brush is created per dialog and shared by every highlighted TextBlock in both
        // columns.
        var highlightBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(255, 243, 224)); // Light orange

        // Highlight boolean differences
        if (serverConfig.ShowOfferingTimes != localConfig.ShowOfferingTimes)
        {
            // Each difference marks both sides with background and bold, so the pair stands out in
            // either column; equal values keep the style defaults.
            ServerShowTimes.Background = highlightBrush;
            LocalShowTimes.Background = highlightBrush;
            ServerShowTimes.FontWeight = FontWeights.Bold;
            LocalShowTimes.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.ShowOfferingRooms != localConfig.ShowOfferingRooms)
        {
            ServerShowRooms.Background = highlightBrush;
            LocalShowRooms.Background = highlightBrush;
            ServerShowRooms.FontWeight = FontWeights.Bold;
            LocalShowRooms.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.ShowOfferingTeachers != localConfig.ShowOfferingTeachers)
        {
            ServerShowTeachers.Background = highlightBrush;
            LocalShowTeachers.Background = highlightBrush;
            ServerShowTeachers.FontWeight = FontWeights.Bold;
            LocalShowTeachers.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.ShowOfferingAdditionalInfo != localConfig.ShowOfferingAdditionalInfo)
        {
            ServerShowAdditionalInfo.Background = highlightBrush;
            LocalShowAdditionalInfo.Background = highlightBrush;
            ServerShowAdditionalInfo.FontWeight = FontWeights.Bold;
            LocalShowAdditionalInfo.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.AllowGapsInSelection != localConfig.AllowGapsInSelection)
        {
            ServerAllowGaps.Background = highlightBrush;
            LocalAllowGaps.Background = highlightBrush;
            ServerAllowGaps.FontWeight = FontWeights.Bold;
            LocalAllowGaps.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.RequireAllOfferingTypes != localConfig.RequireAllOfferingTypes)
        {
            ServerRequireAllTypes.Background = highlightBrush;
            LocalRequireAllTypes.Background = highlightBrush;
            ServerRequireAllTypes.FontWeight = FontWeights.Bold;
            LocalRequireAllTypes.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.RequireClassSelection != localConfig.RequireClassSelection)
        {
            ServerRequireClassSelection.Background = highlightBrush;
            LocalRequireClassSelection.Background = highlightBrush;
            ServerRequireClassSelection.FontWeight = FontWeights.Bold;
            LocalRequireClassSelection.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.DocumentStorageEnabled != localConfig.DocumentStorageEnabled)
        {
            ServerDocumentStorageEnabled.Background = highlightBrush;
            LocalDocumentStorageEnabled.Background = highlightBrush;
            ServerDocumentStorageEnabled.FontWeight = FontWeights.Bold;
            LocalDocumentStorageEnabled.FontWeight = FontWeights.Bold;
        }

        // Null counts as false on both sides, matching the displayed text, so null against false
        // is not highlighted.
        if ((serverConfig.AllowAgWishRanking ?? false) != (localConfig.AllowAgWishRanking ?? false))
        {
            ServerAllowAgWishRanking.Background = highlightBrush;
            LocalAllowAgWishRanking.Background = highlightBrush;
            ServerAllowAgWishRanking.FontWeight = FontWeights.Bold;
            LocalAllowAgWishRanking.FontWeight = FontWeights.Bold;
        }

        // Highlight string differences
        if (serverConfig.OnlineTitle != localConfig.OnlineTitle)
        {
            // String != compares ordinally and case-sensitively, so values that differ only in
            // case or trailing spaces are highlighted.
            ServerOnlineTitle.Background = highlightBrush;
            LocalOnlineTitle.Background = highlightBrush;
            ServerOnlineTitle.FontWeight = FontWeights.Bold;
            LocalOnlineTitle.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.OnlineDescription != localConfig.OnlineDescription)
        {
            ServerOnlineDescription.Background = highlightBrush;
            LocalOnlineDescription.Background = highlightBrush;
            ServerOnlineDescription.FontWeight = FontWeights.Bold;
            LocalOnlineDescription.FontWeight = FontWeights.Bold;
        }

        // DateTime comparison
        if (serverConfig.SelectionDeadline != localConfig.SelectionDeadline)
        {
            // The lifted != treats null on both sides as equal and null against any value as
            // different.
            ServerSelectionDeadline.Background = highlightBrush;
            LocalSelectionDeadline.Background = highlightBrush;
            ServerSelectionDeadline.FontWeight = FontWeights.Bold;
            LocalSelectionDeadline.FontWeight = FontWeights.Bold;
        }

        // Dictionary comparison (OfferingTimes)
        if (!AreOfferingTimesEqual(serverConfig.OfferingTimes, localConfig.OfferingTimes))
        {
            // Uses the structural comparison below, because Dictionary != would only compare
            // references and always highlight two separate instances.
            ServerOfferingTimes.Background = highlightBrush;
            LocalOfferingTimes.Background = highlightBrush;
            ServerOfferingTimes.FontWeight = FontWeights.Bold;
            LocalOfferingTimes.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.GroupUntil13Label != localConfig.GroupUntil13Label)
        {
            ServerGroupUntil13Label.Background = highlightBrush;
            LocalGroupUntil13Label.Background = highlightBrush;
            ServerGroupUntil13Label.FontWeight = FontWeights.Bold;
            LocalGroupUntil13Label.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.LunchLabel != localConfig.LunchLabel)
        {
            ServerLunchLabel.Background = highlightBrush;
            LocalLunchLabel.Background = highlightBrush;
            ServerLunchLabel.FontWeight = FontWeights.Bold;
            LocalLunchLabel.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.LearnTimeLabel != localConfig.LearnTimeLabel)
        {
            ServerLearnTimeLabel.Background = highlightBrush;
            LocalLearnTimeLabel.Background = highlightBrush;
            ServerLearnTimeLabel.FontWeight = FontWeights.Bold;
            LocalLearnTimeLabel.FontWeight = FontWeights.Bold;
        }

        if (serverConfig.AgLabel != localConfig.AgLabel)
        {
            ServerAgLabel.Background = highlightBrush;
            LocalAgLabel.Background = highlightBrush;
            ServerAgLabel.FontWeight = FontWeights.Bold;
            LocalAgLabel.FontWeight = FontWeights.Bold;
        }
    }

    /// <summary>
    /// Vergleicht zwei Dictionaries von OfferingTimes auf Gleichheit
    /// </summary>
    private bool AreOfferingTimesEqual(
        Dictionary<string, Dictionary<string, object>>? times1,
        Dictionary<string, Dictionary<string, object>>? times2)
    {
        // Null and empty are interchangeable, so both missing or empty returns true; after this
        // guard, a null on one side means the other side is non-empty.
        if ((times1 == null || times1.Count == 0) && (times2 == null || times2.Count == 0)) return true;
        if (times1 == null || times2 == null) return false;
        // Equal counts plus every key of times1 being found in times2 mean both have the same key
        // set, because dictionary keys are unique.
        if (times1.Count != times2.Count) return false;

        foreach (var kvp in times1)
        {
            // Both fields are compared by their ToString text, so an int 45 and a string "45"
            // count as equal; a field missing on either side counts as a difference, even when
            // both lack it.
            if (!times2.TryGetValue(kvp.Key, out var value2)) return false;

            // Vergleiche startTime und durationMinutes
            if (!kvp.Value.TryGetValue("startTime", out var start1) ||
                !value2.TryGetValue("startTime", out var start2) ||
                start1?.ToString() != start2?.ToString())
            {
                return false;
            }

            if (!kvp.Value.TryGetValue("durationMinutes", out var duration1) ||
                !value2.TryGetValue("durationMinutes", out var duration2) ||
                duration1?.ToString() != duration2?.ToString())
            {
                return false;
            }
        }

        // Reached only when every key of times1 matched on both fields.
        return true;
    }

    private void UseServerButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult requires the window to have been opened with ShowDialog, otherwise
        // WPF throws InvalidOperationException; true makes ShowDialog return true.
        UserChoice = ConflictResolution.UseServer;
        DialogResult = true;
        Close();
    }

    private void UseLocalButton_Click(object sender, RoutedEventArgs e)
    {
        // Same path as the server button; only UserChoice differs, so callers must check it rather
        // than DialogResult.
        UserChoice = ConflictResolution.UseLocal;
        DialogResult = true;
        Close();
    }
}
