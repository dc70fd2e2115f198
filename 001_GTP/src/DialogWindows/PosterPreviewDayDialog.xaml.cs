/*
 * Lets the user pick which of the next preview dates the ad-hoc poster preview should show. The
 * constructor builds one PosterPreviewDayChoice for each date from
 * AdHocPosterPreviewHtml.NextPreviewDates. Each choice carries German weekday and date labels and
 * a count of public offerings for that weekday, and the dialog binds to itself. Clicking a card
 * moves the selection so that exactly one card stays selected, and TryPickDate returns the chosen
 * date along with whether the user confirmed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using GTP.Entities;
using GTP.Extensions;
using GTP.Services;
using GTP.Types;

namespace GTP.DialogWindows;

/// <summary>
/// One selectable day in the "which day?" prompt shown before rendering the poster preview.
/// </summary>
public sealed class PosterPreviewDayChoice : INotifyPropertyChanged
{
    private bool _isSelected;

    public DateTime Date { get; init; }
    public string ShortName { get; init; }
    public string FullName { get; init; }
    public string DateLabel { get; init; }
    public string CountLabel { get; init; }
    public bool IsToday { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Skipping equal values means a card that keeps its state raises no change
            // notification.
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// IsToday is init-only, so this value never changes and needs no notification.
    /// </summary>
    public Visibility TodayBadgeVisibility => IsToday ? Visibility.Visible : Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public partial class PosterPreviewDayDialog : Window
{
    public ObservableCollection<PosterPreviewDayChoice> Days { get; } = new();
    /// <summary>
    /// Starts as today, but the constructor replaces it with the first preview date.
    /// </summary>
    public DateTime SelectedDate { get; private set; } = DateTime.Today;

    public PosterPreviewDayDialog(IEnumerable<AdHocOffering> offerings)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        DataContext = this;

        var today = DateTime.Today;
        var dates = AdHocPosterPreviewHtml.NextPreviewDates(today, 5);
        SelectedDate = dates[0];

        // A null offerings sequence is treated as empty, so every school day gets a count of zero.
        var all = (offerings ?? Enumerable.Empty<AdHocOffering>()).ToList();
        var culture = CultureInfo.GetCultureInfo("de-DE");

        foreach (var date in dates)
        {
            var weekday = AdHocPosterPreviewHtml.DayFromDate(date);
            // A date that maps to no Day gets a count of zero and is labelled as no school day.
            var publicCount = weekday is Day day
                ? all.Count(o => o.IsPublic && o.Day == day)
                : 0;

            Days.Add(new PosterPreviewDayChoice
            {
                Date = date,
                ShortName = AdHocPosterPreviewHtml.ShortName(date),
                FullName = date.ToString("dddd", culture),
                DateLabel = date.ToString("dd.MM.", culture),
                CountLabel = CountLabel(weekday, publicCount),
                IsToday = date == today,
                IsSelected = date == SelectedDate
            });
        }
    }

    /// <summary>Returns true and the chosen date, or false when cancelled.</summary>
    public static bool TryPickDate(Window? owner, IEnumerable<AdHocOffering> offerings, out DateTime selectedDate)
    {
        var dialog = new PosterPreviewDayDialog(offerings)
        {
            Owner = owner
        };

        var confirmed = dialog.ShowDialog() == true;
        // The date is read even on cancel, so callers must check the return value before using it.
        selectedDate = dialog.SelectedDate;
        return confirmed;
    }

    private void DayCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement element ||
            element.DataContext is not PosterPreviewDayChoice choice)
        {
            return;
        }

        SelectedDate = choice.Date;
        foreach (var day in Days)
        {
            // Every card is reassigned so that only one stays selected, and unchanged cards stay
            // silent because of the setter's equality check.
            day.IsSelected = day.Date == SelectedDate;
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static string CountLabel(Day? weekday, int publicCount)
    {
        if (weekday is null) return "kein Schultag";
        // For example, 3 gives "3 öffentliche Angebote", while 1 uses the singular form.
        return publicCount switch
        {
            1 => "1 öffentliches Angebot",
            0 => "keine öffentlichen",
            _ => $"{publicCount} öffentliche Angebote"
        };
    }
}
