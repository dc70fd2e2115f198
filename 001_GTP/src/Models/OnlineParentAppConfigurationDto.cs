/*
 * Carries the parent-app settings that are shown online as a JSON-serializable object, converting
 * to and from the application's Configuration. FromConfiguration copies the Online* settings,
 * turns the enum-keyed offering times into string-keyed dictionaries and adds the display labels
 * of the offering types. ApplyToConfiguration writes the settings and offering times back but
 * leaves the labels untouched. IsEquivalentTo compares two instances field by field, using
 * AreOfferingTimesEqual for the nested dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GTP.Config;

namespace GTP.Models;

/// <summary>
/// DTO für die Online-Erfassung Konfiguration (nur anzeigbare/ausfüllbare Felder)
/// </summary>
public class OnlineParentAppConfigurationDto
{
    // Anzeige-Optionen
    [JsonPropertyName("showOfferingTimes")]
    public bool ShowOfferingTimes { get; set; }

    [JsonPropertyName("showOfferingRooms")]
    public bool ShowOfferingRooms { get; set; }

    [JsonPropertyName("showOfferingTeachers")]
    public bool ShowOfferingTeachers { get; set; }

    [JsonPropertyName("showOfferingAdditionalInfo")]
    public bool ShowOfferingAdditionalInfo { get; set; }

    // Ausfüllbare Felder
    [JsonPropertyName("allowGapsInSelection")]
    public bool AllowGapsInSelection { get; set; }

    /// <summary>
    /// Nullable, so a JSON document without this field deserializes to null; ApplyToConfiguration
    /// and IsEquivalentTo both treat null as false.
    /// </summary>
    [JsonPropertyName("allowAgWishRanking")]
    public bool? AllowAgWishRanking { get; set; }

    [JsonPropertyName("requireAllOfferingTypes")]
    public bool RequireAllOfferingTypes { get; set; }
    
    [JsonPropertyName("requireClassSelection")]
    public bool RequireClassSelection { get; set; }

    [JsonPropertyName("documentStorageEnabled")]
    public bool DocumentStorageEnabled { get; set; }

    // Angebotszeiten (Startzeit und Dauer)
    [JsonPropertyName("offeringTimes")]
    public Dictionary<string, Dictionary<string, object>> OfferingTimes { get; set; }

    /// <summary>
    /// Konvertiert eine Configuration-Instanz in ein Online-DTO
    /// </summary>
    public static OnlineParentAppConfigurationDto FromConfiguration(Configuration configuration)
    {
        // Angebotszeiten konvertieren
        var offeringTimesDict = new Dictionary<string, Dictionary<string, object>>();
        // A null OfferingTimes in the configuration produces an empty dictionary, not a null one.
        if (configuration.OfferingTimes != null)
        {
            foreach (var kvp in configuration.OfferingTimes)
            {
                // The enum key becomes its name through ToString, which is the form Enum.TryParse
                // reads back in ApplyToConfiguration.
                var offeringTypeKey = kvp.Key.ToString();
                var configValue = kvp.Value;
                
                // Each offering type maps to a small dictionary with the fixed keys "startTime"
                // and "durationMinutes"; ApplyToConfiguration and AreOfferingTimesEqual look up
                // exactly these keys.
                var offeringTimeDict = new Dictionary<string, object>
                {
                    { "startTime", configValue.StartTime },
                    { "durationMinutes", configValue.DurationMinutes }
                };
                
                offeringTimesDict[offeringTypeKey] = offeringTimeDict;
            }
        }

        // These defaults remain in place when no App or label service is available, or when a
        // lookup throws, because the catch below discards every exception.
        string groupUntil13Label = "Betreuung";
        string lunchLabel = "Mittagessen";
        string learnTimeLabel = "Lernzeit";
        string agLabel = "AG-Angebot";

        try
        {
            // The pattern match fails when Application.Current is null or is not App, so the
            // defaults are kept in that case.
            if (Application.Current is App app && app.ServiceProvider != null)
            {
                var offeringTypeLabelService = app.ServiceProvider.GetService<GTP.Services.OfferingTypeLabelService>();
                if (offeringTypeLabelService != null)
                {
                    groupUntil13Label = offeringTypeLabelService.GetLabel(GTP.Types.OfferingType.GROUP_UNTIL_13);
                    lunchLabel = offeringTypeLabelService.GetLabel(GTP.Types.OfferingType.LUNCH);
                    learnTimeLabel = offeringTypeLabelService.GetLabel(GTP.Types.OfferingType.LEARN_TIME);
                    agLabel = offeringTypeLabelService.GetLabel(GTP.Types.OfferingType.AG);
                }
            }
        }
        catch { }

        return new OnlineParentAppConfigurationDto
        {
            ShowOfferingTimes = configuration.OnlineShowOfferingTimes,
            ShowOfferingRooms = configuration.OnlineShowOfferingRooms,
            ShowOfferingTeachers = configuration.OnlineShowOfferingTeachers,
            ShowOfferingAdditionalInfo = configuration.OnlineShowOfferingAdditionalInfo,
            AllowGapsInSelection = configuration.OnlineAllowGapsInSelection,
            AllowAgWishRanking = configuration.OnlineAllowAgWishRanking,
            RequireAllOfferingTypes = configuration.OnlineRequireAllOfferingTypes, 
            RequireClassSelection = configuration.OnlineRequireClassSelection,
            DocumentStorageEnabled = configuration.OnlineDocumentStorageEnabled,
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
    /// Wendet die DTO-Werte auf ein Configuration-Objekt an
    /// </summary>
    public void ApplyToConfiguration(Configuration configuration)
    {
        configuration.OnlineShowOfferingTimes = this.ShowOfferingTimes;
        configuration.OnlineShowOfferingRooms = this.ShowOfferingRooms;
        configuration.OnlineShowOfferingTeachers = this.ShowOfferingTeachers;
        configuration.OnlineShowOfferingAdditionalInfo = this.ShowOfferingAdditionalInfo;
        configuration.OnlineAllowGapsInSelection = this.AllowGapsInSelection;
        // A missing value (null) is stored as false.
        configuration.OnlineAllowAgWishRanking = this.AllowAgWishRanking ?? false;
        configuration.OnlineRequireAllOfferingTypes = this.RequireAllOfferingTypes;
        configuration.OnlineRequireClassSelection = this.RequireClassSelection;
        configuration.OnlineDocumentStorageEnabled = this.DocumentStorageEnabled;
        configuration.OnlineTitle = this.OnlineTitle;
        configuration.OnlineDescription = this.OnlineDescription;
        configuration.OnlineSelectionDeadline = this.SelectionDeadline;

        // Angebotszeiten wiederherstellen
        if (this.OfferingTimes != null && this.OfferingTimes.Count > 0)
        {
            // Existing offering times are kept: only entries that parse successfully below are
            // added or replaced, and a null or empty OfferingTimes leaves the configuration
            // unchanged.
            configuration.OfferingTimes ??= new Dictionary<Types.OfferingType, OfferingTimeConfiguration>();
            foreach (var kvp in this.OfferingTimes)
            {
                // An entry is used only if its key parses as an OfferingType and both inner keys
                // are present; anything else is skipped without an error.
                if (Enum.TryParse<Types.OfferingType>(kvp.Key, out var offeringType) &&
                    kvp.Value.TryGetValue("startTime", out var startTimeObj) &&
                    kvp.Value.TryGetValue("durationMinutes", out var durationObj))
                {
                    var startTime = startTimeObj?.ToString();
                    // The duration goes through ToString and int.TryParse, so an int 45 or a
                    // deserialized value whose text is "45" both give 45, while "45.5" fails and
                    // the whole entry is skipped.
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

    /// <summary>
    /// Prüft ob zwei DTO-Instanzen inhaltlich gleich sind
    /// </summary>
    public bool IsEquivalentTo(OnlineParentAppConfigurationDto other)
    {
        if (other == null) return false;
        
        // The labels are part of the comparison, so two DTOs with identical settings still differ
        // if their labels were resolved differently.
        return ShowOfferingTimes == other.ShowOfferingTimes &&
               ShowOfferingRooms == other.ShowOfferingRooms &&
               ShowOfferingTeachers == other.ShowOfferingTeachers &&
               ShowOfferingAdditionalInfo == other.ShowOfferingAdditionalInfo &&
               AllowGapsInSelection == other.AllowGapsInSelection &&
               (AllowAgWishRanking ?? false) == (other.AllowAgWishRanking ?? false) &&
               RequireAllOfferingTypes == other.RequireAllOfferingTypes &&
               RequireClassSelection == other.RequireClassSelection &&
               DocumentStorageEnabled == other.DocumentStorageEnabled &&
               OnlineTitle == other.OnlineTitle &&
               OnlineDescription == other.OnlineDescription &&
               SelectionDeadline == other.SelectionDeadline &&
               GroupUntil13Label == other.GroupUntil13Label &&
               LunchLabel == other.LunchLabel &&
               LearnTimeLabel == other.LearnTimeLabel &&
               AgLabel == other.AgLabel &&
               AreOfferingTimesEqual(OfferingTimes, other.OfferingTimes);
    }
    
    /// <summary>
    /// A null dictionary and an empty one count as equal. Otherwise both must have the same keys,
    /// and each inner value is compared through ToString, so a stored int 30 and a deserialized 30
    /// match.
    /// </summary>
    private bool AreOfferingTimesEqual(Dictionary<string, Dictionary<string, object>> times1, 
                                       Dictionary<string, Dictionary<string, object>> times2)
    {
        // Beide null oder beide leer
        if ((times1 == null || times1.Count == 0) && (times2 == null || times2.Count == 0))
            return true;
        
        // Einer null, anderer nicht
        if (times1 == null || times2 == null)
            return false;
        
        // Verschiedene Anzahl an Einträgen
        if (times1.Count != times2.Count)
            return false;
        
        // Alle Einträge vergleichen
        foreach (var kvp in times1)
        {
            // Keys use the dictionary's default string comparison, so they must match exactly.
            if (!times2.TryGetValue(kvp.Key, out var otherValue))
                return false;
            
            var value1 = kvp.Value;
            var value2 = otherValue;
            
            // Vergleiche startTime
            if (!value1.TryGetValue("startTime", out var startTime1) ||
                !value2.TryGetValue("startTime", out var startTime2) ||
                startTime1?.ToString() != startTime2?.ToString())
                return false;
            
            // Vergleiche durationMinutes
            if (!value1.TryGetValue("durationMinutes", out var duration1) ||
                !value2.TryGetValue("durationMinutes", out var duration2) ||
                duration1?.ToString() != duration2?.ToString())
                return false;
        }
        
        return true;
    }

    // Online-Erfassung Details
    [JsonPropertyName("onlineTitle")]
    public string OnlineTitle { get; set; }

    [JsonPropertyName("onlineDescription")]
    public string OnlineDescription { get; set; }

    /// <summary>
    /// Null means that no deadline is set; the value is copied both ways between the DTO and the
    /// configuration without any conversion.
    /// </summary>
    [JsonPropertyName("selectionDeadline")]
    public DateTime? SelectionDeadline { get; set; }

    // Angebotsarten-Bezeichnungen
    [JsonPropertyName("groupUntil13Label")]
    public string GroupUntil13Label { get; set; }

    /// <summary>
    /// Like the other labels, this is filled only by FromConfiguration and is not written back by
    /// ApplyToConfiguration.
    /// </summary>
    [JsonPropertyName("lunchLabel")]
    public string LunchLabel { get; set; }

    [JsonPropertyName("learnTimeLabel")]
    public string LearnTimeLabel { get; set; }

    [JsonPropertyName("agLabel")]
    public string AgLabel { get; set; }
}
