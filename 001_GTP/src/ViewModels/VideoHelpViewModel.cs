/*
 * Shows help videos from ISimpleVideoService in a list and embeds the selected one. Three paths
 * fill Videos: the default help list (loaded at construction and again when the search is
 * cleared), a category list each time SelectedCategory changes, and a text search. Each path
 * fetches from the service, replaces Videos on the WPF dispatcher, selects the first entry and
 * sets SearchResultInfo and HasSearchResults. The two load paths share _loadVersion, so only the
 * most recently started load writes its result and clears IsLoading.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Services;

namespace GTP.ViewModels
{
    public partial class VideoHelpViewModel : ObservableObject
    {
        private readonly ISimpleVideoService _videoService;
        /// <summary>
        /// Counter that each call to LoadHelpVideosAsync and LoadVideosForCategoryAsync increments.
        /// A load whose number no longer matches it has been superseded, and it neither touches the
        /// UI nor clears IsLoading. SearchVideosAsync does not use it.
        /// </summary>
        private int _loadVersion;

        public ObservableCollection<SimpleVideo> Videos { get; }

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private SimpleVideo? _selectedVideo;

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private string _selectedCategory = "Alle";

        public ObservableCollection<string> Categories { get; }

        [ObservableProperty]
        private string _searchResultInfo = string.Empty;

        [ObservableProperty]
        private bool _hasSearchResults;

        /// <summary>
        /// Falls back to about:blank when nothing is selected, so a bound browser always has a page
        /// to navigate to.
        /// </summary>
        public string VideoEmbedUrl => SelectedVideo?.EmbedUrl ?? "about:blank";

        public bool IsVideoSelected => SelectedVideo != null;

        public VideoHelpViewModel(ISimpleVideoService videoService)
        {
            _videoService = videoService;
            Videos = new ObservableCollection<SimpleVideo>();
            // The first entry matches the initial _selectedCategory value, so the view starts on
            // "Alle".
            Categories = new ObservableCollection<string> { "Alle", "Einführung", "Angebotsverwaltung" };
            
            // Start loading help videos asynchronously without blocking constructor
            _ = Task.Run(async () => await LoadHelpVideosAsync());
        }

        [RelayCommand]
        private async Task SearchVideosAsync()
        {
            try
            {
                IsLoading = true;
                
                var searchResults = await _videoService.SearchVideosAsync(SearchText);
                
                // Update UI on main thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The whole list is replaced rather than merged, and the first hit is
                    // selected. An empty result keeps the previous SelectedVideo.
                    Videos.Clear();
                    foreach (var video in searchResults)
                    {
                        Videos.Add(video);
                    }
                    
                    if (Videos.Count > 0)
                    {
                        SelectedVideo = Videos[0];
                    }

                    // Update search result info and button visibility
                    UpdateSearchResultInfo(searchResults.Count, SearchText);
                });
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    HasSearchResults = true;
                    SearchResultInfo = $"Fehler bei der Suche: {ex.Message}";
                });
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task LoadHelpVideosAsync()
        {
            // Example: the constructor load takes 1, and a category change then takes 2. When load
            // 1 finishes, its dispatcher callback returns early and its finally leaves IsLoading
            // true. Load 2 later fills the list and sets IsLoading to false.
            var version = Interlocked.Increment(ref _loadVersion);
            try
            {
                IsLoading = true;
                
                // Lade ausschließlich Hilfevideos - keine Suche danach
                var helpVideos = await _videoService.GetAllVideosAsync();
                
                // Update UI on main thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The version is checked again on the UI thread, because a newer load may have
                    // started while this one was awaiting the service.
                    if (version != Volatile.Read(ref _loadVersion)) return;
                    Videos.Clear();
                    foreach (var video in helpVideos) // Zeige alle Hilfevideos an
                    {
                        Videos.Add(video);
                    }
                    
                    if (Videos.Count > 0)
                    {
                        SelectedVideo = Videos[0];
                    }

                    // Setze UI-Status: Keine Suchergebnisse, da es sich um Standardvideos handelt
                    HasSearchResults = false;
                    SearchResultInfo = string.Empty;
                });
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (version != Volatile.Read(ref _loadVersion)) return;
                    HasSearchResults = true;
                    SearchResultInfo = $"Fehler beim Laden der Videos: {ex.Message}";
                });
            }
            finally
            {
                // A superseded load must not clear IsLoading, since the newer load is still
                // running.
                if (version == Volatile.Read(ref _loadVersion))
                {
                    IsLoading = false;
                }
            }
        }



        public async Task LoadVideosForCategoryAsync(string category)
        {
            var version = Interlocked.Increment(ref _loadVersion);
            try
            {
                IsLoading = true;
                
                var videos = await _videoService.GetVideosByCategoryAsync(category);
                
                // Update UI on main thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (version != Volatile.Read(ref _loadVersion)) return;
                    Videos.Clear();
                    foreach (var video in videos)
                    {
                        Videos.Add(video);
                    }
                    
                    if (Videos.Count > 0)
                    {
                        SelectedVideo = Videos[0];
                    }

                    HasSearchResults = false;
                    SearchResultInfo = string.Empty;
                });
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (version != Volatile.Read(ref _loadVersion)) return;
                    // Unlike the help-video load, a failed category load empties the list and
                    // clears the selection, so videos from the previous category are not left on
                    // screen.
                    Videos.Clear();
                    SelectedVideo = null;
                    HasSearchResults = true;
                    SearchResultInfo = $"Fehler beim Laden der Videos: {ex.Message}";
                });
            }
            finally
            {
                if (version == Volatile.Read(ref _loadVersion))
                {
                    IsLoading = false;
                }
            }
        }

        [RelayCommand]
        private void SelectVideo(SimpleVideo video)
        {
            SelectedVideo = video;
        }

        [RelayCommand]
        private async Task ClearSearchAsync()
        {
            SearchText = string.Empty;
            // Reloads the default help list, which also bumps _loadVersion and so discards any
            // category load still in flight.
            await LoadHelpVideosAsync();
        }

        /// <summary>
        /// VideoEmbedUrl and IsVideoSelected are computed from SelectedVideo and have no change
        /// notification of their own, so it is raised here.
        /// </summary>
        partial void OnSelectedVideoChanged(SimpleVideo? value)
        {
            OnPropertyChanged(nameof(VideoEmbedUrl));
            OnPropertyChanged(nameof(IsVideoSelected));
        }

        partial void OnSelectedCategoryChanged(string value)
        {
            // Start loading videos for the selected category without blocking UI
            _ = Task.Run(async () => await LoadVideosForCategoryAsync(value));
        }

        /// <summary>
        /// Aktualisiert die Suchergebnis-Informationen und Button-Sichtbarkeit
        /// </summary>
        /// <param name="resultCount">Anzahl der gefundenen Videos</param>
        /// <param name="searchQuery">Der eingegebene Suchtext</param>
        private void UpdateSearchResultInfo(int resultCount, string searchQuery)
        {
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                // Keine aktive Suche
                HasSearchResults = false;
                SearchResultInfo = string.Empty;
            }
            else
            {
                // Aktive Suche - zeige Ergebnisse
                HasSearchResults = true;
                // Example: 3 results for "Angebot" gives "3 Videos für 'Angebot' gefunden". Zero
                // and one results get their own wording. A blank query hides the info instead.
                SearchResultInfo = resultCount switch
                {
                    0 => $"Keine Videos für '{searchQuery}' gefunden",
                    1 => $"1 Video für '{searchQuery}' gefunden",
                    _ => $"{resultCount} Videos für '{searchQuery}' gefunden"
                };
            }
        }
    }
}
