/*
 * Holds the state of a dialog that lists every date of one daily offering and lets staff toggle a
 * single day's status. The injected delegate performs the change and returns a refreshed report
 * item. ApplyItem then replaces Item, rebuilds Days newest first and raises notifications plus
 * ChartDataChanged so the view can redraw. IsBusy blocks further toggles while a call is pending.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Models;

namespace GTP.DialogWindows
{
    /// <summary>Dialogmodell für eine vollständige historische Tagesangebot-Terminkurve.</summary>
    public partial class DailySelectionHistoryDetailDialogViewModel : ObservableObject
    {
        /// <summary>
        /// Called with the offering's external id, the clicked day and a null string; a null result
        /// keeps the current item.
        /// </summary>
        private readonly Func<int, HistoryChartPoint, string, Task<DailySelectionHistoryReportItem>> _setStatusAsync;
        [ObservableProperty]
        private bool _isBusy;

        /// <summary>Erstellt den Dialogzustand.</summary>
        public DailySelectionHistoryDetailDialogViewModel(
            DailySelectionHistoryReportItem item,
            Func<int, HistoryChartPoint, string, Task<DailySelectionHistoryReportItem>> setStatusAsync)
        {
            _setStatusAsync = setStatusAsync;
            ApplyItem(item);
        }
        public event EventHandler ChartDataChanged;

        /// <summary>Ausgewählte Angebotszeile.</summary>
        public DailySelectionHistoryReportItem Item { get; private set; }
        /// <summary>Gibt an, ob der Status gerade nicht geändert wird.</summary>
        public bool IsIdle => !IsBusy;

        /// <summary>
        /// IsIdle is computed, so it must be re-announced whenever the generated IsBusy setter
        /// changes the value.
        /// </summary>
        partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsIdle));

        /// <summary>Titel des Detail-Dialogs.</summary>
        public string WindowTitle
            => Item is null ? "Termine des Tagesangebots" : $"{Item.Acronym} – Termine";
        public bool HasHeldDays => Item?.HasComparableDays ?? false;
        public bool HasNoHeldDays => !HasHeldDays;

        /// <summary>Sortierte Tagesliste der aktiven Angebotstermine.</summary>
        public ObservableCollection<HistoryChartPoint> Days { get; } = new();

        [RelayCommand]
        private async Task ToggleDayAsync(HistoryChartPoint day)
        {
            // A click during a pending call is dropped, so at most one status change runs at a
            // time.
            if (day is null || IsBusy || Item is null)
                return;

            IsBusy = true;
            try
            {
                var updated = await _setStatusAsync(Item.OfferingExternalId, day, null);
                if (updated is not null)
                    ApplyItem(updated);
            }
            finally
            {
                // Runs even when the delegate throws, so the dialog never stays locked; the
                // exception still propagates to the command.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Expects a non-null item, since its Points are read; the constructor call comes before
        /// any handler can subscribe to ChartDataChanged.
        /// </summary>
        private void ApplyItem(DailySelectionHistoryReportItem item)
        {
            Item = item;
            Days.Clear();
            foreach (var day in item.Points.OrderByDescending(p => p.Date))
                Days.Add(day);

            // Item's private setter raises nothing, so it and each dependent property are
            // announced by hand after the swap.
            OnPropertyChanged(nameof(Item));
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(HasHeldDays));
            OnPropertyChanged(nameof(HasNoHeldDays));
            ChartDataChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
