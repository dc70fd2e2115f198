/*
 * Drives a help window with two modes: a video list loaded from ISimpleVideoService, and a fixed
 * set of Markdown handbook chapters that MarkdownService renders to HTML, with full-text search
 * through HandbookSearchService. The constructor creates the collections, starts loading all
 * videos on a thread-pool task and builds the chapter list synchronously. Video loads run off the
 * UI thread and change Videos inside Application.Current.Dispatcher.Invoke. Category loads and
 * full loads share the _categoryLoadVersion counter, so only the newest of them fills the list.
 * IsVideoMode switches between the two modes, and the computed properties that depend on it are
 * notified by hand or through NotifyPropertyChangedFor, because they have no setters.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.Models;
using GTP.Services;

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel für die Einfache Video-Hilfe (.NET 8 Version)
    /// </summary>
    public partial class SimpleVideoHelpViewModel : ObservableObject
    {
        private readonly ISimpleVideoService _videoService;
        private readonly MarkdownService _markdownService;
        private readonly HandbookSearchService _handbookSearchService;
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Load ticket counter shared by LoadVideosForCategoryAsync and LoadHelpVideosAsync. Each
        /// load takes the incremented value as its ticket and writes Videos only if the counter
        /// still equals that ticket when its results reach the UI thread. It is changed with
        /// Interlocked and read with Volatile because the loads run on thread-pool threads.
        /// </summary>
        private int _categoryLoadVersion;

        [ObservableProperty]
        private string _navigationDisabledReason;

        [ObservableProperty]
        private bool _canNavigateBack = true;
        
        [ObservableProperty]
        private bool _isLoading;
        
        [ObservableProperty]
        private string _searchText = string.Empty;
        
        [ObservableProperty]
        private SimpleVideo _selectedVideo;
        
        [ObservableProperty]
        private string _selectedCategory = "Alle";

        [ObservableProperty]
        private string _searchResultInfo = string.Empty;

        [ObservableProperty]
        private bool _hasSearchResults;

        /// <summary>
        /// True shows videos and false shows the handbook. A change also raises
        /// ShowHandbookChapters and ShowHandbookSearchResults, and the generated
        /// OnIsVideoModeChanged hook raises CurrentContentSource and IsHandbookSelected.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowHandbookChapters))]
        [NotifyPropertyChangedFor(nameof(ShowHandbookSearchResults))]
        private bool _isVideoMode = true;

        [ObservableProperty]
        private HandbookChapter _selectedChapter;

        [ObservableProperty]
        private string _handbookHtmlContent = string.Empty;

        /// <summary>
        /// Editing this text re-raises the two handbook visibility properties. No change hook for
        /// it is implemented here, so the search itself runs only when SearchHandbookAsync is
        /// invoked.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowHandbookChapters))]
        [NotifyPropertyChangedFor(nameof(ShowHandbookSearchResults))]
        private string _handbookSearchText = string.Empty;

        [ObservableProperty]
        private string _handbookSearchResultInfo = string.Empty;

        /// <summary>
        /// Decides which handbook list is visible: true shows HandbookSearchResults and false shows
        /// the chapter list. It is set to true for any non-blank query, even one with zero hits, so
        /// the "no hits" info replaces the chapter list.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowHandbookChapters))]
        [NotifyPropertyChangedFor(nameof(ShowHandbookSearchResults))]
        private bool _hasHandbookSearchResults;

        /// <summary>
        /// Zeigt die Versionsinformation.
        /// </summary>
        public string VersionInfo { get; private set; } = "Ganztagsplaner 2.0 - Video-Hilfe";

        /// <summary>
        /// Initialisiert eine neue Instanz der SimpleVideoHelpViewModel Klasse.
        /// </summary>
        public SimpleVideoHelpViewModel(
            ISimpleVideoService videoService,
            MarkdownService markdownService,
            HandbookSearchService handbookSearchService,
            IConfigurationService configurationService)
        {
            _videoService = videoService;
            _markdownService = markdownService;
            _handbookSearchService = handbookSearchService;
            _configurationService = configurationService;
            
            // The collections are created before the background load below starts, because that
            // load clears and fills Videos.
            Videos = new ObservableCollection<SimpleVideo>();
            // Fixed category names. "Alle" matches the initial SelectedCategory, so only choosing
            // a different entry triggers a category load.
            Categories = new ObservableCollection<string>
            {
                "Alle",
                "Einführung",
                "Angebotsverwaltung",
                "Online-Veröffentlichung"
            };

            // Initialize Handbook collections
            HandbookChapters = new ObservableCollection<HandbookChapter>();
            HandbookSearchResults = new ObservableCollection<HandbookSearchResult>();
            
            // Videos initial laden
            _ = Task.Run(async () => await LoadHelpVideosAsync());
            
            // Handbook initial laden
            LoadHandbookChapters();
        }

        /// <summary>
        /// Lädt das aktuelle Kapitel neu (F5-Refresh)
        /// </summary>
        [RelayCommand]
        private void ReloadCurrentChapter()
        {
            System.Diagnostics.Debug.WriteLine("[SimpleVideoHelpViewModel.ReloadCurrentChapter] Reloading current chapter (F5)");
            try
            {
                // Acts only in handbook mode with a chapter selected. It re-reads the file through
                // SelectChapter, which renders without a section anchor, so a section jump made
                // from a search result is not restored.
                if (SelectedChapter != null && IsHandbookSelected)
                {
                    // Kapitel neu laden
                    SelectChapter(SelectedChapter);
                    System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.ReloadCurrentChapter] Chapter '{SelectedChapter.Title}' reloaded");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.ReloadCurrentChapter] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Observable Collection der verfügbaren Videos.
        /// </summary>
        public ObservableCollection<SimpleVideo> Videos { get; }
        
        /// <summary>
        /// Observable Collection der verfügbaren Kategorien.
        /// </summary>
        public ObservableCollection<string> Categories { get; }

        /// <summary>
        /// Observable Collection der Handbuch-Kapitel.
        /// </summary>
        public ObservableCollection<HandbookChapter> HandbookChapters { get; }

        /// <summary>
        /// Observable Collection der Handbuch-Suchergebnisse.
        /// </summary>
        public ObservableCollection<HandbookSearchResult> HandbookSearchResults { get; }

        /// <summary>
        /// Zeigt die URL des ausgewählten Videos oder about:blank wenn kein Video ausgewählt ist.
        /// </summary>
        public string VideoEmbedUrl => SelectedVideo?.EmbedUrl ?? "about:blank";
        
        /// <summary>
        /// Zeigt an, ob ein Video ausgewählt ist.
        /// </summary>
        public bool IsVideoSelected => SelectedVideo != null;

        /// <summary>
        /// Zeigt an, ob ein Handbuch-Kapitel ausgewählt ist.
        /// </summary>
        public bool IsHandbookSelected => SelectedChapter != null && !IsVideoMode;

        /// <summary>
        /// Computed-Property für den aktuellen Inhaltsquelle (Video oder Handbuch).
        /// </summary>
        public string CurrentContentSource
        {
            get
            {
                // In handbook mode this returns about:blank even while a video is still selected,
                // which unloads the player. For example, IsVideoMode false with a selected video
                // gives about:blank, while IsVideoMode true gives that video's EmbedUrl, or
                // about:blank if EmbedUrl is null.
                if (!IsVideoMode || SelectedVideo == null)
                    return "about:blank";
                    
                return VideoEmbedUrl;
            }
        }

        /// <summary>
        /// Gets the footer content for the view.
        /// </summary>
        public object? FooterContent { get; private set; }

        /// <summary>
        /// Handbook-Kapitel mit Laden/Fehler-Status anzeigen.
        /// </summary>
        public bool ShowHandbookChapters => !IsVideoMode && !HasHandbookSearchResults;

        /// <summary>
        /// Zeigt Handbuch-Suchergebnisse mit Status.
        /// </summary>
        public bool ShowHandbookSearchResults => !IsVideoMode && HasHandbookSearchResults;

        #region Property Change Handlers

        /// <summary>
        /// VideoEmbedUrl, IsVideoSelected and CurrentContentSource are computed from SelectedVideo
        /// and have no setters, so the view rereads them only when this hook raises their names.
        /// </summary>
        partial void OnSelectedVideoChanged(SimpleVideo value)
        {
            OnPropertyChanged(nameof(VideoEmbedUrl));
            OnPropertyChanged(nameof(IsVideoSelected));
            OnPropertyChanged(nameof(CurrentContentSource));
        }

        /// <summary>
        /// The generated setter calls this hook only when the value actually differs, so choosing
        /// the category that is already selected starts no load.
        /// </summary>
        partial void OnSelectedCategoryChanged(string value)
        {
            // Each category change starts its own background load. Two quick changes can overlap,
            // and only the most recently started load fills the list.
            _ = Task.Run(async () => await FilterVideosByCategoryAsync());
        }

        /// <summary>
        /// Keeps the content source and the handbook flag in step with the mode. The generated
        /// setter raises this hook only on an actual change.
        /// </summary>
        partial void OnIsVideoModeChanged(bool value)
        {
            OnPropertyChanged(nameof(CurrentContentSource));
            OnPropertyChanged(nameof(IsHandbookSelected));
        }

        /// <summary>
        /// IsHandbookSelected depends on the chapter as well as on the mode, so it is raised
        /// whenever the selected chapter changes.
        /// </summary>
        partial void OnSelectedChapterChanged(HandbookChapter value)
        {
            OnPropertyChanged(nameof(IsHandbookSelected));
        }

        #endregion

        #region Video Commands

        /// <summary>
        /// Lädt die Videos für eine spezifische Kategorie.
        /// </summary>
        /// <param name="category">Die Kategorie.</param>
        public async Task LoadVideosForCategoryAsync(string category)
        {
            try
            {
                IsLoading = true;
                // Takes a ticket before the service call. Any load started later, whether by
                // category or by LoadHelpVideosAsync, increments the counter and makes this ticket
                // stale. Example: the load for category A gets 5 and the load for B gets 6; when
                // A's results arrive the counter is 6, so A's list is dropped and only B's fills
                // Videos.
                var loadVersion = Interlocked.Increment(ref _categoryLoadVersion);
                
                // Because this runs from Task.Run, the await can resume on a thread-pool thread.
                // The collection and selection changes therefore go through the WPF Dispatcher,
                // since a collection bound to WPF controls has to be changed on the thread that
                // owns them.
                var videos = await _videoService.GetVideosByCategoryAsync(category);
                
                // UI-Thread: Videos-Liste aktualisieren
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The stale-ticket check runs on the UI thread right before the write, so an
                    // older load that finishes late does not overwrite a newer list.
                    if (loadVersion != Volatile.Read(ref _categoryLoadVersion))
                    {
                        return;
                    }
                    Videos.Clear();
                    foreach (var video in videos)
                    {
                        Videos.Add(video);
                    }
                    
                    // Erstes Video auswählen
                    if (Videos.Count > 0)
                    {
                        // Assigning the first video raises the dependent URL properties through
                        // OnSelectedVideoChanged. With an empty result the list is cleared, but
                        // the previous SelectedVideo stays as it was.
                        SelectedVideo = Videos[0];
                    }
                });
                
                // This line is logged even when the results were dropped as stale.
                System.Diagnostics.Debug.WriteLine($"Kategorie '{category}' geladen: {videos.Count} Videos");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Fehler beim Laden der Kategorie '{category}': {ex.Message}");
            }
            finally
            {
                // Reset in finally so that a failing service call does not leave the loading flag
                // set. Overlapping loads share this single flag, so whichever finishes first
                // clears it.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Sucht Videos und lädt die Ergebnisse.
        /// </summary>
        [RelayCommand]
        private async Task SearchVideosAsync()
        {
            try
            {
                // A search takes no load ticket and does not increment the counter, so its results
                // are written regardless of any category load still in flight.
                IsLoading = true;
                
                // The query goes to the service unchanged, blank included. UpdateSearchResultInfo
                // below then clears the info text when the query is blank.
                var searchResults = await _videoService.SearchVideosAsync(SearchText);
                
                // UI-Thread: Videos-Liste aktualisieren
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Videos.Clear();
                    foreach (var video in searchResults)
                    {
                        Videos.Add(video);
                    }
                    
                    // Erstes Suchergebnis auswählen
                    if (Videos.Count > 0)
                    {
                        SelectedVideo = Videos[0];
                    }
                    
                    // UI-Feedback über Suchergebnisse
                    UpdateSearchResultInfo(searchResults.Count, SearchText);
                });
                
                System.Diagnostics.Debug.WriteLine($"Suche nach '{SearchText}' ergab {searchResults.Count} Videos");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Fehler beim Suchen nach '{SearchText}': {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Lädt alle verfügbaren Hilfe-Videos.
        /// </summary>
        [RelayCommand]
        private async Task LoadHelpVideosAsync()
        {
            try
            {
                IsLoading = true;
                // Shares the counter with category loads, so whichever of the two was started last
                // fills the list.
                var loadVersion = Interlocked.Increment(ref _categoryLoadVersion);
                
                var helpVideos = await _videoService.GetAllVideosAsync();
                
                // UI-Thread: Videos-Liste aktualisieren
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (loadVersion != Volatile.Read(ref _categoryLoadVersion))
                    {
                        return;
                    }
                    Videos.Clear();
                    foreach (var video in helpVideos)
                    {
                        Videos.Add(video);
                    }
                    
                    // Erstes Video auswählen
                    if (Videos.Count > 0)
                    {
                        SelectedVideo = Videos[0];
                    }
                    
                    // Reset search info to default state
                    HasSearchResults = false;
                    // A full load replaces any search result list, so the search feedback is
                    // cleared along with it.
                    SearchResultInfo = string.Empty;
                });
                
                System.Diagnostics.Debug.WriteLine($"Alle Video-Dateien geladen: {helpVideos.Count} Videos");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Fehler beim Laden der Videos: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Filtert Videos basierend auf der ausgewählten Kategorie.
        /// </summary>
        private async Task FilterVideosByCategoryAsync()
        {
            // Reads SelectedCategory when this task runs, not when the change happened. After
            // quick changes it may already see the newest value, and the ticket check in
            // LoadVideosForCategoryAsync keeps only the list of the last load started.
            await LoadVideosForCategoryAsync(SelectedCategory);
        }

        /// <summary>
        /// Ändert das aktuell ausgewählte Video.
        /// </summary>
        /// <param name="video">Das Video.</param>
        [RelayCommand]
        private void SelectVideo(SimpleVideo video)
        {
            // A null argument clears the selection, which turns VideoEmbedUrl into about:blank.
            // The log line uses null-conditional access to handle that case.
            SelectedVideo = video;
            System.Diagnostics.Debug.WriteLine($"Video ausgewählt: '{video?.Title}' von Kategorie '{video?.Category}'");
        }

        /// <summary>
        /// Aktualisiert die aktuellen Videos.
        /// </summary>
        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Blank or whitespace-only search text reloads all videos; otherwise the current query
            // is run again. Neither path reapplies the selected category.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                await LoadHelpVideosAsync();
            }
            else
            {
                await SearchVideosAsync();
            }
        }

        /// <summary>
        /// Lädt die Video-Konfiguration neu.
        /// </summary>
        [RelayCommand]
        private async Task ReloadConfigurationAsync()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("[SimpleVideoHelpViewModel] Lade Video-Konfiguration neu...");
                // The service reloads its configuration synchronously before the list is rebuilt.
                // If it throws, the video reload is skipped and the error is only logged.
                _videoService.ReloadVideoConfiguration();
                
                // Aktuelle Ansicht aktualisieren
                await LoadHelpVideosAsync();
                
                System.Diagnostics.Debug.WriteLine("[SimpleVideoHelpViewModel] ✅ Video-Konfiguration erfolgreich neu geladen");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel] ❌ Fehler beim Neu-Laden der Konfiguration: {ex.Message}");
            }
        }

        /// <summary>
        /// Löscht die aktuelle Suche und zeigt alle Videos.
        /// </summary>
        [RelayCommand]
        private async Task ClearSearchAsync()
        {
            // No change hook for SearchText is implemented here, so clearing it does not search by
            // itself. The full list comes from the explicit load below, which also resets the
            // search info.
            SearchText = string.Empty;
            await LoadHelpVideosAsync();
        }

        /// <summary>
        /// Aktualisiert die UI-Informationen zu den Suchergebnissen.
        /// </summary>
        /// <param name="resultCount">Anzahl der Ergebnisse.</param>
        /// <param name="searchQuery">Suchbegriff.</param>
        private void UpdateSearchResultInfo(int resultCount, string searchQuery)
        {
            // A blank query produces no search feedback at all, rather than a "nothing found"
            // message.
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                HasSearchResults = false;
                SearchResultInfo = string.Empty;
                return;
            }

            HasSearchResults = true;
            
            // Example: 0 results for 'excel' gives the "Keine Videos" text, 1 result uses the
            // singular form, and 7 results give "7 Videos für 'excel' gefunden".
            SearchResultInfo = resultCount switch
            {
                0 => $"Keine Videos für '{searchQuery}' gefunden",
                1 => $"1 Video für '{searchQuery}' gefunden",
                _ => $"{resultCount} Videos für '{searchQuery}' gefunden"
            };
        }

        #endregion

        #region Handbook Commands

        /// <summary>
        /// Durchsucht das Handbuch nach dem eingegebenen Suchtext mit Volltextsuche
        /// </summary>
        [RelayCommand]
        private async Task SearchHandbookAsync()
        {
            // Runs synchronously on the calling thread despite the async signature. The only await
            // is in the short-query branch.
            System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SearchHandbookAsync] Handbook search triggered for: {HandbookSearchText}");
            
            try
            {
                // Queries shorter than two characters reset the search instead of running it: "a"
                // clears the results, while "ab" is searched. Whitespace-only text is treated the
                // same way.
                if (string.IsNullOrWhiteSpace(HandbookSearchText) || HandbookSearchText.Length < 2)
                {
                    await ClearHandbookSearchAsync();
                    return;
                }

                // Use the full-text search service
                string handbookFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Handbuch");
                // The folder comes from the application base directory exactly as in
                // LoadHandbookChapters. SelectSearchResult relies on a result's FilePath comparing
                // equal to a chapter's FilePath.
                var searchResults = _handbookSearchService.SearchHandbook(HandbookSearchText, handbookFolder);

                // Update HandbookSearchResults ObservableCollection
                HandbookSearchResults.Clear();
                // The previous results are cleared before the new ones are added, so old hits are
                // not mixed with new ones.
                foreach (var result in searchResults)
                {
                    // Logs at most the first 100 characters of the snippet. A 250-character
                    // snippet logs characters 0 to 99, and a null snippet logs nothing for
                    // Context.
                    System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SearchHandbookAsync] Adding search result: Chapter={result.ChapterTitle}, Section={result.SectionHeading}, Context={result.ContextSnippet?.Substring(0, Math.Min(100, result.ContextSnippet?.Length ?? 0))}");
                    HandbookSearchResults.Add(result);
                }

                // Update UI status
                UpdateHandbookSearchResultInfo(searchResults.Count, HandbookSearchText);
            }
            catch (Exception ex)
            {
                // Errors are only logged. The result list and the info text keep whatever state
                // they had reached when the exception occurred.
                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SearchHandbookAsync] ❌ Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Löscht die Handbuch-Suche und zeigt alle Kapitel
        /// </summary>
        [RelayCommand]
        private async Task ClearHandbookSearchAsync()
        {
            // Clearing the text and setting HasHandbookSearchResults to false makes
            // ShowHandbookChapters true again, so the chapter list reappears.
            HandbookSearchText = string.Empty;
            HandbookSearchResults.Clear();
            HasHandbookSearchResults = false;
            HandbookSearchResultInfo = string.Empty;
            
            // Completes synchronously. The Task return type only lets the generated command and
            // SearchHandbookAsync await it.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Wählt ein Suchergebnis aus und navigiert zum entsprechenden Kapitel.
        /// </summary>
        [RelayCommand]
        private void SelectSearchResult(HandbookSearchResult? result)
        {
            // A null result, for example when a list selection is cleared, is ignored.
            if (result == null) return;

            try
            {
                // Finde das Kapitel anhand des FilePath und scrolle zur Section
                var chapter = HandbookChapters.FirstOrDefault(c => c.FilePath == result.FilePath);
                // A result whose path matches no chapter under exact, case-sensitive string
                // comparison leaves the current view unchanged.
                if (chapter != null)
                {
                    // Navigiere zum Kapitel und scrolle zur Section
                    SelectChapterWithSection(chapter, result.SectionHeading);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SelectSearchResult] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Wählt ein Kapitel aus und scrollt zu einer bestimmten Section.
        /// </summary>
        private void SelectChapterWithSection(HandbookChapter chapter, string sectionHeading)
        {
            System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SelectChapterWithSection] Called with Chapter={chapter?.Title}, FilePath={chapter?.FilePath}, SectionHeading={sectionHeading}");
            
            try
            {
                // The selection is set before the file check, so the chapter stays selected even
                // when its error page is shown.
                SelectedChapter = chapter;

                // Wenn Datei nicht existiert, Fehlermeldung anzeigen
                if (!File.Exists(chapter.FilePath))
                {
                    System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SelectChapterWithSection] ⚠️ File not found ({chapter.FilePath}), showing error page");
                    // Fallback: Zeige Fehlermeldung anstatt Kapitel zu laden
                    HandbookHtmlContent = CreateChapterNotFoundHtml(chapter.Title);
                    return;
                }

                // Convert markdown to HTML with anchor for section
                var htmlContent = _markdownService.ConvertToHtmlWithAnchor(chapter.FilePath, sectionHeading);
                // The section heading is passed to ConvertToHtmlWithAnchor unchanged from the
                // search result, so the rendered page can target that section.
                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SelectChapterWithSection] HTML generated, length: {htmlContent.Length}");
                
                HandbookHtmlContent = htmlContent;
                // Raised explicitly because the generated setter raises nothing when the new HTML
                // equals the old, as when the same chapter is opened again. This way the view is
                // always told to reload.
                OnPropertyChanged(nameof(HandbookHtmlContent));
                OnPropertyChanged(nameof(IsHandbookSelected));
                
                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SelectChapterWithSection] ✅ HandbookHtmlContent set and PropertyChanged fired");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SelectChapterWithSection] ❌ Error: {ex.Message}");
                // Exceptions from reading or rendering become an error page that shows the
                // exception message; they do not propagate.
                HandbookHtmlContent = CreateChapterErrorHtml(chapter?.Title ?? "Unbekannt", ex.Message);
            }
        }

        /// <summary>
        /// Aktualisiert die Handbuch-Suchergebnis-Informationen.
        /// </summary>
        private void UpdateHandbookSearchResultInfo(int resultCount, string searchQuery)
        {
            // Same rules as UpdateSearchResultInfo. SearchHandbookAsync has already rejected blank
            // queries, so this branch is never taken from there.
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                HasHandbookSearchResults = false;
                HandbookSearchResultInfo = string.Empty;
                return;
            }

            HasHandbookSearchResults = true;
            
            // Unlike the video texts, only the zero-hit message repeats the query; for example, 3
            // hits give "3 Treffer gefunden".
            HandbookSearchResultInfo = resultCount switch
            {
                0 => $"Keine Treffer für '{searchQuery}' gefunden",
                1 => $"1 Treffer gefunden",
                _ => $"{resultCount} Treffer gefunden"
            };
        }

        /// <summary>
        /// Wechselt zur Video-Ansicht.
        /// </summary>
        [RelayCommand]
        private void SwitchToVideos()
        {
            // The explicit notifications also fire when the mode was already video, a case in
            // which the generated setter would raise nothing.
            IsVideoMode = true;
            OnPropertyChanged(nameof(CurrentContentSource));
            OnPropertyChanged(nameof(IsHandbookSelected));
        }

        /// <summary>
        /// Wechselt zur Handbuch-Ansicht.
        /// </summary>
        [RelayCommand]
        private void SwitchToHandbook()
        {
            // Setting false re-raises the handbook visibility properties through
            // NotifyPropertyChangedFor.
            IsVideoMode = false;
            
            // Automatically select first chapter when switching to Handbook mode
            if (SelectedChapter == null && HandbookChapters.Count > 0)
            {
                // Chapter 01 is loaded only when no chapter is selected yet. Later switches keep
                // the previous chapter and its already rendered HTML without re-reading the file.
                SelectChapter(HandbookChapters[0]); // ← Triggert HandbookHtmlContent-Änderung!
            }
            
            OnPropertyChanged(nameof(CurrentContentSource));
            OnPropertyChanged(nameof(IsHandbookSelected));
        }

        /// <summary>
        /// Wählt ein Handbuch-Kapitel aus und lädt den Inhalt.
        /// </summary>
        [RelayCommand]
        private void SelectChapter(HandbookChapter chapter)
        {
            System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SelectChapter] Called with Chapter={chapter?.Title}, FilePath={chapter?.FilePath}");
            
            // A null chapter is ignored before any state changes.
            if (chapter == null) return;

            try
            {
                // The chapter is selected before the file check, so a missing file still leaves it
                // selected, with the not-found page shown.
                SelectedChapter = chapter;

                // Wenn Datei nicht existiert, zeige Fehlermeldung
                if (!File.Exists(chapter.FilePath))
                {
                    System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SelectChapter] ⚠️ File not found ({chapter.FilePath}), showing error page");
                    // The file is checked again on each selection, independent of the IsAvailable
                    // value computed at start-up.
                    HandbookHtmlContent = CreateChapterNotFoundHtml(chapter.Title);
                    return;
                }

                // Renders the whole chapter with no section target; SelectChapterWithSection is
                // the variant that adds an anchor.
                var htmlContent = _markdownService.ConvertToHtml(chapter.FilePath);
                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SelectChapter] HTML generated, length: {htmlContent.Length}");
                
                HandbookHtmlContent = htmlContent;
                // Notifications are forced so that the view reloads even when the HTML string is
                // unchanged, as with an F5 reload.
                OnPropertyChanged(nameof(HandbookHtmlContent));
                OnPropertyChanged(nameof(IsHandbookSelected));
                
                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SelectChapter] ✅ Content loaded and PropertyChanged fired");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.SelectChapter] ❌ Error: {ex.Message}");
                // Any exception from reading or converting the file is shown as an error page
                // containing its message.
                HandbookHtmlContent = CreateChapterErrorHtml(chapter?.Title ?? "Unbekannt", ex.Message);
            }
        }

        /// <summary>
        /// Lädt alle Handbuch-Kapitel in die UI.
        /// </summary>
        private void LoadHandbookChapters()
        {
            try
            {
                // Chapter files are expected in a Handbuch folder under the application base
                // directory, not in the current working directory.
                string handbookFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Handbuch");
                
                // Fixed list of 13 chapters in display order. Number is text, so an entry like 04A
                // sits between 04 and 05 without any numeric parsing.
                var chapters = new[]
                {
                    new HandbookChapter { Number = "01", Title = "Einführung", Description = "Willkommen, Systemvoraussetzungen, Installation", Icon = "Solid_House", FilePath = Path.Combine(handbookFolder, "01_EINFUEHRUNG.md") },
                    new HandbookChapter { Number = "02", Title = "Schnelleinstieg", Description = "Ihre erste Ganztagsplanung in 10 Schritten", Icon = "Solid_Rocket", FilePath = Path.Combine(handbookFolder, "02_SCHNELLEINSTIEG.md") },
                    new HandbookChapter { Number = "03", Title = "Stammdaten", Description = "Schule, Klassen, Lehrkräfte", Icon = "Solid_Database", FilePath = Path.Combine(handbookFolder, "03_STAMMDATEN.md") },
                    new HandbookChapter { Number = "04", Title = "Schüler verwalten", Description = "Schüler anlegen, bearbeiten, importieren", Icon = "Solid_Users", FilePath = Path.Combine(handbookFolder, "04_SCHUELER_VERWALTEN.md") },
                    new HandbookChapter { Number = "04A", Title = "Import-Formate Referenz", Description = "Alle Import-Formate im Detail", Icon = "Solid_FileImport", FilePath = Path.Combine(handbookFolder, "04A_IMPORT_FORMATE_REFERENZ.md") },
                    new HandbookChapter { Number = "05", Title = "Angebote verwalten", Description = "AGs, Betreuung, Lernzeit, Mittagessen", Icon = "Solid_CalendarDays", FilePath = Path.Combine(handbookFolder, "05_ANGEBOTE_VERWALTEN.md") },
                    new HandbookChapter { Number = "06", Title = "Angebote zuweisen", Description = "Zuweisungen, Kopierfunktion, Massenbearbeitung", Icon = "Solid_Link", FilePath = Path.Combine(handbookFolder, "06_ANGEBOTE_ZUWEISEN.md") },
                    new HandbookChapter { Number = "07", Title = "Berichte & Druck", Description = "Laufzettel, Listen, Auswertungen", Icon = "Solid_Print", FilePath = Path.Combine(handbookFolder, "07_BERICHTE_UND_DRUCK.md") },
                    new HandbookChapter { Number = "08", Title = "Online-Veröffentlichung", Description = "Elternbriefe, QR-Codes, Online-Anmeldung", Icon = "Solid_Globe", FilePath = Path.Combine(handbookFolder, "08_ONLINE_VEROEFFENTLICHUNG.md") },
                    new HandbookChapter { Number = "09", Title = "Datenmanagement", Description = "Backup, Restore, Import/Export", Icon = "Solid_FloppyDisk", FilePath = Path.Combine(handbookFolder, "09_DATENMANAGEMENT.md") },
                    new HandbookChapter { Number = "10", Title = "Best Practices", Description = "Tipps und Workflows aus der Praxis", Icon = "Solid_Lightbulb", FilePath = Path.Combine(handbookFolder, "10_BEST_PRACTICES.md") },
                    new HandbookChapter { Number = "11", Title = "FAQ & Troubleshooting", Description = "Häufige Fragen und Problemlösungen", Icon = "Solid_CircleQuestion", FilePath = Path.Combine(handbookFolder, "11_FAQ_UND_TROUBLESHOOTING.md") },
                    new HandbookChapter { Number = "12", Title = "Anhang", Description = "Glossar, Video-Liste, Kontakt", Icon = "Solid_BookBookmark", FilePath = Path.Combine(handbookFolder, "12_ANHANG.md") }
                };

                // Clears the collection first so that calling this method again does not duplicate
                // entries.
                HandbookChapters.Clear();
                foreach (var chapter in chapters)
                {
                    // Prüfe ob Datei existiert
                    chapter.IsAvailable = File.Exists(chapter.FilePath);
                    // IsAvailable reflects the file system only at the moment this loop runs; it
                    // is not updated if files appear or disappear later.
                    HandbookChapters.Add(chapter);
                    
                    System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.LoadHandbookChapters] {chapter.Number}: {chapter.Title} - Available: {chapter.IsAvailable}");
                }

                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.LoadHandbookChapters] Loaded {HandbookChapters.Count} chapters");
            }
            catch (Exception ex)
            {
                // A failure stops the loop and leaves the chapters added so far in place; the
                // error is only logged.
                System.Diagnostics.Debug.WriteLine($"[SimpleVideoHelpViewModel.LoadHandbookChapters] ❌ Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Erstellt HTML für nicht gefundene Kapitel.
        /// </summary>
        private string CreateChapterNotFoundHtml(string chapterTitle)
        {
            // Verbatim interpolated string: the doubled braces in the CSS produce literal braces,
            // and the doubled quotes around the title produce single quotes. The title is inserted
            // as it is.
            return $@"<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <style>
        body {{ font-family: 'Segoe UI', sans-serif; padding: 50px; text-align: center; }}
        h2 {{ color: #E74C3C; }}
        p {{ color: #7F8C8D; }}
    </style>
</head>
<body>
    <h2>Kapitel nicht gefunden</h2>
    <p>Das Kapitel ""{chapterTitle}"" konnte nicht geladen werden.</p>
    <p>Die Handbuch-Datei fehlt möglicherweise.</p>
</body>
</html>";
        }

        /// <summary>
        /// Erstellt HTML für Fehler beim Laden von Kapiteln.
        /// </summary>
        private string CreateChapterErrorHtml(string chapterTitle, string errorMessage)
        {
            // Same layout as the not-found page plus a highlighted box holding the exception
            // message as it is. SelectChapter and SelectChapterWithSection show this page when
            // rendering throws.
            return $@"<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <style>
        body {{ font-family: 'Segoe UI', sans-serif; padding: 50px; text-align: center; }}
        h2 {{ color: #E74C3C; }}
        p {{ color: #7F8C8D; margin: 10px 0; }}
        .error {{ background: #FADBD8; padding: 15px; border-radius: 5px; margin: 20px; }}
    </style>
</head>
<body>
    <h2>Fehler beim Laden</h2>
    <p>Das Kapitel ""{chapterTitle}"" konnte nicht geladen werden.</p>
    <div class='error'>
        <strong>Fehlerdetails:</strong><br>
        {errorMessage}
    </div>
    <p>Bitte kontaktieren Sie den Support.</p>
</body>
</html>";
        }

        #endregion
    }
}
