/*
 * Shows a modal side-by-side comparison of a server and a local parent-app configuration and
 * records which one the user keeps. The constructor fills two parallel columns of named elements
 * using the same formatting helpers, with German placeholders for null text, missing deadlines and
 * empty offering times. HighlightDifferences then compares each field pair and marks every
 * differing pair on both sides. Offering times are listed in a fixed type order and compared only
 * by their startTime and durationMinutes entries. The two button handlers set UserChoice before
 * closing; closing the window any other way leaves UserChoice at None.
 */
using GTP.Extensions;
using GTP.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Dialog for handling configuration conflicts between server and local configurations
    /// </summary>
    public partial class ConfigurationConflictDialog : Window
    {
        /// <summary>
        /// User's choice for conflict resolution
        /// </summary>
        public enum ConflictResolution
        {
            /// <summary>
            /// Initial value; it stays in place when the window is closed without either button, so
            /// callers must treat it as "no side chosen".
            /// </summary>
            None,
            UseServer,
            UseLocal
        }

        /// <summary>
        /// Read by the caller after the dialog closes; only UseServerButton_Click and
        /// UseLocalButton_Click change it.
        /// </summary>
        public ConflictResolution UserChoice { get; private set; } = ConflictResolution.None;

        /// <summary>
        /// Neither argument is checked for null; both are dereferenced directly, so callers must
        /// pass two configurations.
        /// </summary>
        public ConfigurationConflictDialog(OnlineParentAppConfigurationDto serverConfig, OnlineParentAppConfigurationDto localConfig)
        {
            // Must run first, because it creates the named elements that the following lines fill
            // and that HighlightDifferences styles.
            InitializeComponent();

            //Set the theme-specific title bar color
            this.ApplyThemeTitleBar();

            // Populate server values
            ServerShowTimes.Text = FormatBoolean(serverConfig.ShowOfferingTimes);
            ServerShowRooms.Text = FormatBoolean(serverConfig.ShowOfferingRooms);
            ServerShowTeachers.Text = FormatBoolean(serverConfig.ShowOfferingTeachers);
            ServerShowAdditionalInfo.Text = FormatBoolean(serverConfig.ShowOfferingAdditionalInfo);
            ServerAllowGaps.Text = FormatBoolean(serverConfig.AllowGapsInSelection);
            ServerRequireAllTypes.Text = FormatBoolean(serverConfig.RequireAllOfferingTypes);
            ServerRequireClassSelection.Text = FormatBoolean(serverConfig.RequireClassSelection);
            ServerOnlineTitle.Text = serverConfig.OnlineTitle ?? "(nicht gesetzt)";
            ServerOnlineDescription.Text = serverConfig.OnlineDescription ?? "(nicht gesetzt)";
            // The dd.MM.yyyy pattern shows only day, month and year with two-digit day and month,
            // so any time of day in the value is not displayed.
            ServerSelectionDeadline.Text = serverConfig.SelectionDeadline.HasValue
                ? serverConfig.SelectionDeadline.Value.ToString("dd.MM.yyyy")
                : "(keine Deadline)";
            ServerOfferingTimes.Text = FormatOfferingTimes(serverConfig.OfferingTimes);
            ServerGroupUntil13Label.Text = serverConfig.GroupUntil13Label ?? "(nicht gesetzt)";
            ServerLunchLabel.Text = serverConfig.LunchLabel ?? "(nicht gesetzt)";
            ServerLearnTimeLabel.Text = serverConfig.LearnTimeLabel ?? "(nicht gesetzt)";
            ServerAgLabel.Text = serverConfig.AgLabel ?? "(nicht gesetzt)";

            // Populate local values
            LocalShowTimes.Text = FormatBoolean(localConfig.ShowOfferingTimes);
            // The local column mirrors the server column field for field; a new setting needs a
            // line in both blocks and a matching check in HighlightDifferences.
            LocalShowRooms.Text = FormatBoolean(localConfig.ShowOfferingRooms);
            LocalShowTeachers.Text = FormatBoolean(localConfig.ShowOfferingTeachers);
            LocalShowAdditionalInfo.Text = FormatBoolean(localConfig.ShowOfferingAdditionalInfo);
            LocalAllowGaps.Text = FormatBoolean(localConfig.AllowGapsInSelection);
            LocalRequireAllTypes.Text = FormatBoolean(localConfig.RequireAllOfferingTypes);
            LocalRequireClassSelection.Text = FormatBoolean(localConfig.RequireClassSelection);
            LocalOnlineTitle.Text = localConfig.OnlineTitle ?? "(nicht gesetzt)";
            LocalOnlineDescription.Text = localConfig.OnlineDescription ?? "(nicht gesetzt)";
            LocalSelectionDeadline.Text = localConfig.SelectionDeadline.HasValue
                ? localConfig.SelectionDeadline.Value.ToString("dd.MM.yyyy")
                : "(keine Deadline)";
            LocalOfferingTimes.Text = FormatOfferingTimes(localConfig.OfferingTimes);
            LocalGroupUntil13Label.Text = localConfig.GroupUntil13Label ?? "(nicht gesetzt)";
            LocalLunchLabel.Text = localConfig.LunchLabel ?? "(nicht gesetzt)";
            LocalLearnTimeLabel.Text = localConfig.LearnTimeLabel ?? "(nicht gesetzt)";
            LocalAgLabel.Text = localConfig.AgLabel ?? "(nicht gesetzt)";

            // Highlight differences
            HighlightDifferences(serverConfig, localConfig);
        }

        /// <summary>
        /// Formats a boolean value for display
        /// </summary>
        private string FormatBoolean(bool value)
        {
            // The check mark and cross keep enabled and disabled distinguishable even when the
            // highlight makes both sides bold.
            return value ? "✓ Aktiviert" : "✗ Deaktiviert";
        }

        /// <summary>
        /// Formats offering times dictionary for display in user-friendly German format
        /// </summary>
        private string FormatOfferingTimes(Dictionary<string, Dictionary<string, object>>? offeringTimes)
        {
            // Null and empty both give the placeholder, which matches AreOfferingTimesEqual
            // treating null and empty as equal.
            if (offeringTimes == null || offeringTimes.Count == 0)
            {
                return "(keine Zeitkonfiguration)";
            }

            // Format as human-readable German text, ordered by offering type
            var items = new List<string>();

            // Order by display order: Morgenbetreuung, Mittagessen, Gruppenbetreuung bis 13 Uhr, Lernzeit, AG
            var orderedEntries = offeringTimes.OrderBy(kvp => GetOfferingTypeDisplayOrder(kvp.Key));

            // Sorted by GetOfferingTypeDisplayOrder; OrderBy is stable, so several unknown types
            // (all key 99) keep the dictionary's own order among themselves at the end.
            foreach (var kvp in orderedEntries)
            {
                // Entries lacking either key are skipped silently rather than shown as incomplete.
                if (kvp.Value.TryGetValue("startTime", out var startTimeObj) &&
                    kvp.Value.TryGetValue("durationMinutes", out var durationObj))
                {
                    // Values are stored as object, so ToString renders numbers or strings alike
                    // and a null value shows "?". Example: key LUNCH with startTime "12:00" and
                    // durationMinutes 45 becomes "<name for LUNCH>: 12:00 Uhr (45 Min.)".
                    string startTime = startTimeObj?.ToString() ?? "?";
                    string duration = durationObj?.ToString() ?? "?";
                    string germanName = GetGermanOfferingTypeName(kvp.Key);

                    items.Add($"{germanName}: {startTime} Uhr ({duration} Min.)");
                }
            }

            // One entry per line; if every entry was skipped the placeholder is returned instead
            // of an empty string.
            return items.Count > 0 ? string.Join("\n", items) : "(keine Zeitkonfiguration)";
        }

        /// <summary>
        /// Converts OfferingType enum name to German display name
        /// </summary>
        private string GetGermanOfferingTypeName(string offeringType)
        {
            // Parse enum name to OfferingType and use the extension method for German description
            if (Enum.TryParse<Types.OfferingType>(offeringType, out var type))
            {
                // Enum.TryParse is case-sensitive here, so the key must match a member name
                // exactly; a purely numeric string also parses, into that numeric value.
                return type.GetDescription();
            }

            // Keys that match no member are shown unchanged, so unknown types still appear in the
            // list.
            return offeringType; // Fallback to raw name if parsing fails
        }

        /// <summary>
        /// Gets standard display order for offering types (Morgenbetreuung first, AG last)
        /// </summary>
        private int GetOfferingTypeDisplayOrder(string offeringType)
        {
            // Matching is exact and case-sensitive against upper-case keys with underscores; any
            // other spelling sorts as 99, after all listed types.
            return offeringType switch
            {
                "MORNING_CARE" => 1,
                "LUNCH" => 2,
                "GROUP_UNTIL_13" => 3,
                "LEARN_TIME" => 4,
                "AG" => 5,
                "FREE_TIME" => 6,
                "AFTERNOON_CARE" => 7,
                _ => 99  // Unknown types go to the end
            };
        }

        /// <summary>
        /// Highlights fields that differ between server and local configurations
        /// </summary>
        private void HighlightDifferences(OnlineParentAppConfigurationDto serverConfig, OnlineParentAppConfigurationDto localConfig)
        {
            // One brush is shared by every highlighted element. The method only adds styling and
            // never resets it, which suffices because the constructor calls it once after filling
            // the fields.
            var highlightBrush = new SolidColorBrush(Color.FromRgb(255, 243, 224)); // #fff3e0

            // Highlight boolean changes
            if (serverConfig.ShowOfferingTimes != localConfig.ShowOfferingTimes)
            {
                // Both sides of a differing pair are marked, so the user sees which two values
                // disagree.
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

            // Highlight text/date changes
            if (serverConfig.OnlineTitle != localConfig.OnlineTitle)
            {
                // String != compares by value; a null and an empty title count as different, and
                // they also display differently (placeholder versus blank).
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

            // Nullable comparison: two missing deadlines are equal, one missing and one set
            // differ, and the whole value is compared, including any time part that the display
            // leaves out.
            if (serverConfig.SelectionDeadline != localConfig.SelectionDeadline)
            {
                ServerSelectionDeadline.Background = highlightBrush;
                LocalSelectionDeadline.Background = highlightBrush;
                ServerSelectionDeadline.FontWeight = FontWeights.Bold;
                LocalSelectionDeadline.FontWeight = FontWeights.Bold;
            }

            // Compare offering times dictionaries
            if (!AreOfferingTimesEqual(serverConfig.OfferingTimes, localConfig.OfferingTimes))
            {
                // The highlight covers the whole offering-times block, not the individual line
                // that differs.
                ServerOfferingTimes.Background = highlightBrush;
                LocalOfferingTimes.Background = highlightBrush;
                ServerOfferingTimes.FontWeight = FontWeights.Bold;
                LocalOfferingTimes.FontWeight = FontWeights.Bold;
            }

            // German labels highlighting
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
        /// Compares two offering times dictionaries for equality
        /// </summary>
        private bool AreOfferingTimesEqual(
            Dictionary<string, Dictionary<string, object>>? times1,
            Dictionary<string, Dictionary<string, object>>? times2)
        {
            // A null or empty first dictionary equals only a null or empty second one.
            if (times1 == null || times1.Count == 0)
                return times2 == null || times2.Count == 0;

            // From here times1 has at least one entry, so a null times2 or a different count means
            // unequal.
            if (times2 == null || times1.Count != times2.Count)
                return false;

            foreach (var kvp in times1)
            {
                // Key lookup uses times2's own comparer. For each entry, both sides must contain
                // startTime and durationMinutes; a key missing on either side makes the result
                // unequal even if both lack it. Values are compared as strings, so an int 45 and a
                // string "45" are equal; other inner keys are ignored.
                if (!times2.TryGetValue(kvp.Key, out var times2Value))
                    return false;

                // Compare start time
                if (!kvp.Value.TryGetValue("startTime", out var startTime1) ||
                    !times2Value.TryGetValue("startTime", out var startTime2) ||
                    startTime1?.ToString() != startTime2?.ToString())
                    return false;

                // Compare duration
                if (!kvp.Value.TryGetValue("durationMinutes", out var duration1) ||
                    !times2Value.TryGetValue("durationMinutes", out var duration2) ||
                    duration1?.ToString() != duration2?.ToString())
                    return false;
            }

            // Counts are equal and every times1 key was found in times2, so both key sets are
            // identical and each pair of entries matched.
            return true;
        }

        private void UseServerButton_Click(object sender, RoutedEventArgs e)
        {
            // Assigned before DialogResult, because setting DialogResult on a window opened with
            // ShowDialog closes it and the caller then reads UserChoice.
            UserChoice = ConflictResolution.UseServer;
            // DialogResult can only be set on a window shown with ShowDialog; otherwise WPF throws
            // an InvalidOperationException.
            DialogResult = true;
            Close();
        }

        private void UseLocalButton_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons set DialogResult to true, so DialogResult alone does not say which side
            // was chosen; callers must check UserChoice.
            UserChoice = ConflictResolution.UseLocal;
            DialogResult = true;
            Close();
        }
    }
}
