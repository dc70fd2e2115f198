using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GTP.Entities;
using GTP.Types;
using GTPPersistence.Repositories;

namespace GTP.Services
{
    /// <summary>
    /// Service für die zentrale Verwaltung und das Caching der OfferingType-Labels
    /// </summary>
    public class OfferingTypeLabelService
    {
        private readonly ILogger<OfferingTypeLabelService> _logger;
        /// <summary>
        /// A null value means "not loaded", both at startup and after InvalidateCache. GetLabel
        /// then falls back to built-in names.
        /// </summary>
        private OfferingTypeLabels _cachedLabels;
        
        // Event to notify all views when labels change
        public event EventHandler LabelsChanged;
        private DateTime _lastLoadTime = DateTime.MinValue;
        /// <summary>
        /// With a 5-minute expiry, labels loaded at 10:00 are served from the cache until 10:05.
        /// The next call after that reloads them from the database.
        /// </summary>
        private readonly TimeSpan _cacheExpiration = TimeSpan.FromMinutes(5); // Cache für 5 Minuten
        private readonly object _lock = new object();

        public OfferingTypeLabelService(ILogger<OfferingTypeLabelService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Lädt die OfferingTypeLabels asynchron mit Caching
        /// </summary>
        public async Task<OfferingTypeLabels> GetLabelsAsync(IUnitOfWork unitOfWork)
        {
            // The lock is released before the await, because a lock cannot span an await. Two
            // callers may therefore both miss the cache and load concurrently, and the last one to
            // finish wins.
            lock (_lock)
            {
                // Prüfe, ob der Cache noch gültig ist
                if (_cachedLabels != null && DateTime.Now - _lastLoadTime < _cacheExpiration)
                {
                    return _cachedLabels;
                }
            }

            try
            {
                
                var labels = await unitOfWork.OfferingTypeLabels.GetPrimaryAsync();
                
                if (labels == null)
                {
                    _logger.LogWarning("Keine OfferingTypeLabels in Datenbank gefunden - verwende Fallback");
                    // An empty row still gets cached for the full expiry, so a missing database
                    // row is not queried again on every call.
                    labels = new OfferingTypeLabels(); // Verwende Property-Defaults
                }

                lock (_lock)
                {
                    _cachedLabels = labels;
                    _lastLoadTime = DateTime.Now;
                }
                
                return labels;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der OfferingTypeLabels - verwende Fallback");
                // The fallback after an exception is not cached, so the next call retries the
                // database.
                return new OfferingTypeLabels(); // Fallback-Werte
            }
        }

        /// <summary>
        /// Invalidiert den Cache (wird aufgerufen bei Aktualisierung im Service-Tab)
        /// </summary>
        public void InvalidateCache()
        {
            lock (_lock)
            {
                _cachedLabels = null;
                _lastLoadTime = DateTime.MinValue;
            }
            
            _logger.LogInformation("OfferingTypeLabels Cache invalidiert - lade neue Werte synchron");
            
            // Load labels immediately and synchronously to ensure fresh data is available
            try
            {
                // The service resolves its own scoped unit of work, because it has no
                // caller-supplied one. Without a ServiceProvider the reload is skipped and views
                // fall back to defaults.
                if (App.Current is App app && app.ServiceProvider != null)
                {
                    using var scope = app.ServiceProvider.CreateScope();
                    var unitOfWork = scope.ServiceProvider.GetService<IUnitOfWork>();
                    if (unitOfWork != null)
                    {
                        // Load fresh labels synchronously to ensure they're available immediately
                        Task.Run(() => GetLabelsAsync(unitOfWork)).Wait();
                        _logger.LogInformation("Neue Labels geladen und im Cache");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Neuladen der Labels nach Cache-Invalidierung");
            }
            
            // Now notify all views that labels have changed - they will see the new cached labels
            _logger.LogInformation("Benachrichtige alle Views über Label-Änderungen");
            // The event fires even when the reload failed, so views refresh either way and may
            // show fallback names.
            LabelsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Get Label für spezifischen OfferingType
        /// </summary>
        public string GetLabel(OfferingType type)
        {
            OfferingTypeLabels labels;
            lock (_lock)
            {
                // The reference is copied under the lock and then read outside it, so a concurrent
                // invalidation cannot null it mid-switch.
                labels = _cachedLabels;
            }

            // Fallback wenn Labels nicht geladen sind
            if (labels == null)
            {
                _logger.LogDebug("Cache ist leer - verwende Fallback-Werte für {Type}", type);
                return type switch
                {
                    OfferingType.GroupUntil13 => "Betreuung",
                    OfferingType.Lunch => "Mittagessen", 
                    OfferingType.LearnTime => "Lernzeit",
                    OfferingType.Ag => "AG-Angebot",
                    _ => type.ToString()
                };
            }

            // Verwende geladene Labels
            return type switch
            {
                OfferingType.GroupUntil13 => labels.GroupUntil13Label ?? "Betreuung",
                OfferingType.Lunch => labels.LunchLabel ?? "Mittagessen",
                OfferingType.LearnTime => labels.LearnTimeLabel ?? "Lernzeit", 
                OfferingType.Ag => labels.AgLabel ?? "AG-Angebot",
                _ => type.ToString()
            };
        }
    }
}
