/*
 * Describes a local AI model that can be downloaded, with its install and download state. The
 * three state setters raise PropertyChanged only on real changes. They also notify the computed
 * StatusText and, where it depends on them, CanDownload, so a bound list refreshes its status text
 * and download button. The descriptive properties are plain and raise no notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GTP.Models
{
    public class OllamaModel : INotifyPropertyChanged
    {
        private bool _isInstalled;
        private bool _isDownloading;
        private int _downloadProgress;

        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsRecommended { get; set; }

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
                }
            }
        }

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

        public int DownloadProgress
        {
            get => _downloadProgress;
            set
            {
                if (_downloadProgress != value)
                {
                    _downloadProgress = value;
                    OnPropertyChanged(nameof(DownloadProgress));
                    // Progress changes only the status text. CanDownload does not depend on it, so
                    // it is not raised here.
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        public string StatusText
        {
            get
            {
                // Downloading takes precedence over installed, so progress 42 shows "Wird
                // heruntergeladen... 42%" even if IsInstalled is already true.
                if (IsDownloading)
                    return $"Wird heruntergeladen... {DownloadProgress}%";

                if (IsInstalled)
                    return "✅ Installiert";

                return "⬇️ Verfügbar";
            }
        }

        public bool CanDownload => !IsInstalled && !IsDownloading;

        /// <summary>
        /// Recommended models get a star, e.g. display name M with size 2 GB gives "M ⭐ (2 GB)".
        /// </summary>
        public string FullDisplayText => IsRecommended
            ? $"{DisplayName} ⭐ ({Size})"
            : $"{DisplayName} ({Size})";

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
