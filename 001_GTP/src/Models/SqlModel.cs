/*
 * View model entry for one downloadable SQL model component, bound through INotifyPropertyChanged.
 * The required properties must be set in the object initializer. The three state properties drive
 * StatusText, CanDownload and FullDisplayText, so each setter raises events for every computed
 * property that depends on it.
 */
using System.ComponentModel;

namespace GTP.Models
{
    public class SqlModel : INotifyPropertyChanged
    {
        public required string Name { get; set; }
        public required string DisplayName { get; set; }
        public required string Description { get; set; }
        public required string Size { get; set; }
        public required SqlModelType Type { get; set; }
        
        private bool _isInstalled;
        public bool IsInstalled
        {
            get => _isInstalled;
            set
            {
                if (_isInstalled != value)
                {
                    _isInstalled = value;
                    OnPropertyChanged(nameof(IsInstalled));
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(CanDownload));
                    // FullDisplayText changes with installation state, so it is re-raised as well.
                    OnPropertyChanged(nameof(FullDisplayText));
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
                    OnPropertyChanged(nameof(FullDisplayText));
                }
            }
        }
        
        private double _downloadProgress;
        public double DownloadProgress 
        { 
            get => _downloadProgress;
            set
            {
                // Changes of 0.01 or less are dropped without being stored; for example a change
                // from 12.345 to 12.35 differs by 0.005, so the value stays 12.345 and no event is
                // raised.
                if (Math.Abs(_downloadProgress - value) > 0.01)
                {
                    _downloadProgress = value;
                    OnPropertyChanged(nameof(DownloadProgress));
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(FullDisplayText));
                }
            }
        }
        
        /// <summary>
        /// With IsDownloading true and DownloadProgress 42.37, F1 formatting gives "Wird
        /// heruntergeladen... 42.4%", using the current culture's decimal separator.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (IsDownloading)
                    return $"Wird heruntergeladen... {DownloadProgress:F1}%";
                
                return IsInstalled ? "Installiert" : "Nicht installiert";
            }
        }
        
        /// <summary>
        /// Downloading is only offered when the model is neither installed nor already downloading.
        /// </summary>
        public bool CanDownload => !IsInstalled && !IsDownloading;
        
        public string FullDisplayText
        {
            get
            {
                // The downloading state overrides installed, which shows the bare DisplayName.
                if (IsDownloading)
                    return $"{DisplayName} (Wird heruntergeladen... {DownloadProgress:F1}%)";
                
                return IsInstalled ? DisplayName : $"{DisplayName} (Nicht installiert)";
            }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
