/*
 * Holds the participants of one offering plus a filtered, numbered view of them for the list. The
 * constructor copies the offering's participants into _allParticipants once. Every search change
 * and every successful cancellation rebuilds Participants from that master list through
 * ApplyFilter. CancelAsync asks for confirmation, deletes the child's daily choice through the API
 * client and, only on success, drops the row and sets Changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontAwesome6;
using GTP.Services;
using GTP.Services.OnlineParentApp;

namespace GTP.DialogWindows;

public partial class ViewDailySelectionParticipantsDialogViewModel : ObservableObject
{
    /// <summary>
    /// This is the master list; Participants is only ever rebuilt from it and is never edited
    /// directly.
    /// </summary>
    private readonly List<ParticipantRow> _allParticipants = [];
    private readonly OnlineParentAppApiClient _apiClient;
    private readonly Window _owner;

    public ObservableCollection<ParticipantRow> Participants { get; } = [];

    public DailySelectionOfferingItem Offering { get; }
    public bool Changed { get; private set; }

    [ObservableProperty]
    private string searchText = string.Empty;

    public bool IsToday => Offering.IsToday;

    public int ParticipantCount => _allParticipants.Count;

    /// <summary>
    /// Separates an offering nobody chose from a search that hides every row. The no-choice text
    /// also depends on whether the offering is for today.
    /// </summary>
    public string EmptyText => _allParticipants.Count == 0
        ? (IsToday ? "Heute hat noch niemand gewählt." : "Für diesen Tag gibt es noch keine Anmeldungen. Wahlen gelten nur für den heutigen Tag.")
        : "Keine Kinder passen zur Suche.";

    public Visibility EmptyVisibility => Participants.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Cancelling is offered only for today's offerings, and CancelAsync checks the same condition
    /// again.
    /// </summary>
    public Visibility CancelButtonVisibility => IsToday ? Visibility.Visible : Visibility.Collapsed;

    public ViewDailySelectionParticipantsDialogViewModel(
        DailySelectionOfferingItem offering,
        OnlineParentAppApiClient apiClient,
        Window owner)
    {
        Offering = offering;
        _apiClient = apiClient;
        _owner = owner;

        foreach (var item in offering.Participants)
        {
            // The index passed here is overwritten by ApplyFilter, which numbers the rows from 1.
            _allParticipants.Add(new ParticipantRow(item, 0));
        }

        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    [RelayCommand]
    private async Task CancelAsync(ParticipantRow? row)
    {
        // Rows without a student code are skipped because the delete call is keyed by that code.
        if (row == null || string.IsNullOrWhiteSpace(row.StudentCode) || !IsToday)
        {
            return;
        }

        // A blank first name or the literal "Unbekannt" falls back to "Das Kind" in the second
        // sentence of the prompt.
        var childName = string.IsNullOrWhiteSpace(row.FirstName) || row.FirstName == "Unbekannt"
            ? "Das Kind"
            : row.FirstName;

        if (!DialogService.ConfirmAction(
                $"Möchten Sie die heutige Wahl von {row.DisplayName} für {Offering.DisplayName} wirklich stornieren?\n\n{childName} kann danach sofort neu wählen.",
                "Wahl stornieren",
                ConfirmKind.Warning,
                confirmText: "Wahl stornieren",
                cancelText: "Abbrechen",
                owner: _owner,
                icon: EFontAwesomeIcon.Solid_UserXmark))
        {
            return;
        }

        var result = await _apiClient.DeleteDailySelectionAsync(row.StudentCode);
        // On failure the server message is shown, and the row stays listed with Changed left as it
        // was.
        if (!result.Success)
        {
            DialogService.ShowError(result.Message, _owner, "Wahl stornieren");
            return;
        }

        _allParticipants.Remove(row);
        ApplyFilter();
        // Set only after a successful delete; the owning window exposes it to its caller.
        Changed = true;
    }

    private void ApplyFilter()
    {
        // The list is rebuilt from scratch, so numbers always run from 1 over the visible rows.
        // For example, with three children and a search matching the second and third, those two
        // show as 1 and 2.
        Participants.Clear();

        var filtered = _allParticipants.AsEnumerable();
        // An empty or whitespace-only search shows every row.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            filtered = _allParticipants.Where(MatchesSearch);
        }

        var index = 1;
        foreach (var row in filtered)
        {
            row.Index = index++;
            Participants.Add(row);
        }

        // These computed properties have no setters, so their change notifications are raised by
        // hand after each rebuild. ParticipantCount counts all rows, not only the filtered ones.
        OnPropertyChanged(nameof(ParticipantCount));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(EmptyVisibility));
    }

    private bool MatchesSearch(ParticipantRow row)
    {
        // The search text is trimmed and matched as an ordinal, case-insensitive substring of
        // first name, last name, display name or class.
        var search = SearchText.Trim();
        return ContainsIgnoreCase(row.FirstName, search)
               || ContainsIgnoreCase(row.LastName, search)
               || ContainsIgnoreCase(row.DisplayName, search)
               || ContainsIgnoreCase(row.ClassName, search);
    }

    private static bool ContainsIgnoreCase(string? value, string search)
    {
        // A null or empty field never matches.
        return !string.IsNullOrEmpty(value)
               && value.IndexOf(search, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

public partial class ParticipantRow : ObservableObject
{
    [ObservableProperty]
    private int index;

    public string FirstName { get; }
    public string LastName { get; }
    public string ClassName { get; }
    public DateTime SelectedAt { get; }
    public string? StudentCode { get; }
    public string DisplayName { get; }
    /// <summary>
    /// Blank when SelectedAt is the default DateTime. Otherwise the value is converted to local
    /// time, and ToLocalTime treats an Unspecified kind as UTC.
    /// </summary>
    public string SelectedAtShort => SelectedAt == default ? "" : SelectedAt.ToLocalTime().ToString("dd.MM. · HH:mm");

    public ParticipantRow(DailySelectionParticipantItem source, int index)
    {
        FirstName = source.FirstName;
        LastName = source.LastName;
        ClassName = source.ClassName;
        SelectedAt = source.SelectedAt;
        StudentCode = source.StudentCode;
        DisplayName = source.DisplayName;
        Index = index;
    }
}
