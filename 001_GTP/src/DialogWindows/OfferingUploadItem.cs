/*
 * Wraps one Offering for display in an upload list, with German day and type labels, a configured
 * time range, and an observable upload status whose icon follows it. TimeRange reads the static
 * Configuration, which callers assign once for all items. If it is still null, the range only
 * shows "-". Status changes also raise a notification for StatusIcon, so bound views refresh the
 * symbol.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GTP.Config;
using GTP.Entities;
using GTP.Extensions;
using GTP.Types;
using System.Windows;
using System.Windows.Controls;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Zeigt den Upload-Status eines einzelnen Angebots an
    /// </summary>
    public partial class OfferingUploadItem : ObservableObject
    {
        /// <summary>
        /// Statische Konfigurationsinstanz für Zeitangaben
        /// </summary>
        public static Configuration Configuration { get; set; } = null!;

        public Offering Offering { get; }

        /// <summary>
        /// Any day outside Monday to Friday falls back to "Unbekannt".
        /// </summary>
        public string DayName => Offering.Day switch
        {
            Day.MONDAY => "Montag",
            Day.TUESDAY => "Dienstag",
            Day.WEDNESDAY => "Mittwoch",
            Day.THURSDAY => "Donnerstag",
            Day.FRIDAY => "Freitag",
            _ => "Unbekannt"
        };

        public string OfferingTypeName => Offering.OfferingType.GetDescription();

        public string TimeRange
        {
            get
            {
                // The range is shown only if the time table exists and holds an entry for this
                // offering's type. Otherwise "-" is returned.
                if (Configuration?.OfferingTimes != null &&
                    Configuration.OfferingTimes.ContainsKey(Offering.OfferingType))
                {
                    return Configuration.OfferingTimes[Offering.OfferingType].TimeRange;
                }
                return "-";
            }
        }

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

        public OfferingUploadItem(Offering offering)
        {
            Offering = offering;
        }

        /// <summary>
        /// StatusIcon is derived from Status and has no field of its own. The generated setter
        /// calls this hook after a change, and the hook raises the icon's notification.
        /// </summary>
        partial void OnStatusChanged(UploadStatus value)
        {
            OnPropertyChanged(nameof(StatusIcon));
        }
    }

}
