/*
 * Display models for a daily monitor of published ad-hoc offerings, each wrapping one offering's
 * statistics record plus its sign-ups. Every display property is computed on each read from Stat,
 * IsToday and Participants, so the list can be filled after construction. Stat must be set before
 * any property is read. Participant items feed the per-offering tooltip, while missing-participant
 * items only carry names and class.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GTP.Services;
using OnlineParentApp = GTP.Services.OnlineParentApp;
using System.Text;
using System.Windows;
using System.Windows.Media;
 
namespace GTP.DialogWindows
{
    public class DailySelectionOfferingItem : ObservableObject
    {
        public OnlineParentApp.PublishedAdHocOfferingWithStatsDto Stat { get; set; }
        public List<DailySelectionParticipantItem> Participants { get; set; } = new List<DailySelectionParticipantItem>();
        public bool IsToday { get; set; }

        public string Acronym => Stat.Acronym;

        /// <summary>
        /// Falls back to the acronym when the name is blank, so an offering always shows some
        /// label.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Stat.Name))
                {
                    return Stat.Acronym;
                }

                return Stat.Name;
            }
        }

        public string DayName
        {
            get
            {
                // Weekday numbering starts at 0 for Monday and covers only Monday to Friday; any
                // other value, weekend included, shows as "Unbekannt".
                return Stat.DayOfWeek switch
                {
                    0 => "Montag",
                    1 => "Dienstag",
                    2 => "Mittwoch",
                    3 => "Donnerstag",
                    4 => "Freitag",
                    _ => "Unbekannt"
                };
            }
        }

        public string DayDisplay => IsToday ? $"{DayName} (heute)" : DayName;

        /// <summary>
        /// Blank parts are dropped: start "08:00" with no end gives "08:00", only end "10:00" gives
        /// "bis 10:00", and neither gives "-".
        /// </summary>
        public string TimeRange
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Stat.StartTime) &&
                    string.IsNullOrWhiteSpace(Stat.EndTime))
                {
                    return "-";
                }

                if (string.IsNullOrWhiteSpace(Stat.EndTime))
                {
                    return Stat.StartTime!;
                }

                if (string.IsNullOrWhiteSpace(Stat.StartTime))
                {
                    return $"bis {Stat.EndTime}";
                }

                return $"{Stat.StartTime} - {Stat.EndTime}";
            }
        }

        public string DetailDisplay
        {
            get
            {
                List<string> details = new List<string>();

                // Relies on TimeRange returning exactly "-" when no time is known, so the
                // placeholder never reaches the joined text.
                if (TimeRange != "-")
                {
                    details.Add(TimeRange);
                }

                if (!string.IsNullOrWhiteSpace(Stat.Room))
                {
                    details.Add(Stat.Room);
                }

                if (details.Count == 0)
                {
                    return "";
                }

                // For example, time "08:00 - 09:30" and room "R12" give "08:00 - 09:30 | R12".
                return string.Join(" | ", details);
            }
        }
        /// <summary>
        /// A null, zero or negative maximum counts as unlimited.
        /// </summary>
        public bool HasCapacityLimit => Stat.MaxParticipants.HasValue && Stat.MaxParticipants.Value > 0;

        /// <summary>
        /// The null-forgiving access is reached only after HasCapacityLimit confirmed a value,
        /// thanks to short-circuit evaluation.
        /// </summary>
        public bool IsFull => HasCapacityLimit && Stat.SelectionsCount >= Stat.MaxParticipants!.Value;

        public string CapacityDisplay
        {
            get
            {
                if (!HasCapacityLimit)
                {
                    return $"{Stat.SelectionsCount}";
                }

                return $"{Stat.SelectionsCount} / {Stat.MaxParticipants!.Value}";
            }
        }

        public string OccupancyDisplay => CapacityDisplay;

        /// <summary>
        /// The order of checks matters: fullness is tested first, so an offering with 3 of 3 places
        /// taken is red rather than orange. Otherwise 0 is grey, 1–4 orange, 5–14 green and 15 or
        /// more blue. A new brush is created on every read.
        /// </summary>
        public Brush SelectionsCountColor
        {
            get
            {
                if (IsFull)
                {
                    return new SolidColorBrush(Color.FromRgb(211, 47, 47)); // Rot
                }

                if (Stat.SelectionsCount == 0)
                {
                    return new SolidColorBrush(Color.FromRgb(158, 158, 158)); // Grau
                }

                if (Stat.SelectionsCount < 5)
                {
                    return new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange
                }

                if (Stat.SelectionsCount < 15)
                {
                    return new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Grün
                }

                return new SolidColorBrush(Color.FromRgb(33, 150, 243)); // Blau
            }
        }

        public bool HasParticipants => Participants.Count > 0;

        public string ParticipantsTooltip
        {
            get
            {
                if (Participants.Count == 0)
                {
                    return "Noch keine Anmeldungen";
                }

                StringBuilder result = new StringBuilder();

                foreach (DailySelectionParticipantItem participant in Participants)
                {
                    // Each line reads "Last, First (Class) - dd.MM.yyyy HH:mm Uhr".
                    result.AppendLine($"{participant.FullName} ({participant.ClassName}) - {participant.SelectedAtDisplay}");
                }

                // TrimEnd drops the line break that AppendLine leaves after the last entry.
                return result.ToString().TrimEnd();
            }
        }
    }

    public class DailySelectionParticipantItem
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ClassName { get; set; }
        public DateTime SelectedAt { get; set; }
        public string StudentCode { get; set; }

        public string FullName => LastName + ", " + FirstName;

        public string DisplayName
        {
            get
            {
                // A placeholder first name of "Unbekannt" is hidden, leaving only the last name.
                if (string.IsNullOrWhiteSpace(FirstName) || FirstName == "Unbekannt")
                {
                    return LastName;
                }

                // Trim removes the stray space when the last name is empty.
                return $"{FirstName} {LastName}".Trim();
            }
        }

        /// <summary>
        /// Uses the current culture for the format, e.g. 07.03.2025 14:05 Uhr.
        /// </summary>
        public string SelectedAtDisplay => SelectedAt.ToString("dd.MM.yyyy HH:mm") + " Uhr";
    }

    public class DailySelectionMissingParticipantItem
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ClassName { get; set; }
    }
}
