/*
 * Serializable snapshot of the online parent page settings, converted to and from the application
 * Configuration. FromConfiguration builds the DTO, resolving the offering type labels through the
 * application's service provider and falling back to fixed defaults when that lookup fails.
 * ApplyToConfiguration writes the values back, but not the labels, and merges the offering times
 * into any existing ones. IsEquivalentTo compares two snapshots field by field. Its offering time
 * comparison uses the text form of the values, so a value read back from JSON can match the value
 * it was written from.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;
using GTP.Config;
using GTP.Services;
using GTP.Types;
using Microsoft.Extensions.DependencyInjection;

namespace GTP.Models
{
    /// <summary>
    /// DTO für die Online-Elternseiten-Konfiguration
    /// </summary>
    public class OnlineParentAppConfigurationDto
    {
        // Angebotszeiten anzeigen
        [JsonPropertyName("showOfferingTimes")]
        public bool ShowOfferingTimes { get; set; }

        // Angebotsräume anzeigen
        [JsonPropertyName("showOfferingRooms")]
        public bool ShowOfferingRooms { get; set; }

        // Angebotslehrkräfte anzeigen
        [JsonPropertyName("showOfferingTeachers")]
        public bool ShowOfferingTeachers { get; set; }

        // Angebotszusatzinformationen anzeigen
        [JsonPropertyName("showOfferingAdditionalInfo")]
        public bool ShowOfferingAdditionalInfo { get; set; }

        // Aussetzer bei der Buchung innerhalb eines Tages zulassen
        [JsonPropertyName("allowGapsInSelection")]
        public bool AllowGapsInSelection { get; set; }

        // Mindestanforderung für die Buchung (alle vier Angebotstypen müssen gebucht werden)
        [JsonPropertyName("requireAllOfferingTypes")]
        public bool RequireAllOfferingTypes { get; set; }

        // Bei der Bestellung muss die Klasse angegeben werden
        [JsonPropertyName("requireClassSelection")]
        public bool RequireClassSelection { get; set; }

        // Angebotszeiten (OfferingTimeConfiguration)
        [JsonPropertyName("offeringTimes")]
        public Dictionary<string, Dictionary<string, object>>? OfferingTimes { get; set; }

        /// <summary>
        /// Title and description are passed through unchanged in both directions.
        /// </summary>
        [JsonPropertyName("onlineTitle")]
        public string? OnlineTitle { get; set; }

        [JsonPropertyName("onlineDescription")]
        public string? OnlineDescription { get; set; }

        /// <summary>
        /// Null means no deadline has been set; it is copied as is in both directions.
        /// </summary>
        [JsonPropertyName("selectionDeadline")]
        public DateTime? SelectionDeadline { get; set; }

        /// <summary>
        /// The four label properties are filled by FromConfiguration only; ApplyToConfiguration
        /// never writes them back.
        /// </summary>
        [JsonPropertyName("groupUntil13Label")]
        public string? GroupUntil13Label { get; set; }

        [JsonPropertyName("lunchLabel")]
        public string? LunchLabel { get; set; }

        [JsonPropertyName("learnTimeLabel")]
        public string? LearnTimeLabel { get; set; }

        [JsonPropertyName("agLabel")]
        public string? AgLabel { get; set; }

        /// <summary>
        /// Flattens the enum-keyed OfferingTimes into string keys with nested "startTime" and
        /// "durationMinutes" entries, the same shape ApplyToConfiguration and AreOfferingTimesEqual
        /// read.
        /// </summary>
        public static OnlineParentAppConfigurationDto FromConfiguration(Configuration configuration)
        {
            // Angebotszeiten konvertieren
            var offeringTimesDict = new Dictionary<string, Dictionary<string, object>>();
            if (configuration.OfferingTimes != null)
            {
                foreach (var kvp in configuration.OfferingTimes)
                {
                    // The key is the enum member name, which Enum.TryParse in ApplyToConfiguration
                    // turns back into an OfferingType.
                    var key = kvp.Key.ToString();
                    var value = new Dictionary<string, object>
                    {
                        { "startTime", kvp.Value.StartTime },
                        { "durationMinutes", kvp.Value.DurationMinutes }
                    };
                    offeringTimesDict[key] = value;
                }
            }

            // Standardlabels als Fallback
            var groupUntil13Label = "Betreuung";
            // These defaults stay in place if the app, its service provider or the label service
            // cannot be found.
            var lunchLabel = "Mittagessen";
            var learnTimeLabel = "Lernzeit";
            var agLabel = "AG-Angebot";

            // Labels aus OfferingTypeLabelService ermitteln
            try
            {
                // Application.Current may be missing or of another type, and GetService returns
                // null when the service is not registered; both cases leave the defaults.
                var labelService = (Application.Current as App)?.ServiceProvider?.GetService<OfferingTypeLabelService>();
                if (labelService != null)
                {
                    groupUntil13Label = labelService.GetLabel(OfferingType.GroupService);
                    lunchLabel = labelService.GetLabel(OfferingType.SupervisedLunch);
                    learnTimeLabel = labelService.GetLabel(OfferingType.HomeworkSupervision);
                    agLabel = labelService.GetLabel(OfferingType.ExtracurricularCourses);
                }
            }
            catch
            {
                // Standardlabels bleiben erhalten
            }

            // Copies the Online* settings one to one; OfferingTimes is always non-null here, empty
            // when the configuration has none.
            return new OnlineParentAppConfigurationDto
            {
                ShowOfferingTimes = configuration.OnlineShowOfferingTimes,
                ShowOfferingRooms = configuration.OnlineShowOfferingRooms,
                ShowOfferingTeachers = configuration.OnlineShowOfferingTeachers,
                ShowOfferingAdditionalInfo = configuration.OnlineShowOfferingAdditionalInfo,
                AllowGapsInSelection = configuration.OnlineAllowGapsInSelection,
                RequireAllOfferingTypes = configuration.OnlineRequireAllOfferingTypes,
                RequireClassSelection = configuration.OnlineRequireClassSelection,
                OfferingTimes = offeringTimesDict,
                OnlineTitle = configuration.OnlineTitle,
                OnlineDescription = configuration.OnlineDescription,
                SelectionDeadline = configuration.OnlineSelectionDeadline,
                GroupUntil13Label = groupUntil13Label,
                LunchLabel = lunchLabel,
                LearnTimeLabel = learnTimeLabel,
                AgLabel = agLabel
            };
        }

        /// <summary>
        /// Writes the ten plain settings unconditionally; offering times are only merged when the
        /// DTO contains at least one entry.
        /// </summary>
        public void ApplyToConfiguration(Configuration configuration)
        {
            configuration.OnlineShowOfferingTimes = ShowOfferingTimes;
            configuration.OnlineShowOfferingRooms = ShowOfferingRooms;
            configuration.OnlineShowOfferingTeachers = ShowOfferingTeachers;
            configuration.OnlineShowOfferingAdditionalInfo = ShowOfferingAdditionalInfo;
            configuration.OnlineAllowGapsInSelection = AllowGapsInSelection;
            configuration.OnlineRequireAllOfferingTypes = RequireAllOfferingTypes;
            configuration.OnlineRequireClassSelection = RequireClassSelection;
            configuration.OnlineTitle = OnlineTitle;
            configuration.OnlineDescription = OnlineDescription;
            configuration.OnlineSelectionDeadline = SelectionDeadline;

            // Angebotszeiten setzen
            if (OfferingTimes != null && OfferingTimes.Count > 0)
            {
                // A missing dictionary is created; entries of types absent from the DTO are kept,
                // so this merges and does not replace.
                configuration.OfferingTimes = configuration.OfferingTimes ?? new Dictionary<OfferingType, OfferingTimeConfiguration>();
                foreach (var kvp in OfferingTimes)
                {
                    // Keys that do not name an OfferingType are skipped silently. Enum.TryParse
                    // also accepts numeric strings such as "1".
                    if (Enum.TryParse<OfferingType>(kvp.Key, out var offeringType))
                    {
                        // Both keys must be present, otherwise the entry is ignored and any
                        // existing configuration for that type is kept.
                        if (kvp.Value.TryGetValue("startTime", out var startTimeObj) && 
                            kvp.Value.TryGetValue("durationMinutes", out var durationObj))
                        {
                            // After JSON deserialization the values are JSON elements rather than
                            // boxed primitives, so both are read through ToString.
                            var startTime = startTimeObj?.ToString();
                            // A duration that does not parse as an integer, such as "45.5", drops
                            // the whole entry, start time included.
                            if (int.TryParse(durationObj?.ToString(), out var duration))
                            {
                                configuration.OfferingTimes[offeringType] = new OfferingTimeConfiguration
                                {
                                    StartTime = startTime,
                                    DurationMinutes = duration
                                };
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Vergleicht dieses DTO mit einem anderen DTO auf inhaltliche Gleichheit
        /// </summary>
        public bool IsEquivalentTo(OnlineParentAppConfigurationDto? other)
        {
            // A null comparison target is never equivalent.
            if (other == null)
                return false;

            // Boolean-Werte vergleichen
            if (ShowOfferingTimes != other.ShowOfferingTimes ||
                ShowOfferingRooms != other.ShowOfferingRooms ||
                ShowOfferingTeachers != other.ShowOfferingTeachers ||
                ShowOfferingAdditionalInfo != other.ShowOfferingAdditionalInfo ||
                AllowGapsInSelection != other.AllowGapsInSelection ||
                RequireAllOfferingTypes != other.RequireAllOfferingTypes ||
                RequireClassSelection != other.RequireClassSelection)
            {
                // Any differing flag makes the snapshots unequal; the string and date comparisons
                // are not reached.
                return false;
            }

            // String-Werte vergleichen
            if (OnlineTitle != other.OnlineTitle ||
                OnlineDescription != other.OnlineDescription ||
                GroupUntil13Label != other.GroupUntil13Label ||
                LunchLabel != other.LunchLabel ||
                LearnTimeLabel != other.LearnTimeLabel ||
                AgLabel != other.AgLabel)
            {
                // Strings are compared ordinally, so a null title and an empty title count as
                // different.
                return false;
            }

            // DateTime-Werte vergleichen
            if (SelectionDeadline != other.SelectionDeadline)
            {
                // Nullable comparison: null equals only null, and dates must match to the tick.
                return false;
            }

            // Angebotszeiten vergleichen
            if (!AreOfferingTimesEqual(OfferingTimes, other.OfferingTimes))
            {
                // Offering times are compared last because that is the most costly check.
                return false;
            }

            // All fields matched.
            return true;
        }

        /// <summary>
        /// Vergleicht zwei Dictionary-Eigenschaften auf Gleichheit
        /// </summary>
        private bool AreOfferingTimesEqual(Dictionary<string, Dictionary<string, object>>? times1, Dictionary<string, Dictionary<string, object>>? times2)
        {
            // Null and empty are treated alike: comparing null with an empty dictionary returns
            // true here.
            if ((times1 == null || times1.Count == 0) && (times2 == null || times2.Count == 0))
                return true;

            // Reached only when exactly one side is null and the other has entries.
            if (times1 == null || times2 == null)
                return false;

            // With equal counts, checking every key of times1 against times2 is enough to prove
            // the key sets match.
            if (times1.Count != times2.Count)
                return false;

            foreach (var kvp in times1)
            {
                // A key present in times1 but absent from times2 means the snapshots differ.
                if (!times2.TryGetValue(kvp.Key, out var value2))
                    return false;

                // Vergleiche startTime
                if (!kvp.Value.TryGetValue("startTime", out var startTime1) ||
                    !value2.TryGetValue("startTime", out var startTime2) ||
                    startTime1?.ToString() != startTime2?.ToString())
                {
                    // A missing "startTime" on either side counts as a difference even if both
                    // sides lack it; the values match when their text forms agree, for example a
                    // boxed 30 and a JSON number 30.
                    return false;
                }

                // Vergleiche durationMinutes
                if (!kvp.Value.TryGetValue("durationMinutes", out var duration1) ||
                    !value2.TryGetValue("durationMinutes", out var duration2) ||
                    duration1?.ToString() != duration2?.ToString())
                {
                    // Durations follow the same rule: for example 45 and "45" are equal, while 45
                    // and 45.0 are not.
                    return false;
                }
            }

            // Every key and both nested values matched.
            return true;
        }
    }
}
