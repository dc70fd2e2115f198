/*
 * View model entry for one downloadable model, bound to a UI through INotifyPropertyChanged.
 * IsInstalled, IsDownloading and DownloadProgress hold the state. StatusText and CanDownload are
 * computed from that state, so each setter also raises change events for the computed properties
 * that depend on it.
 */
using System.ComponentModel;

namespace GTP.Models
{
    public class OllamaModel : INotifyPropertyChanged
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        
        private bool _isInstalled;
        public bool IsInstalled
        {
            get => _isInstalled;
            set
            {
                // The equality guard keeps repeated assignments of the same value from raising
                // events.
                if (_isInstalled != value)
                {
                    _isInstalled = value;
                    OnPropertyChanged(nameof(IsInstalled));
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(CanDownload));
                }
            }
        }
        
        private bool _isDownloading;
        public bool IsDownloading 
        { 
            get => _isDownloading;
            set
            {
                if (_isDownloading != value)
                {
                    _isDownloading = value;
                    OnPropertyChanged(nameof(IsDownloading));
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(CanDownload));
                }
            }
        }
        
        private int _downloadProgress;
        public int DownloadProgress 
        { 
            get => _downloadProgress;
            set
            {
                // Only StatusText depends on the percentage; CanDownload does not, so it is not
                // re-raised here.
                if (_downloadProgress != value)
                {
                    _downloadProgress = value;
                    OnPropertyChanged(nameof(DownloadProgress));
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }
        
        public bool IsRecommended { get; set; }
        
        /// <summary>
        /// Downloading takes precedence over installed; for example IsDownloading true with
        /// DownloadProgress 42 yields "Wird heruntergeladen... 42%" regardless of IsInstalled.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (IsDownloading)
                    return $"Wird heruntergeladen... {DownloadProgress}%";
                
                if (IsInstalled)
                    return "✅ Installiert";
                
                return "⬇️ Verfügbar";
            }
        }
        
        /// <summary>
        /// True only when the model is neither installed nor currently downloading, which prevents
        /// a second download of the same model.
        /// </summary>
        public bool CanDownload => !IsInstalled && !IsDownloading;
        
        public string FullDisplayText
        {
            get
            {
                // With IsRecommended, DisplayName "X" and Size "4 GB", the result is "X ⭐ (4 GB)";
                // otherwise it is "X (4 GB)".
                return IsRecommended ? $"{DisplayName} ⭐ ({Size})" : $"{DisplayName} ({Size})";
            }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
