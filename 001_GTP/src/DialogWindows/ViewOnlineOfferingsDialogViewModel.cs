/*
 * Fetches the published offerings and their selection statistics from the online parent app API
 * and shows them as a weekday-by-offering-type grid. Each offering is wrapped in an
 * OnlineOfferingDisplayItem together with the local school classes. The items are then sorted into
 * twenty bindable collections: five days with four types each. The grid cells stay null until
 * LoadDataAsync or ClearAllCells first assigns them. A failed load sets HasError and ErrorMessage
 * and empties every cell. The read-only settings properties read the configuration service on each
 * access, and label texts are refreshed through a weak subscription made in the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Types;
using GTP.UI.Services.Proxy;
using GTP.Extensions;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;

namespace GTP.DialogWindows;

/// <summary>
/// ViewModel für die Anzeige der aktuell online veröffentlichten Angebote
/// </summary>
public partial class ViewOnlineOfferingsDialogViewModel : ObservableObject
{
	/// <summary>
	/// Source of the published offerings, including each offering's SelectionsCount used for the
	/// totals.
	/// </summary>
	private readonly OnlineParentAppApiClient _apiClient;
	/// <summary>
	/// Supplies SchoolClassesCollection, which is handed to every display item so it can show
	/// classes from local data.
	/// </summary>
	private readonly IDataServiceProxy _dataService;
	/// <summary>
	/// Read on every getter access below, so those properties always return the current
	/// configuration, but nothing in this class raises change notifications for them.
	/// </summary>
	private readonly IConfigurationService _configurationService;
	private readonly ILogger<ViewOnlineOfferingsDialogViewModel> _logger;

	#region Properties

	/// <summary>
	/// Set by the code that opens the dialog; while it is null, Close does nothing.
	/// </summary>
	public Window? DialogWindow { get; set; }

	// Tage-Spalten - Monday
	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> monday_Type0;

	/// <summary>
	/// Suffix index maps to the offering type as filtered in LoadDataAsync: Type0 GROUP_UNTIL_13,
	/// Type1 LUNCH, Type2 LEARN_TIME, Type3 AG; the same mapping applies to every day.
	/// </summary>
	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> monday_Type1;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> monday_Type2;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> monday_Type3;

	// Tage-Spalten - Tuesday
	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> tuesday_Type0;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> tuesday_Type1;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> tuesday_Type2;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> tuesday_Type3;

	// Tage-Spalten - Wednesday
	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> wednesday_Type0;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> wednesday_Type1;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> wednesday_Type2;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> wednesday_Type3;

	// Tage-Spalten - Thursday
	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> thursday_Type0;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> thursday_Type1;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> thursday_Type2;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> thursday_Type3;

	// Tage-Spalten - Friday
	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> friday_Type0;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> friday_Type1;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> friday_Type2;

	[ObservableProperty]
	private ObservableCollection<OnlineOfferingDisplayItem> friday_Type3;

	// Online-Einstellungen als Properties
	public string OnlineParentAppUrl => _configurationService.Configuration.OnlineParentAppUrl;
	public string OnlineTitle => _configurationService.Configuration.OnlineTitle;

	public DateTime? OnlineSelectionDeadline => _configurationService.Configuration.OnlineSelectionDeadline;

	/// <summary>
	/// Formats the deadline as two-digit day, two-digit month and four-digit year separated by
	/// dots; a null deadline yields "Keine Frist".
	/// </summary>
	public string OnlineSelectionDeadlineDisplay =>
		OnlineSelectionDeadline.HasValue
			? OnlineSelectionDeadline.Value.ToString("dd.MM.yyyy")
			: "Keine Frist";

	public bool OnlineShowOfferingTimes => _configurationService.Configuration.OnlineShowOfferingTimes;
	public bool OnlineShowOfferingRooms => _configurationService.Configuration.OnlineShowOfferingRooms;
	public bool OnlineShowOfferingTeachers => _configurationService.Configuration.OnlineShowOfferingTeachers;
	public bool OnlineShowOfferingAdditionalInfo => _configurationService.Configuration.OnlineShowOfferingAdditionalInfo;

	public bool OnlineAllowGapsInSelection => _configurationService.Configuration.OnlineAllowGapsInSelection;
	public bool OnlineRequireAllOfferingTypes => _configurationService.Configuration.OnlineRequireAllOfferingTypes;
	public bool OnlineRequireClassSelection => _configurationService.Configuration.OnlineRequireClassSelection;

	// Angebotsart-Labels mit dynamischen Benennungen
	public string GroupUntil13LabelDisplay => OfferingType.GROUP_UNTIL_13.GetDescription();
	public string LunchLabelDisplay => OfferingType.LUNCH.GetDescription();
	public string LearnTimeLabelDisplay => OfferingType.LEARN_TIME.GetDescription();
	public string AgLabelDisplay => OfferingType.AG.GetDescription();

	/// <summary>
	/// The service is resolved from the running App and not injected, so without an App instance or
	/// a registered OfferingTypeLabelService the labels still show but never update. The handler is
	/// weak, so the service does not keep this view model alive.
	/// </summary>
	private void SubscribeToLabelChanges()
	{
		if (Application.Current is App app)
		{
			var labelService = app.ServiceProvider?.GetService(typeof(GTP.Services.OfferingTypeLabelService))
				as GTP.Services.OfferingTypeLabelService;

			if (labelService != null)
			{
				AddWeakLabelsChangedHandler(labelService);
			}
		}
	}

	private void AddWeakLabelsChangedHandler(GTP.Services.OfferingTypeLabelService labelService)
	{
		// WeakEventManager finds the event by its name string, so nameof keeps the subscription
		// tied to the real event. Every LabelsChanged notification re-raises all four label
		// properties, whichever label actually changed.
		WeakEventManager<GTP.Services.OfferingTypeLabelService, EventArgs>.AddHandler(labelService, nameof(GTP.Services.OfferingTypeLabelService.LabelsChanged), (s, e) =>
		{
			OnPropertyChanged(nameof(GroupUntil13LabelDisplay));
			OnPropertyChanged(nameof(LunchLabelDisplay));
			OnPropertyChanged(nameof(LearnTimeLabelDisplay));
			OnPropertyChanged(nameof(AgLabelDisplay));
		});
	}

	// Konvertierte Display-Strings
	public string DisplayOptionsText
	{
		get
		{
			// Joins the enabled display options in this fixed order, e.g. times and teachers on,
			// rooms and extra info off, gives "Zeiten, Lehrkräfte"; with none enabled the text is
			// "Keine".
			var parts = new List<string>();
			if (OnlineShowOfferingTimes) parts.Add("Zeiten");
			if (OnlineShowOfferingRooms) parts.Add("Räume");
			if (OnlineShowOfferingTeachers) parts.Add("Lehrkräfte");
			if (OnlineShowOfferingAdditionalInfo) parts.Add("Zusatzinfo");
			return parts.Any() ? string.Join(", ", parts) : "Keine";
		}
	}

	public string DisplayRulesText
	{
		get
		{
			// The order here is gaps, class selection, all types, which differs from the property
			// order above; e.g. only class selection and all types on gives "Klassenauswahl, Alle
			// Arten erforderlich", none gives "Standard".
			var parts = new List<string>();
			if (OnlineAllowGapsInSelection) parts.Add("Lücken erlaubt");
			if (OnlineRequireClassSelection) parts.Add("Klassenauswahl");
			if (OnlineRequireAllOfferingTypes) parts.Add("Alle Arten erforderlich");
			return parts.Any() ? string.Join(", ", parts) : "Standard";
		}
	}

	/// <summary>
	/// Set only after a successful load; the error paths leave both counts at their previous
	/// values.
	/// </summary>
	[ObservableProperty]
	private int totalOfferingsCount;

	[ObservableProperty]
	private int totalSelectionsCount;

	/// <summary>
	/// True for the whole of LoadDataAsync and reset in its finally block, whether the load
	/// succeeds or fails.
	/// </summary>
	[ObservableProperty]
	private bool isLoading;

	[ObservableProperty]
	private bool hasError;

	[ObservableProperty]
	private string? errorMessage;

	#endregion

	/// <summary>
	/// Label subscription happens once here, so repeated loads or refreshes do not add further
	/// handlers.
	/// </summary>
	public ViewOnlineOfferingsDialogViewModel(
		OnlineParentAppApiClient apiClient,
		IDataServiceProxy dataService,
		IConfigurationService configurationService,
		ILogger<ViewOnlineOfferingsDialogViewModel> logger)
	{
		_apiClient = apiClient;
		_dataService = dataService;
		_configurationService = configurationService;
		_logger = logger;

		// Einmalig in Konstruktor subscriben
		SubscribeToLabelChanges();
	}

	/// <summary>
	/// Lädt die Daten
	/// </summary>
	public async Task LoadDataAsync()
	{
		try
		{
			// Clearing the error state first means a successful refresh removes a message left by
			// an earlier failed load.
			IsLoading = true;
			HasError = false;
			ErrorMessage = null;

			_logger.LogInformation("Lade online veröffentlichte Angebote");

			// Angebote vom Server laden (mit Statistiken)
			var offeringsWithStats = await _apiClient.GetPublishedOfferingsWithStatsAsync();

			// Display-Items erstellen (mit lokaler Klassen-Anzeige)
			var displayItems = offeringsWithStats
				.Select(o => new OnlineOfferingDisplayItem(o, _dataService.SchoolClassesCollection.ToList()))
				.ToList();

			// Tage-Spalten - Monday
			Monday_Type0 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 0 && o.Offering.OfferingType == (int)OfferingType.GROUP_UNTIL_13)
				.OrderBy(o => o.Acronym));

			// Each cell filters by DayOfWeek (0 Monday up to 4 Friday) and type, then sorts by
			// Acronym. An item with a day outside 0–4 or another type lands in no cell but still
			// counts in TotalOfferingsCount. Assigning a new collection raises the property
			// change, so the bound view swaps the whole cell instead of receiving item updates.
			Monday_Type1 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 0 && o.Offering.OfferingType == (int)OfferingType.LUNCH)
				.OrderBy(o => o.Acronym));

			Monday_Type2 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 0 && o.Offering.OfferingType == (int)OfferingType.LEARN_TIME)
				.OrderBy(o => o.Acronym));

			Monday_Type3 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 0 && o.Offering.OfferingType == (int)OfferingType.AG)
				.OrderBy(o => o.Acronym));

			// Tage-Spalten - Tuesday
			Tuesday_Type0 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 1 && o.Offering.OfferingType == (int)OfferingType.GROUP_UNTIL_13)
				.OrderBy(o => o.Acronym));

			Tuesday_Type1 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 1 && o.Offering.OfferingType == (int)OfferingType.LUNCH)
				.OrderBy(o => o.Acronym));

			Tuesday_Type2 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 1 && o.Offering.OfferingType == (int)OfferingType.LEARN_TIME)
				.OrderBy(o => o.Acronym));

			Tuesday_Type3 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 1 && o.Offering.OfferingType == (int)OfferingType.AG)
				.OrderBy(o => o.Acronym));

			// Tage-Spalten - Wednesday
			Wednesday_Type0 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 2 && o.Offering.OfferingType == (int)OfferingType.GROUP_UNTIL_13)
				.OrderBy(o => o.Acronym));

			Wednesday_Type1 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 2 && o.Offering.OfferingType == (int)OfferingType.LUNCH)
				.OrderBy(o => o.Acronym));

			Wednesday_Type2 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 2 && o.Offering.OfferingType == (int)OfferingType.LEARN_TIME)
				.OrderBy(o => o.Acronym));

			Wednesday_Type3 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 2 && o.Offering.OfferingType == (int)OfferingType.AG)
				.OrderBy(o => o.Acronym));

			// Tage-Spalten - Thursday
			Thursday_Type0 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 3 && o.Offering.OfferingType == (int)OfferingType.GROUP_UNTIL_13)
				.OrderBy(o => o.Acronym));

			Thursday_Type1 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 3 && o.Offering.OfferingType == (int)OfferingType.LUNCH)
				.OrderBy(o => o.Acronym));

			Thursday_Type2 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 3 && o.Offering.OfferingType == (int)OfferingType.LEARN_TIME)
				.OrderBy(o => o.Acronym));

			Thursday_Type3 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 3 && o.Offering.OfferingType == (int)OfferingType.AG)
				.OrderBy(o => o.Acronym));

			// Tage-Spalten - Friday
			Friday_Type0 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 4 && o.Offering.OfferingType == (int)OfferingType.GROUP_UNTIL_13)
				.OrderBy(o => o.Acronym));

			Friday_Type1 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 4 && o.Offering.OfferingType == (int)OfferingType.LUNCH)
				.OrderBy(o => o.Acronym));

			Friday_Type2 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 4 && o.Offering.OfferingType == (int)OfferingType.LEARN_TIME)
				.OrderBy(o => o.Acronym));

			Friday_Type3 = new ObservableCollection<OnlineOfferingDisplayItem>(displayItems
				.Where(o => o.DayOfWeek == 4 && o.Offering.OfferingType == (int)OfferingType.AG)
				.OrderBy(o => o.Acronym));

			// Statistiken
			TotalOfferingsCount = offeringsWithStats.Count;
			// Adds every offering's SelectionsCount and casts the sum to int; e.g. three offerings
			// with 4, 0 and 2 selections give 6.
			TotalSelectionsCount = (int)offeringsWithStats.Sum(o => o.SelectionsCount);

			// Structured placeholders keep the counts as separate log fields.
			_logger.LogInformation("Geladen: {Count} Angebote, {Selections} Anmeldungen", TotalOfferingsCount, TotalSelectionsCount);
		}
		catch (HttpRequestException httpEx)
		{
			// Connection failures get their own message listing the configured server URL; every
			// other exception falls through to the general handler.
			_logger.LogError(httpEx, "Verbindungsfehler beim Laden der veröffentlichten Angebote");

			// The fallback text only applies when the configured URL is null; an empty string is
			// shown as it is.
			var serverUrl = OnlineParentAppUrl ?? "unbekannt";

			HasError = true;
			ErrorMessage = $"Server nicht erreichbar\n\n" +
						   $"Der Online-Anmeldung Server ist nicht erreichbar:\n{serverUrl}\n\n" +
						   $"Bitte prüfen Sie:\n" +
						   $"• Ist die Server-URL korrekt?\n" +
						   $"• Läuft der Server?\n" +
						   $"• Ist die Netzwerkverbindung aktiv?";

			// Emptying the cells keeps data from an earlier successful load from showing next to
			// the error message.
			ClearAllCells();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Fehler beim Laden der veröffentlichten Angebote");
			HasError = true;
			// Appends the exception text so the dialog shows the underlying cause.
			ErrorMessage = "Fehler beim Laden der Angebote\n\n" + ex.Message;
			ClearAllCells();
		}
		finally
		{
			// Runs after either catch as well, so the loading state never stays on after a
			// failure.
			IsLoading = false;
		}
	}

	/// <summary>
	/// Aktualisiert die Daten
	/// </summary>
	[RelayCommand]
	private async Task RefreshAsync()
	{
		// The generated RefreshCommand reuses the full load path, including error handling and
		// cell clearing.
		await LoadDataAsync();
	}

	/// <summary>
	/// Schließt den Dialog
	/// </summary>
	[RelayCommand]
	private void Close()
	{
		// Closes only the window assigned to DialogWindow; the view model keeps no other reference
		// to its view.
		DialogWindow?.Close();
	}

	/// <summary>
	/// Löscht alle Zellen
	/// </summary>
	private void ClearAllCells()
	{
		// Monday
		Monday_Type0 = [];
		// Each collection expression creates a new empty ObservableCollection, so every cell
		// becomes non-null and raises its change notification even if it was never loaded.
		Monday_Type1 = [];
		Monday_Type2 = [];
		Monday_Type3 = [];

		// Tuesday
		Tuesday_Type0 = [];
		Tuesday_Type1 = [];
		Tuesday_Type2 = [];
		Tuesday_Type3 = [];

		// Wednesday
		Wednesday_Type0 = [];
		Wednesday_Type1 = [];
		Wednesday_Type2 = [];
		Wednesday_Type3 = [];

		// Thursday
		Thursday_Type0 = [];
		Thursday_Type1 = [];
		Thursday_Type2 = [];
		Thursday_Type3 = [];

		// Friday
		Friday_Type0 = [];
		Friday_Type1 = [];
		Friday_Type2 = [];
		Friday_Type3 = [];
	}
}
