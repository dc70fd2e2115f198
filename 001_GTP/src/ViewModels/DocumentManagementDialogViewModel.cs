/*
 * Keeps the school's document store and drives the editor and online-publication dialogs for it.
 * Documents are read as metadata into the bindable list, and file content is fetched from the
 * repository only when opening or publishing. Adding and editing share one set of editor fields
 * and one save command; EditingDocument switches between the two modes. Group and whole-school
 * documents are uploaded in plain form with a list of registration codes. Child documents are
 * encrypted per child first. Removing the server copy always runs through
 * RemoveOnlineCopySecureAsync, which must succeed before any local data is deleted or changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using GTP.Entities;
using GTP.Services;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using GTPPersistence.Repositories;
using Microsoft.Extensions.Logging;
using GTP.DialogWindows;
using GTP.Config;
using GTP.Services.OnlineParentApp;
using GTP.Helpers;

namespace GTP.ViewModels;

/// <summary>
/// ViewModel des Dialogs "Dokumentenablage": Liste aller in der Schule abgelegten Dokumente
/// (z.B. Elternvertreter-Info, Anwesenheitsblaetter), Anlegen neuer Dokumente mit Zielgruppen-Bezug
/// sowie Entfernen. Die Inhalte bleiben zunaechst nur in der Schule.
/// </summary>
public partial class DocumentManagementDialogViewModel : ObservableObject
{
	/// <summary>
	/// Local store for document metadata, file content, the internal flag and the
	/// online-publication marker.
	/// </summary>
	private readonly DocumentRepository _documentRepository;
	private readonly IDataServiceProxy _dataService;
	private readonly IConfigurationService _configurationService;
	private readonly ILogger<DocumentManagementDialogViewModel> _logger;
	/// <summary>
	/// Null when the service could not be resolved from the application's container; every online
	/// action then stops with a message instead of calling the server.
	/// </summary>
	private readonly DocumentApiService? _documentApiService;

	/// <summary>
	/// May be null, so every read goes through null checks or null-conditional access.
	/// </summary>
	private GTP.Config.Configuration? Configuration => _configurationService.Configuration;

	/// <summary>
	/// Das Dialog-Fenster (fuer Callbacks wie Schliessen). Wird von der View gesetzt.
	/// </summary>
	public System.Windows.Window? DialogWindow { get; set; }

	/// <summary>
	/// Das Fenster "Dokument erstellen/bearbeiten", solange es geoeffnet ist.
	/// </summary>
	public System.Windows.Window? EditorWindow { get; set; }

	/// <summary>
	/// Eigentuemer fuer Nachrichtenfenster (Auswahl/Enforcement): das Editor-Fenster, falls geoeffnet, ansonsten der Dokumentenablage-Dialog.
	/// </summary>
	private System.Windows.Window? MessageOwner => EditorWindow ?? DialogWindow;

	/// <summary>
	/// Ob ein Dokument ausgewaehlt ist.
	/// </summary>
	public bool HasSelectedDocument => SelectedDocument != null;

	/// <summary>
	/// Set around every repository and server call. Each command clears it in a finally block so a
	/// failure cannot leave it stuck on.
	/// </summary>
	[ObservableProperty]
	private bool isBusy;

	/// <summary>
	/// LoadDocumentsAsync replaces the whole collection rather than clearing it, so the setter's
	/// change notification is what makes the view rebind.
	/// </summary>
	[ObservableProperty]
	private ObservableCollection<DocumentListItem> documents = new();

	/// <summary>
	/// Changing the selection re-queries the list commands, because each of them falls back to
	/// SelectedDocument when no row is passed.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasSelectedDocument))]
	[NotifyCanExecuteChangedFor(nameof(OpenDocumentCommand), nameof(DeleteDocumentCommand), nameof(ToggleDocumentInternalCommand),
		nameof(PublishDocumentCommand), nameof(UnpublishDocumentCommand))]
	private DocumentListItem? selectedDocument;

	/// <summary>
	/// Ob ueberhaupt ein Online-Upload moeglich ist (Lizenz + Online-Dienst vorhanden).
	/// </summary>
	public bool IsOnlinePublishAvailable { get; }

	/// <summary>
	/// Builds the editor defaults and the target lists from the cached data, then starts the first
	/// list load without awaiting it.
	/// </summary>
	public DocumentManagementDialogViewModel(DocumentRepository documentRepository, IDataServiceProxy dataService, GTP.Config.IConfigurationService configurationService, ILogger<DocumentManagementDialogViewModel> logger)
	{
		_documentRepository = documentRepository;
		_dataService = dataService;
		_configurationService = configurationService;
		_logger = logger;
		_documentApiService = ResolveDocumentApiService();
		// Computed once here and never updated. Online actions need the resolved service plus a
		// non-blank licence key or licence owner; either one is enough.
		IsOnlinePublishAvailable = _documentApiService != null && (!string.IsNullOrWhiteSpace(Configuration?.LicenceKey) || !string.IsNullOrWhiteSpace(Configuration?.LicenceOwner));

		// Falls back to the Windows user name when no name is stored. The user can overwrite it,
		// and a changed name is written back by PersistCreatedByName.
		CreatedByName = string.IsNullOrWhiteSpace(Configuration?.AttendanceRecordedBy) ? Environment.UserName : Configuration.AttendanceRecordedBy;
		// The first option is whole school, so a fresh editor needs no further target to be
		// selected.
		SelectedScopeOption = ScopeOptions[0];
		LoadTargetCollections();
		// Fire-and-forget is acceptable because LoadDocumentsAsync catches and reports its own
		// errors.
		_ = LoadDocumentsAsync();
	}

	/// <summary>
	/// Versucht, den DocumentApiService aus dem DI-Container zu holen. Null, wenn nicht verfuegbar.
	/// </summary>
	private static DocumentApiService? ResolveDocumentApiService()
	{
		// Any failure while reaching the container yields null, which turns the online features
		// off instead of breaking the dialog.
		try
		{
			return (System.Windows.Application.Current as App)?.ServiceProvider?.GetService(typeof(DocumentApiService)) as DocumentApiService;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Fuellt die Zielgruppen-Auswahllisten aus dem gecachten Datenmodell.
	/// </summary>
	private void LoadTargetCollections()
	{
		// Clearing first keeps the lists free of duplicates. In the shown code only the
		// constructor calls this, so the lists reflect the cache as it was when the dialog opened.
		SchoolClasses.Clear();
		foreach (var schoolClass in _dataService.SchoolClassesCollection.OrderBy(c => c.Name))
		{
			SchoolClasses.Add(schoolClass);
		}

		Offerings.Clear();
		// Sorted by day first and acronym second. The label itself shows the name, which can make
		// two offerings on the same day appear out of alphabetical order.
		foreach (var offering in _dataService.OfferingsCollection.OrderBy(o => o.Day).ThenBy(o => o.Acronym))
		{
			Offerings.Add(new DocumentOfferingOption
			{
				Offering = offering,
				Label = FormatOfferingLabel(offering)
			});
		}

		Students.Clear();
		foreach (var student in _dataService.StudentsCollection.OrderBy(s => s.LastName).ThenBy(s => s.FirstName))
		{
			// The class suffix is left out when the child has no class name. A child in 3b becomes
			// "Müller, Anna (3b)"; without a class it becomes "Müller, Anna".
			var classInfo = string.IsNullOrWhiteSpace(student.SchoolClass?.Name) ? "" : $" ({student.SchoolClass.Name})";
			Students.Add(new DocumentStudentOption
			{
				Student = student,
				Label = $"{student.LastName}, {student.FirstName}{classInfo}"
			});
		}
	}

	/// <summary>
	/// Einheitliche Anzeigeform fuer ein Angebot (Name + Tag).
	/// </summary>
	private static string FormatOfferingLabel(Offering offering)
	{
		// A blank name falls back to the acronym. The day is shown through its enum description.
		var name = string.IsNullOrWhiteSpace(offering.Name) ? offering.Acronym : offering.Name;
		return $"{name} ({EnumHelper.GetDescription(offering.Day)})";
	}

	public async Task LoadDocumentsAsync()
	{
		try
		{
			IsBusy = true;
			// Only metadata is loaded here. The file bytes are fetched per document through
			// GetContentAsync when they are needed.
			var infos = await _documentRepository.GetAllInfosAsync();
			// TargetLabel is resolved from the cached collections at load time, so a class,
			// offering or child deleted since then shows as "(gelöscht)".
			Documents = new ObservableCollection<DocumentListItem>(infos.Select(info => new DocumentListItem
			{
				Id = info.Id,
				Title = info.Title,
				FileName = info.FileName,
				ContentType = info.ContentType,
				FileSize = info.FileSize,
				Scope = info.Scope,
				SchoolClassId = info.SchoolClassId,
				OfferingId = info.OfferingId,
				StudentId = info.StudentId,
				TargetLabel = ResolveTargetLabel(info.Scope, info.SchoolClassId, info.OfferingId, info.StudentId),
				IsInternal = info.IsInternal,
				OnlineDocumentId = info.OnlineDocumentId,
				OnlinePublishedAt = info.OnlinePublishedAt,
				Note = info.Note,
				CreatedBy = info.CreatedBy,
				CreatedAt = info.CreatedAt
			}));
		}
		catch (Exception ex)
		{
			// The list keeps its previous content when loading fails.
			_logger.LogError(ex, "Fehler beim Laden der Dokumentenliste");
			DialogService.ShowError($"Die Dokumente konnten nicht geladen werden.\n" +
				$"Falls die Datenbank gerade aktualisiert wurde, starten Sie das Programm bitte einmal neu.\n\n{ex.Message}", DialogWindow);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Bestimmt die Klartext-Zusammenfassung der Zielgruppe (z.B. "Ganze Schule" / "Klasse 8a" / ...) - Referenz wird ohne
	/// Join ueber die gecachten Schueler/Klassen/Angebote aufgeloest; faellt die Referenz aus (z.B. geloeschte Klasse/Angebot),
	/// wird sie als geloescht gekennzeichnet.
	/// </summary>
	private string ResolveTargetLabel(int scope, int? schoolClassId, int? offeringId, int? studentId)
	{
		// The cases use the same numbers as ScopeOptions. An unknown value yields "Unbekannt"
		// instead of an exception.
		switch (scope)
		{
			case 0:
				return "Ganze Schule";
			case 1:
				var schoolClass = _dataService.SchoolClassesCollection.FirstOrDefault(c => c.Id == schoolClassId);
				return schoolClass != null ? $"Klasse {schoolClass.Name}" : "Klasse (gelöscht)";
			case 2:
				var offering = _dataService.OfferingsCollection.FirstOrDefault(o => o.Id == offeringId);
				return offering != null ? FormatOfferingLabel(offering) : "Angebot (gelöscht)";
			case 3:
				var student = _dataService.StudentsCollection.FirstOrDefault(s => s.Id == studentId);
				// Trim drops the leading space when the first name is empty, so only the last name
				// remains.
				return student != null ? $"{student.FirstName} {student.LastName}".Trim() : "Kind (gelöscht)";
			default:
				return "Unbekannt";
		}
	}

	/// <summary>
	/// Auswahlmoeglichkeiten fuer die Zielgruppe; die erste ("Ganze Schule") ist die Vorgabe.
	/// </summary>
	public List<DocumentScopeOption> ScopeOptions { get; } = new()
	{
		new DocumentScopeOption { Scope = 0, Label = "Ganze Schule" },
		new DocumentScopeOption { Scope = 1, Label = "Klasse" },
		new DocumentScopeOption { Scope = 2, Label = "Angebot" },
		new DocumentScopeOption { Scope = 3, Label = "Kind" }
	};

	/// <summary>
	/// Alle vorhandenen Klassen (geordnet nach Name) fuer die Zielgruppen-Auswahl "Klasse".
	/// </summary>
	public ObservableCollection<SchoolClass> SchoolClasses { get; } = new();

	/// <summary>
	/// Alle vorhandenen Angebote (geordnet nach Tag und Kuerzel) fuer die Zielgruppen-Auswahl "Angebot".
	/// </summary>
	public ObservableCollection<DocumentOfferingOption> Offerings { get; } = new();

	/// <summary>
	/// Alle vorhandenen Kinder (geordnet nach Nachname, Vorname) fuer die Zielgruppen-Auswahl "Kind".
	/// </summary>
	public ObservableCollection<DocumentStudentOption> Students { get; } = new();

	/// <summary>
	/// Das gerade bearbeitete Dokument; null im Add-Modus (neues Dokument).
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsEditMode), nameof(EditorHeaderText), nameof(EditorSubtitleText), nameof(EditorSaveButtonText))]
	[NotifyCanExecuteChangedFor(nameof(AddDocumentCommand))]
	private DocumentListItem? editingDocument;

	/// <summary>
	/// Anzeige der Datei: nach einer Dateiauswahl der Pfad, im Edit-Modus zunaechst der bisherige Dateiname.
	/// </summary>
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(AddDocumentCommand))]
	private string? newFilePath;

	/// <summary>
	/// Binaerdaten der ausgewaehlten Datei (null, solange noch keine Datei gewaehlt wurde; im Edit-Modus ohne Neuauswahl null = Dokument behaelt seinen bisherigen Inhalt).
	/// </summary>
	private byte[]? _newFileContent;

	private string? _newFileName;

	private string? _newContentType;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(AddDocumentCommand))]
	private string? newTitle;

	[ObservableProperty]
	[NotifyPropertyChangedFor(
		nameof(IsSchoolTargetVisible),
		nameof(IsClassTargetVisible),
		nameof(IsOfferingTargetVisible),
		nameof(IsStudentTargetVisible))]
	[NotifyCanExecuteChangedFor(nameof(AddDocumentCommand))]
	private DocumentScopeOption? selectedScopeOption;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(AddDocumentCommand))]
	private SchoolClass? selectedSchoolClass;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(AddDocumentCommand))]
	private DocumentOfferingOption? selectedOffering;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(AddDocumentCommand))]
	private DocumentStudentOption? selectedStudent;

	[ObservableProperty]
	private string? newNote;

	[ObservableProperty]
	private bool newIsInternal;

	[ObservableProperty]
	private string? createdByName;

	/// <summary>
	/// True im Edit-Modus (ein bestehendes Dokument wird ueber "Dokument erstellen/bearbeiten"
	/// bearbeitet), false im Add-Modus (neues Dokument anlegen). Im Edit-Modus gibt es keine Dateiauswahl-Pflicht.
	/// </summary>
	public bool IsEditMode => EditingDocument != null;

	/// <summary>
	/// Ueberschrift des Dokument-erstellen/bearbeiten-Dialogs passend zum aktuellen Modus (Add oder Edit).
	/// </summary>
	public string EditorHeaderText => IsEditMode ? "Dokument bearbeiten" : "Neues Dokument ablegen";

	/// <summary>
	/// Untertitel des Dokument-erstellen/bearbeiten-Dialogs passend zum aktuellen Modus (Add oder Edit).
	/// </summary>
	public string EditorSubtitleText => IsEditMode
		? "Titel, Zielgruppe oder Notiz ändern. Über \"Datei wählen...\" können Sie die Datei ersetzen - ohne neue Auswahl bleibt die bisherige Datei erhalten."
		: "Das Dokument wird zunächst nur in der Schule abgelegt. Hochladen auf den Server ist danach ein eigener Schritt.";

	/// <summary>
	/// Beschriftung des Speichern-Buttons im Dokument-erstellen/bearbeiten-Dialog passend zum aktuellen Modus
	/// (Add oder Edit).
	/// </summary>
	public string EditorSaveButtonText => IsEditMode ? "Änderungen speichern" : "Dokument ablegen";

	/// <summary>
	/// "Ganze Schule" hat keine weitere Zielauswahl.
	/// </summary>
	public bool IsSchoolTargetVisible => SelectedScopeOption == null || SelectedScopeOption.Scope == (int)DocumentScope.WholeSchool;

	/// <summary>
	/// The three target-visibility flags are refreshed through the NotifyPropertyChangedFor
	/// attribute on selectedScopeOption whenever the scope changes.
	/// </summary>
	public bool IsClassTargetVisible => SelectedScopeOption?.Scope == (int)DocumentScope.SchoolClass;

	public bool IsOfferingTargetVisible => SelectedScopeOption?.Scope == (int)DocumentScope.Offering;

	public bool IsStudentTargetVisible => SelectedScopeOption?.Scope == (int)DocumentScope.Student;

	/// <summary>
	/// Always starts from a cleared editor, so nothing from a previous edit leaks into a new
	/// document.
	/// </summary>
	[RelayCommand]
	private void OpenAddDocument()
	{
		ResetEditor();
		ShowEditorDialog();
	}

	/// <summary>
	/// Oeffnet den Dokument-erstellen/bearbeiten-Dialog mit dem gegebenen Dokument vorbelegt (z.B. fehlende oder falsche
	/// Schreibweise korrigieren, Zielgruppe oder Notiz nachtragen). Parameter ist optional, faellt sonst auf
	/// SelectedDocument zurueck.
	/// </summary>
	[RelayCommand]
	private void OpenEditDocument(DocumentListItem? item)
	{
		// A row button passes its item, which also becomes the selection. A toolbar call passes
		// null and works on the current selection instead.
		if (item != null)
		{
			SelectedDocument = item;
		}

		item ??= SelectedDocument;
		if (item == null)
		{
			return;
		}

		// Published documents are locked so the server copy cannot diverge from the local one. The
		// user has to withdraw the document, edit it and upload it again.
		if (item.IsPublished)
		{
			DialogService.ShowInfo("Dieses Dokument liegt auf dem Server und kann deshalb nicht bearbeitet werden.\n\n" +
				"Ziehen Sie zuerst die Veröffentlichung zurück (orangefarbenes Wolken-Symbol), bearbeiten Sie das Dokument " +
				"und laden Sie es danach erneut hoch.",
				DialogWindow, "Erst Veröffentlichung zurückziehen");
			return;
		}

		// ResetEditor must run before EditingDocument is set, because it sets EditingDocument back
		// to null.
		ResetEditor();
		EditingDocument = item;
		NewTitle = item.Title;
		NewNote = item.Note;
		NewIsInternal = item.IsInternal;
		// Only the stored file name is shown. _newFileContent stays null, so saving without a new
		// file choice keeps the existing content.
		NewFilePath = item.FileName;
		// A blank author on the document keeps the current name instead of clearing the field.
		if (!string.IsNullOrWhiteSpace(item.CreatedBy))
		{
			CreatedByName = item.CreatedBy;
		}

		// An unknown stored scope falls back to whole school.
		SelectedScopeOption = ScopeOptions.FirstOrDefault(o => o.Scope == item.Scope) ?? ScopeOptions[0];
		// If the referenced class, offering or child no longer exists in the cache, the selection
		// stays null and CanAddDocument blocks saving until a new target is chosen.
		SelectedSchoolClass = item.SchoolClassId.HasValue ? SchoolClasses.FirstOrDefault(c => c.Id == item.SchoolClassId.Value) : null;
		SelectedOffering = item.OfferingId.HasValue ? Offerings.FirstOrDefault(o => o.Offering.Id == item.OfferingId.Value) : null;
		SelectedStudent = item.StudentId.HasValue ? Students.FirstOrDefault(s => s.Student.Id == item.StudentId.Value) : null;

		ShowEditorDialog();
	}

	/// <summary>
	/// Oeffnet das Dokument-erstellen/bearbeiten-Dialog-Fenster modal ueber der Dokumentenliste.
	/// </summary>
	private void ShowEditorDialog()
	{
		// The editor window binds to this same view model, so its fields and commands are the ones
		// defined here.
		var window = new DocumentAddDialog(this)
		{
			Owner = DialogWindow
		};
		// While the editor is open, MessageOwner points at it, so messages from browse and save
		// appear above the editor instead of behind it.
		EditorWindow = window;
		try
		{
			// Blocks until the editor closes, either by the user or by AddDocumentAsync after a
			// successful save.
			window.ShowDialog();
		}
		finally
		{
			// Cleared even when showing the window throws, so MessageOwner never points at a
			// closed window.
			EditorWindow = null;
		}
	}

	[RelayCommand]
	private void BrowseFile()
	{
		var dialog = new Microsoft.Win32.OpenFileDialog
		{
			Title = "Datei für die Dokumentenablage wählen",
			Filter = "Dokumente (*.pdf, *.png, *.jpg, *.jpeg, *.docx, *.xlsx)|*.pdf;*.png;*.jpg;*.jpeg;*.docx;*.xlsx",
			CheckFileExists = true
		};

		// ShowDialog returns a nullable bool; both cancel and null leave the earlier file
		// selection untouched.
		if (dialog.ShowDialog(MessageOwner) != true)
		{
			return;
		}

		try
		{
			// The whole file is read into memory, because the repository stores it as a byte
			// array.
			var content = File.ReadAllBytes(dialog.FileName);
			var fileName = Path.GetFileName(dialog.FileName);
			// The validator both accepts or rejects the file and supplies the content type. On
			// rejection the previously chosen file stays in place.
			if (!DocumentFileValidator.TryValidate(fileName, content, out var contentType, out var errorMessage))
			{
				DialogService.ShowError(errorMessage, MessageOwner, "Datei nicht erlaubt");
				return;
			}

			// The content, name and type are always set together, and the path is shown only once
			// validation has succeeded.
			_newFileContent = content;
			_newFileName = fileName;
			_newContentType = contentType;
			NewFilePath = dialog.FileName;
			// The title is suggested only when empty, so a typed title is never overwritten.
			// Picking "Elternbrief.pdf" fills in "Elternbrief".
			if (string.IsNullOrWhiteSpace(NewTitle))
			{
				NewTitle = Path.GetFileNameWithoutExtension(fileName);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Fehler beim Einlesen der Datei {File}", dialog.FileName);
			DialogService.ShowError($"Die Datei konnte nicht gelesen werden:\n{ex.Message}", MessageOwner);
		}
	}

	/// <summary>
	/// Doubles as the CanExecute of AddDocumentCommand. The attributes on the editor fields
	/// re-evaluate it whenever one of its inputs changes.
	/// </summary>
	private bool CanAddDocument()
	{
		// Add mode needs a chosen file. Edit mode may keep the stored content, so only the title
		// and scope are required there.
		if ((_newFileContent == null && !IsEditMode) || string.IsNullOrWhiteSpace(NewTitle) || SelectedScopeOption == null)
		{
			return false;
		}

		// Each scope other than whole school needs its matching target selected, for example scope
		// 1 needs SelectedSchoolClass.
		return SelectedScopeOption.Scope switch
		{
			(int)DocumentScope.SchoolClass => SelectedSchoolClass != null,
			(int)DocumentScope.Offering => SelectedOffering != null,
			(int)DocumentScope.Student => SelectedStudent != null,
			_ => true
		};
	}

	[RelayCommand(CanExecute = nameof(CanAddDocument))]
	private async Task AddDocumentAsync()
	{
		// Checked here rather than in CanAddDocument, so the save button stays enabled and the
		// user gets a clear message about the missing name.
		if (string.IsNullOrWhiteSpace(CreatedByName))
		{
			DialogService.ShowError("Bitte geben Sie den Namen der erfassenden Person an (Feld \"Erfasst von\").", MessageOwner, "Name erforderlich");
			return;
		}

		try
		{
			IsBusy = true;

			var scope = SelectedScopeOption!.Scope;
			// The trimmed title is cut to its first 200 characters; a 250-character title keeps
			// characters 0 to 199.
			var title = NewTitle!.Trim().Length > 200 ? NewTitle.Trim()[..200] : NewTitle.Trim();
			var note = string.IsNullOrWhiteSpace(NewNote) ? null : NewNote.Trim();
			var createdBy = CreatedByName.Trim();
			// Only the id that matches the chosen scope is saved, even if other selections are
			// still set. If the user picked class 8a and then switched to offering, the class id
			// is saved as null.
			int? schoolClassId = scope == (int)DocumentScope.SchoolClass ? SelectedSchoolClass!.Id : null;
			int? offeringId = scope == (int)DocumentScope.Offering ? SelectedOffering!.Offering.Id : null;
			int? studentId = scope == (int)DocumentScope.Student ? SelectedStudent!.Student.Id : null;

			if (EditingDocument != null)
			{
				// File name, type and content are passed only when a new file was chosen. Nulls
				// tell the update to keep the stored file.
				await _documentRepository.UpdateMetadataAsync(
					EditingDocument.Id,
					title,
					scope,
					schoolClassId,
					offeringId,
					studentId,
					note,
					createdBy,
					NewIsInternal,
					fileName: _newFileContent != null ? _newFileName : null,
					contentType: _newFileContent != null ? _newContentType : null,
					content: _newFileContent);
			}
			else
			{
				// The null-forgiving reads rely on CanAddDocument, which in add mode allows saving
				// only after BrowseFile has filled all three file fields.
				var document = new Document
				{
					Title = title,
					FileName = _newFileName!,
					ContentType = _newContentType!,
					FileSize = _newFileContent!.LongLength,
					Content = _newFileContent,
					Scope = scope,
					SchoolClassId = schoolClassId,
					OfferingId = offeringId,
					StudentId = studentId,
					IsInternal = NewIsInternal,
					Note = note,
					CreatedBy = createdBy,
					CreatedAt = DateTime.Now
				};

				await _documentRepository.AddAsync(document);
			}

			// Runs only after a successful save, so a failed save never changes the remembered
			// name.
			PersistCreatedByName(createdBy);

			// Closing the editor ends the modal ShowDialog call in ShowEditorDialog. The fields
			// are reset afterwards for the next use.
			EditorWindow?.Close();
			ResetEditor();
			// Cleared before the reload, which sets and clears the flag itself. The finally block
			// repeats the reset for the failure paths.
			IsBusy = false;
			await LoadDocumentsAsync();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Fehler beim Speichern eines Dokuments");
			// On failure the editor stays open with all inputs intact, so the user can retry.
			DialogService.ShowError($"Das Dokument konnte nicht gespeichert werden:\n{ex.Message}", MessageOwner);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// CreatedByName is deliberately not reset, so the author carries over from one document to the
	/// next.
	/// </summary>
	private void ResetEditor()
	{
		EditingDocument = null;
		_newFileContent = null;
		_newFileName = null;
		_newContentType = null;
		NewFilePath = null;
		NewTitle = null;
		NewNote = null;
		NewIsInternal = false;
		SelectedScopeOption = ScopeOptions[0];
		SelectedSchoolClass = null;
		SelectedOffering = null;
		SelectedStudent = null;
	}

	/// <summary>
	/// Merkt sich den eingegebenen Namen in der Konfiguration, sofern er sich geaendert hat.
	/// </summary>
	private void PersistCreatedByName(string name)
	{
		try
		{
			// The comparison is ordinal, so a change in case alone, such as "anna" versus "Anna",
			// is also saved.
			if (Configuration == null || string.IsNullOrWhiteSpace(name) || string.Equals(Configuration.AttendanceRecordedBy, name, StringComparison.Ordinal))
			{
				return;
			}

			Configuration.AttendanceRecordedBy = name;
			// A failure here is only logged as a warning, because the document itself has already
			// been saved.
			_configurationService.SaveConfiguration();
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Name für die Dokumentenablage konnte nicht gespeichert werden");
		}
	}

	[RelayCommand]
	private async Task OpenDocumentAsync(DocumentListItem? item)
	{
		if (item != null)
		{
			SelectedDocument = item;
		}

		item ??= SelectedDocument;
		if (item == null)
		{
			return;
		}

		try
		{
			IsBusy = true;
			// An empty array is treated the same as missing content, because there would be
			// nothing to open.
			var content = await _documentRepository.GetContentAsync(item.Id);
			if (content == null || content.Length == 0)
			{
				DialogService.ShowError("Der Datei-Inhalt konnte nicht geladen werden.", DialogWindow);
				return;
			}

			// UseShellExecute hands the temporary file to the application registered for its
			// extension.
			var tempPath = WriteTempFile(item.Id, item.FileName, content);
			Process.Start(new ProcessStartInfo
			{
				FileName = tempPath,
				UseShellExecute = true
			});
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Fehler beim Öffnen des Dokuments {DocumentId}", item.Id);
			DialogService.ShowError($"Das Dokument konnte nicht geöffnet werden:\n{ex.Message}", DialogWindow);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Schreibt den Datei-Inhalt in eine temporaere Datei im Temp-Verzeichnis des Systems
	/// (Unterordner "Ganztagsplaner\Dokumente", Dateiname eindeutig per DocumentId).
	/// Gibt den vollstaendigen Pfad zur temporaeren Datei zurueck.
	/// </summary>
	internal static string WriteTempFile(int documentId, string fileName, byte[] content)
	{
		// Every document gets its own file name through the id prefix. Opening the same document
		// again overwrites the earlier copy.
		var dir = Path.Combine(Path.GetTempPath(), "Ganztagsplaner", "Dokumente");
		Directory.CreateDirectory(dir);
		// Characters that are invalid in file names become underscores. Document 17 named
		// "Plan:Mai.pdf" on Windows is written as "17_Plan_Mai.pdf".
		var safeName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
		var tempPath = Path.Combine(dir, $"{documentId}_{safeName}");
		File.WriteAllBytes(tempPath, content);
		return tempPath;
	}

	/// <summary>
	/// Deletes the server copy before the local record, so a published document is never lost
	/// locally while it is still online.
	/// </summary>
	[RelayCommand]
	private async Task DeleteDocumentAsync(DocumentListItem? item)
	{
		if (item != null)
		{
			SelectedDocument = item;
		}

		item ??= SelectedDocument;
		if (item == null)
		{
			return;
		}

		var confirmMessage = $"Möchten Sie das Dokument\n\n\"{item.Title}\" ({item.FileName})\n\nwirklich löschen?";
		// The encrypted case is checked first, so such documents get the warning that also
		// mentions open download links.
		if (item.IsEncryptedOnline)
		{
			confirmMessage += "\n\nDie Datei liegt verschlüsselt auf dem Server. Zuerst wird die Server-Kopie (einschließlich offener Abruf-Links) entfernt. Erst wenn das gelingt, wird die Ablage in der Schule gelöscht.";
		}
		else if (item.IsPublished)
		{
			confirmMessage += "\n\nDie Datei liegt auf dem Server. Zuerst wird die Server-Kopie entfernt. Erst wenn das gelingt, wird die Ablage in der Schule gelöscht.";
		}

		if (!DialogService.ConfirmAction(confirmMessage, DialogWindow, "Dokument löschen", ConfirmKind.Danger, "Löschen", "Abbrechen", FontAwesome6.EFontAwesomeIcon.Solid_TrashCan))
		{
			return;
		}

		try
		{
			IsBusy = true;
			// An unpublished document returns null without any server access, so the local delete
			// goes ahead directly.
			var removeError = await RemoveOnlineCopySecureAsync(item);
			if (removeError != null)
			{
				// Any server-side failure aborts the whole delete, and the local record stays
				// untouched.
				DialogService.ShowError(removeError, DialogWindow, "Löschen abgebrochen");
				return;
			}

			await _documentRepository.DeleteAsync(item.Id);
			IsBusy = false;
			await LoadDocumentsAsync();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Fehler beim Löschen des Dokuments {DocumentId}", item.Id);
			DialogService.ShowError($"Das Dokument konnte nicht gelöscht werden:\n{ex.Message}", DialogWindow);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Entfernt bei einem veroeffentlichten Dokument zuerst die Server-Kopie inklusive offener
	/// Abruf-Links, bestaetigt das per Gegenpruefung und erst DANACH erlaubt die Methode im
	/// Aufrufer das Entfernen lokaler Daten. Nicht veroeffentlichte Dokumente durchlaufen die
	/// Methode ohne Fehler, ohne Server-Zugriff.
	/// </summary>
	/// <returns>
	/// null bei Erfolg (lokal weiterarbeiten), ansonsten eine Meldung, warum der Serverteil nicht
	/// erfolgreich war (lokale Daten duerfen dann NICHT entfernt werden).
	/// </returns>
	private async Task<string?> RemoveOnlineCopySecureAsync(DocumentListItem item)
	{
		// Unpublished or null items count as success, which lets the callers use this method
		// without checking first.
		if (item == null || !item.IsPublished)
		{
			return null;
		}

		// Unlike the publish checks, this returns a message, because a published document cannot
		// be safely removed without the server.
		if (_documentApiService == null || !IsOnlinePublishAvailable)
		{
			return "Die Datei liegt auf dem Server, die Online-Anbindung ist aber nicht verfügbar.\n" +
				"Die Ablage in der Schule wurde nicht gelöscht.";
		}

		// Wichtig: zuerst die Serverkopie entfernen, danach erst lokale Daten. Bei einem Fehler bleibt alles vorhanden.
		var deleted = await _documentApiService.DeleteAsync(item.OnlineDocumentId);
		if (!deleted.Success)
		{
			// The server's own message is appended when there is one; otherwise a generic text is
			// used.
			return $"Die Server-Kopie konnte nicht entfernt werden – die Ablage in der Schule bleibt erhalten.\n\n{deleted.Message ?? "Unbekannter Fehler"}";
		}

		// Bewusste Gegenpruefung: ist das Dokument auf dem Server noch gelistet, gilt es nicht als geloescht.
		try
		{
			var remaining = await _documentApiService.GetDocumentsAsync();
			// Ids are compared ordinally. A null list is treated as "no longer listed".
			if (remaining != null && remaining.Any(d => string.Equals(d.Id, item.OnlineDocumentId, System.StringComparison.Ordinal)))
			{
				return "Die Server-Kopie ist nach dem Löschen noch vorhanden. Die Ablage in der Schule bleibt erhalten.";
			}
		}
		catch (Exception ex)
		{
			// Gegenpruefung selbst nicht moeglich (z.B. Netz weg): nur protokollieren, das Loeschen wurde vom Server bestaetigt.
			_logger.LogWarning(ex, "Gegenprüfung nach dem Entfernen von Online-Dokument {Id} fehlgeschlagen", item.OnlineDocumentId);
		}

		// Nur lokale Spuren eines Uploads bereinigen (die Ablage selbst bleibt).
		await _documentRepository.SetOnlinePublicationAsync(item.Id, null, null);
		return null;
	}

	/// <summary>
	/// Making a document internal first withdraws any server copy. Making it non-internal only
	/// changes the local flag.
	/// </summary>
	[RelayCommand]
	private async Task ToggleDocumentInternalAsync(DocumentListItem? item)
	{
		if (item != null)
		{
			SelectedDocument = item;
		}

		item ??= SelectedDocument;
		if (item == null)
		{
			return;
		}

		var makeInternal = !item.IsInternal;
		string question;
		string dialogTitle;
		ConfirmKind kind;
		string confirmText;
		FontAwesome6.EFontAwesomeIcon icon;

		if (makeInternal)
		{
			dialogTitle = "Als intern markieren";
			confirmText = "Intern machen";
			icon = FontAwesome6.EFontAwesomeIcon.Solid_Lock;

			// Uses the danger style only when the document is online, because there confirming
			// also withdraws it from parents.
			kind = item.IsPublished ? ConfirmKind.Danger : ConfirmKind.Primary;
			question = item.IsPublished
				? $"„{item.Title}“ als intern markieren?\n\nDie Datei liegt auf dem Server und wird zuerst zurückgezogen. Eltern sehen sie danach nicht mehr."
				: $"„{item.Title}“ als intern markieren?\n\nDie Datei bleibt in der Schule und kann danach nicht mehr hochgeladen werden.";
		}
		else
		{
			dialogTitle = "Nicht mehr intern";
			confirmText = "Freigeben";
			icon = FontAwesome6.EFontAwesomeIcon.Solid_Unlock;
			kind = ConfirmKind.Primary;
			question = $"„{item.Title}“ nicht mehr intern führen?\n\nDie Datei bleibt in der Schule und kann danach auf den Server gelegt werden.";
		}

		if (!DialogService.ConfirmAction(question, DialogWindow, dialogTitle, kind, confirmText, "Abbrechen", icon))
		{
			return;
		}

		try
		{
			IsBusy = true;

			// The server is touched only when the document becomes internal and is currently
			// published. If the withdrawal fails, the flag stays unchanged.
			if (makeInternal && item.IsPublished)
			{
				var removeError = await RemoveOnlineCopySecureAsync(item);
				if (removeError != null)
				{
					DialogService.ShowError(removeError, DialogWindow, "Ändern nicht möglich");
					return;
				}
			}

			// Runs only after any needed withdrawal has succeeded, so an internal document is
			// never left online.
			await _documentRepository.SetIsInternalAsync(item.Id, makeInternal);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Intern-Kennzeichen für Dokument {DocumentId} konnte nicht geändert werden", item.Id);
			DialogService.ShowError($"Die Markierung konnte nicht geändert werden:\n{ex.Message}", DialogWindow);
		}
		finally
		{
			IsBusy = false;
			// Reloads even after an error or a failed withdrawal, because the return inside try
			// still runs this finally block and the list then shows the real stored state.
			await LoadDocumentsAsync();
		}
	}

	/// <summary>
	/// Blocks internal and already-published documents, sends child documents to the encrypted
	/// path, and uploads all others with the registration codes of their target group.
	/// </summary>
	[RelayCommand]
	private async Task PublishDocumentAsync(DocumentListItem? item)
	{
		if (item != null)
		{
			SelectedDocument = item;
		}

		item ??= SelectedDocument;
		if (item == null)
		{
			return;
		}

		// The checks run in order: internal, already published, online availability. The first one
		// that applies decides the message.
		if (item.IsInternal)
		{
			DialogService.ShowInfo("Dieses Dokument ist als \"nur intern\" markiert und wird nicht an den Server gesendet.", DialogWindow, "Nur interne Ablage");
			return;
		}

		if (item.IsPublished)
		{
			DialogService.ShowInfo("Dieses Dokument ist bereits online veröffentlicht.", DialogWindow);
			return;
		}

		if (_documentApiService == null || !IsOnlinePublishAvailable)
		{
			DialogService.ShowError("Die Online-Anbindung (OnlineParentApp) ist nicht konfiguriert.\nBitte prüfen Sie Lizenz und Online-Einstellungen.",
				DialogWindow, "Veröffentlichen nicht möglich");
			return;
		}

		// Child documents get their own confirmation and encryption in that method, so nothing
		// after this line runs for them.
		if (item.Scope == (int)DocumentScope.Student)
		{
			await PublishStudentDocumentEncryptedAsync(item);
			return;
		}

		// audienceCodes = null bedeutet "ganze Schule".
		List<string>? audienceCodes = null;
		string confirmMessage;

		if (item.Scope == (int)DocumentScope.WholeSchool)
		{
			confirmMessage = $"Zielgruppe: Ganze Schule - alle Eltern der Schule sehen das Dokument.";
		}
		else
		{
			// Gesamtzahl der Zielgruppe (unabhaengig von den Codes) + Codes der Kinder mit Online-Code, Duplikate entfernen
			var targets = GetTargetStudents(item);
			// Blank codes are dropped and duplicates removed. A class of 25 children where 18 have
			// codes reports "18 von 25" and adds the warning that the others will not see the
			// document.
			var codes = targets.Select(s => s.OnlineRegistrationCode).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
			if (codes.Count == 0)
			{
				DialogService.ShowError($"Keines der {targets.Count} Kind(er) der Zielgruppe \"{item.TargetLabel}\" hat einen Online-Code.\n\n" +
					$"Bitte melden Sie zuerst Online-Codes an (Online Anmeldung > Codes anmelden).",
					DialogWindow, "Veröffentlichen nicht möglich");
				return;
			}

			audienceCodes = codes;
			confirmMessage = $"Zielgruppe: {item.TargetLabel}\n{codes.Count} von {targets.Count} Kindern haben einen Online-Code";
			if (codes.Count < targets.Count)
			{
				confirmMessage += " - Kinder ohne Code sehen das Dokument NICHT online.";
			}
		}

		if (!DialogService.ConfirmAction($"Das Dokument\n\n\"{item.Title}\" ({item.FileName}, {item.SizeLabel})\n\nonline veröffentlichen?\n\n{confirmMessage}",
			DialogWindow, "Online veröffentlichen", ConfirmKind.Primary, "Veröffentlichen", "Abbrechen", FontAwesome6.EFontAwesomeIcon.Solid_CloudArrowUp))
		{
			return;
		}

		try
		{
			IsBusy = true;
			// The content is read only after confirmation, so a cancelled publish never loads the
			// file.
			var content = await _documentRepository.GetContentAsync(item.Id);
			if (content == null || content.Length == 0)
			{
				DialogService.ShowError("Der Datei-Inhalt konnte nicht geladen werden.", DialogWindow);
				return;
			}

			// The document is sent unencrypted; the audience is either null for the whole school
			// or the collected codes.
			var result = await _documentApiService.PublishAsync(item.Title, item.FileName, item.ContentType, content, audienceCodes, item.Note);
			if (!result.Success || string.IsNullOrEmpty(result.Id))
			{
				DialogService.ShowError($"Die Veröffentlichung ist fehlgeschlagen:\n{result.Message}", DialogWindow, "Veröffentlichen fehlgeschlagen");
				return;
			}

			// Saving the server id with the local time is what marks the document as published.
			// Without it, later withdrawal could not find the server copy.
			await _documentRepository.SetOnlinePublicationAsync(item.Id, result.Id, DateTime.Now);
			// The success message comes after the reload, so the list already shows the new state
			// behind the message.
			IsBusy = false;
			await LoadDocumentsAsync();

			DialogService.ShowInfo($"Das Dokument \"{item.Title}\" wurde erfolgreich online veröffentlicht.", DialogWindow, "Veröffentlicht");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Fehler beim Veröffentlichen des Dokuments {DocumentId}", item.Id);
			DialogService.ShowError($"Fehler beim Veröffentlichen:\n{ex.Message}", DialogWindow);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Veroeffentlicht EIN kindbezogenes Dokument verschluesselt (E2E). NUR diesem Kind wird es zugewiesen
	/// (audienceCodes = [code]); die Autorisierung erfolgt serverseitig beim Download per E-Mail-Bestaetigung.
	/// </summary>
	private async Task PublishStudentDocumentEncryptedAsync(DocumentListItem item)
	{
		// The child is looked up in the cached collection. A child deleted since the document was
		// stored produces an error instead of an upload.
		var student = _dataService.StudentsCollection.FirstOrDefault(s => s.Id == item.StudentId);
		if (student == null)
		{
			DialogService.ShowError("Das Kind, für das dieses Dokument abgelegt wurde, wurde nicht gefunden (möglicherweise wurde es gelöscht).", DialogWindow, "Veröffentlichen nicht möglich");
			return;
		}

		// Eltern-E-Mail fuer den Dokumentenabruf: nur die erste hinterlegte Adresse zaehlt.
		var code = StudentCodeGenerator.NormalizeCode(student.OnlineRegistrationCode);
		// The normalized code and email are exactly the values that go into Encrypt, so both must
		// be non-blank before any upload.
		var normalizedEmail = DocumentEncryptionService.NormalizeEmail(Helpers.ParentEmailHelper.Primary(student.Email));
		if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(normalizedEmail))
		{
			// The note about several addresses is added only when the stored email field parses
			// into more than one address.
			DialogService.ShowError("Für den geschützten Versand benötigt das Kind einen Online-Code und eine hinterlegte Eltern-E-Mail-Adresse." +
				(Helpers.ParentEmailHelper.Parse(student.Email).Count > 1 ? " Bei mehreren Adressen zählt die erste für den Dokumentenabruf." : ""), DialogWindow, "Veröffentlichen nicht möglich");
			return;
		}

		var confirmMessage = $"Das Dokument\n\n\"{item.Title}\" ({item.FileName}, {item.SizeLabel})\n\nonline veröffentlichen?\n\n" +
							  $"Zielgruppe: {item.TargetLabel} (nur dieses Kind)\n\n" +
							  "Das Dokument wird verschlüsselt übertragen. Die Eltern müssen sich beim Abruf per E-Mail-Bestätigung legitimieren. Der Server kann den Inhalt nicht lesen.";
		if (!DialogService.ConfirmAction(confirmMessage, DialogWindow, "Online veröffentlichen (verschlüsselt)", ConfirmKind.Primary, "Veröffentlichen", "Abbrechen", FontAwesome6.EFontAwesomeIcon.Solid_CloudArrowUp))
		{
			return;
		}

		try
		{
			IsBusy = true;
			var content = await _documentRepository.GetContentAsync(item.Id);
			if (content == null || content.Length == 0)
			{
				DialogService.ShowError("Der Datei-Inhalt konnte nicht geladen werden.", DialogWindow);
				return;
			}

			// Verschluesselung kostet Zeit - im Hintergrund, die UI bleibt bedienbar.
			DocumentEncryptionResult encrypted = await Task.Run(() => DocumentEncryptionService.Encrypt(content, normalizedEmail, code));

			// Only the encrypted bytes, the single child code and the salted email hash go to the
			// server; the plain email address is not part of this call.
			var result = await _documentApiService!.PublishAsync(item.Title, item.FileName, item.ContentType, encrypted.EncryptedBytes,
				new List<string> { code }, item.Note,
				new DocumentProtectionInfo { EmailHashSalt = encrypted.EmailHashSalt, EmailHash = encrypted.EmailHash });

			if (!result.Success || string.IsNullOrEmpty(result.Id))
			{
				DialogService.ShowError($"Die Veröffentlichung ist fehlgeschlagen:\n{result.Message}", DialogWindow, "Veröffentlichen fehlgeschlagen");
				return;
			}

			await _documentRepository.SetOnlinePublicationAsync(item.Id, result.Id, DateTime.Now);
			IsBusy = false;
			await LoadDocumentsAsync();

			DialogService.ShowInfo($"Das Dokument \"{item.Title}\" wurde erfolgreich verschlüsselt online veröffentlicht.\n\nDie Eltern können es nach einer E-Mail-Bestätigung abrufen.", DialogWindow, "Veröffentlicht (verschlüsselt)");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Fehler beim verschlüsselten Veröffentlichen des Dokuments {DocumentId}", item.Id);
			DialogService.ShowError($"Fehler beim Veröffentlichen:\n{ex.Message}", DialogWindow);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Uses the same guarded removal as delete, but keeps the local document and only clears its
	/// online marker.
	/// </summary>
	[RelayCommand]
	private async Task UnpublishDocumentAsync(DocumentListItem? item)
	{
		if (item != null)
		{
			SelectedDocument = item;
		}

		item ??= SelectedDocument;
		if (item == null)
		{
			return;
		}

		if (!item.IsPublished)
		{
			DialogService.ShowInfo("Dieses Dokument ist nicht online veröffentlicht.", DialogWindow);
			return;
		}

		// Only the service is checked here. When the licence is missing,
		// RemoveOnlineCopySecureAsync returns its own message instead.
		if (_documentApiService == null)
		{
			DialogService.ShowError("Die Online-Anbindung (OnlineParentApp) ist nicht verfügbar.", DialogWindow, "Zurückziehen nicht möglich");
			return;
		}

		if (!DialogService.ConfirmAction(
			$"Die Online-Veröffentlichung des Dokuments\n\n\"{item.Title}\"\n\nzurückziehen?\n\nEltern sehen das Dokument danach nicht mehr online. Die lokale Ablage bleibt erhalten.",
			DialogWindow, "Veröffentlichung zurückziehen", ConfirmKind.Warning, "Zurückziehen", "Abbrechen", FontAwesome6.EFontAwesomeIcon.Solid_CloudArrowDown))
		{
			return;
		}

		try
		{
			IsBusy = true;
			// gleicher abgesicherter Pfad wie beim Loeschen: Serverkopie sicher weg (inkl.
			// offener Links), dann lokale Uploadmarke entfernen. Die Ablage bleibt.
			var removeError = await RemoveOnlineCopySecureAsync(item);
			if (removeError != null)
			{
				DialogService.ShowError(removeError, DialogWindow, "Zurückziehen fehlgeschlagen");
				return;
			}

			// Only reached when the removal succeeded. Failures return before the reload, so the
			// list is not refreshed on that path.
			IsBusy = false;
			await LoadDocumentsAsync();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Fehler beim Zurückziehen des Dokuments {DocumentId}", item.Id);
			DialogService.ShowError($"Fehler beim Zurückziehen:\n{ex.Message}", DialogWindow);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Laedt alle noch nicht veroeffentlichten Dokumente nach einer gemeinsamen Bestaetigung gesammelt
	/// auf den Online-Dienst (ein Klick statt Einzel-Upload). Interne Dokumente bleiben ausgenommen.
	/// </summary>
	[RelayCommand]
	private async Task PublishAllDocumentsAsync()
	{
		// Checked once before the loop, so PublishItemSilentAsync can use the service with a
		// null-forgiving access.
		if (_documentApiService == null || !IsOnlinePublishAvailable)
		{
			DialogService.ShowError("Die Online-Anbindung (OnlineParentApp) ist nicht konfiguriert.\nBitte prüfen Sie Lizenz und Online-Einstellungen.",
				DialogWindow, "Hochladen nicht möglich");
			return;
		}

		// Chooses the items by their own CanPublish flag and takes a snapshot, because the reload
		// afterwards replaces Documents.
		var toPublish = Documents.Where(d => d.CanPublish).ToList();
		if (toPublish.Count == 0)
		{
			DialogService.ShowInfo("Es gibt keine Dokumente zum Hochladen. Interne bleiben in der Schule, bereits hochgeladene sind schon auf dem Server.",
				DialogWindow, "Nichts zu tun");
			return;
		}

		if (!DialogService.ConfirmAction(
			$"Alle {toPublish.Count} noch nicht hochgeladenen Dokumente auf den Server legen?\n\nInterne Dokumente bleiben in der Schule. Kindbezogene Dateien werden verschlüsselt übertragen.",
			DialogWindow, "Alle Dokumente hochladen", ConfirmKind.Primary, "Alle hochladen", "Abbrechen", FontAwesome6.EFontAwesomeIcon.Solid_CloudArrowUp))
		{
			return;
		}

		// Remembered so that the selection, which is moved through the items during the upload,
		// can be restored afterwards.
		var previousSelected = SelectedDocument;
		var ok = 0;
		var failed = new List<string>();
		// There is no catch because PublishItemSilentAsync turns every exception into a message.
		// One failing item never stops the others.
		try
		{
			IsBusy = true;
			foreach (var item in toPublish)
			{
				// Moving the selection lets the list show which document is currently being
				// uploaded.
				SelectedDocument = item;
				var error = await PublishItemSilentAsync(item);
				if (error == null)
				{
					ok++;
				}
				else
				{
					failed.Add($"{item.Title}: {error}");
				}
			}
		}
		finally
		{
			// Restores the selection and reloads even if the loop is interrupted, so the list
			// always reflects what was really uploaded.
			SelectedDocument = previousSelected;
			IsBusy = false;
			await LoadDocumentsAsync();
		}

		if (failed.Count == 0)
		{
			DialogService.ShowInfo($"{ok} Dokument(e) wurden auf den Server gelegt.", DialogWindow, "Hochgeladen");
		}
		else
		{
			// Lists at most the first eight failures. With twelve failures the count still says
			// 12, but only eight lines are shown.
			DialogService.ShowError($"{ok} hochgeladen, {failed.Count} nicht möglich:\n\n{string.Join("\n", failed.Take(8))}",
				DialogWindow, "Teilweise hochgeladen");
		}
	}

	/// <summary>
	/// Ein einzelnes Dokument ohne eigene Bestaetigung/Statusmeldung hochladen (fuer Sammel-Upload).
	/// Klartext fuer Gruppe/Ganze Schule, E2E fuer kindbezogene Dateien (Kind mit Code + Eltern-Mail).
	/// Gibt null bei Erfolg, sonst die Fehlermeldung.
	/// </summary>
	private async Task<string?> PublishItemSilentAsync(DocumentListItem item)
	{
		try
		{
			// Child documents go to the encrypted variant. Its exceptions are also caught here,
			// because it is awaited inside this try.
			if (item.Scope == (int)DocumentScope.Student)
			{
				return await PublishStudentDocumentEncryptedSilentAsync(item);
			}

			List<string>? audienceCodes = null;
			if (item.Scope != (int)DocumentScope.WholeSchool)
			{
				// Same code collection as the interactive publish, but without confirmation. The
				// document goes to the children with codes even if some in the group have none.
				var codes = GetTargetStudents(item).Select(s => s.OnlineRegistrationCode).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
				if (codes.Count == 0)
				{
					return $"Kein Online-Code in der Zielgruppe \"{item.TargetLabel}\".";
				}
				audienceCodes = codes;
			}

			var content = await _documentRepository.GetContentAsync(item.Id);
			if (content == null || content.Length == 0)
			{
				return "Datei-Inhalt fehlt.";
			}

			// The audience stays null for whole-school documents, just as in the interactive path.
			var result = await _documentApiService!.PublishAsync(item.Title, item.FileName, item.ContentType, content, audienceCodes, item.Note);
			if (!result.Success || string.IsNullOrEmpty(result.Id))
			{
				// A refusal without a message gets a fixed fallback text, so the summary always
				// has a reason to show.
				return result.Message ?? "Server hat abgelehnt.";
			}

			await _documentRepository.SetOnlinePublicationAsync(item.Id, result.Id, DateTime.Now);
			return null;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Stilles Hochladen von Dokument {DocumentId} fehlgeschlagen", item.Id);
			return ex.Message;
		}
	}

	/// <summary>
	/// Verschluesseltes Hochladen eines kindbezogenen Dokuments ohne eigene Bestaetigung (fuer Sammel-Upload).
	/// Gibt null bei Erfolg, sonst die Fehlermeldung.
	/// </summary>
	private async Task<string?> PublishStudentDocumentEncryptedSilentAsync(DocumentListItem item)
	{
		// Performs the same checks as PublishStudentDocumentEncryptedAsync, but returns short
		// texts for the summary instead of showing dialogs.
		var student = _dataService.StudentsCollection.FirstOrDefault(s => s.Id == item.StudentId);
		if (student == null)
		{
			return "Kind nicht gefunden.";
		}

		var code = StudentCodeGenerator.NormalizeCode(student.OnlineRegistrationCode);
		var normalizedEmail = DocumentEncryptionService.NormalizeEmail(Helpers.ParentEmailHelper.Primary(student.Email));
		if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(normalizedEmail))
		{
			return "Kind braucht Online-Code und Eltern-E-Mail.";
		}

		var content = await _documentRepository.GetContentAsync(item.Id);
		if (content == null || content.Length == 0)
		{
			return "Datei-Inhalt fehlt.";
		}

		// Encryption runs on a worker thread, as in the interactive path, so the dialog stays
		// responsive during a long batch.
		var encrypted = await Task.Run(() => DocumentEncryptionService.Encrypt(content, normalizedEmail, code));
		var result = await _documentApiService!.PublishAsync(item.Title, item.FileName, item.ContentType, encrypted.EncryptedBytes,
			new List<string> { code }, item.Note,
			new DocumentProtectionInfo { EmailHashSalt = encrypted.EmailHashSalt, EmailHash = encrypted.EmailHash });
		if (!result.Success || string.IsNullOrEmpty(result.Id))
		{
			return result.Message ?? "Server hat abgelehnt.";
		}

		// Marked as published only after the server has returned an id.
		await _documentRepository.SetOnlinePublicationAsync(item.Id, result.Id, DateTime.Now);
		return null;
	}

	/// <summary>
	/// Liste aller Schueler, die zur Zielgruppe des Dokuments gehoeren.
	/// </summary>
	private List<Student> GetTargetStudents(DocumentListItem item)
	{
		// Works from the cached collections. For offering 7, only children whose Participations
		// contain offering 7 count, and children with null Participations are skipped.
		switch (item.Scope)
		{
			case (int)DocumentScope.SchoolClass:
				return _dataService.StudentsCollection.Where(s => s.SchoolClassId == item.SchoolClassId).ToList();
			case (int)DocumentScope.Offering:
				return _dataService.StudentsCollection.Where(s => s.Participations != null && s.Participations.Any(p => p.OfferingId == item.OfferingId)).ToList();
			case (int)DocumentScope.Student:
				return _dataService.StudentsCollection.Where(s => s.Id == item.StudentId).ToList();
			default:
				// The whole-school case, and any other scope, returns every child.
				return _dataService.StudentsCollection.ToList();
		}
	}

	[RelayCommand]
	private void Close()
	{
		// Does nothing if the view has not set DialogWindow.
		DialogWindow?.Close();
	}
}
