/*
 * Supplies display names for offering types. The names are read from the primary
 * OfferingTypeLabels record and kept in memory for five minutes. GetLabelsAsync returns the cache
 * while it is fresh; otherwise it loads through the passed unit of work, substituting a default
 * record when none exists or loading fails. GetLabel only reads the cache and never loads, falling
 * back to fixed names per type. InvalidateCache clears the cache, reloads it synchronously through
 * a new service scope from the running App, and then raises LabelsChanged so subscribers re-read
 * their names.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using GTP.Extensions;
using GTP.Entities;
using GTPPersistence.Repositories;
using System.Threading.Tasks;
using System;

namespace GTP.Services
{
    /// <summary>
    /// Service für konfigurierbare OfferingType Labels aus der Datenbank.
    /// Lädt Schule-spezifische Bezeichnungen und cached sie für Performance.
    /// </summary>
    public class OfferingTypeLabelService
    {
        private readonly ILogger<OfferingTypeLabelService> _logger;
        /// <summary>
        /// This is null until the first successful load and again after InvalidateCache. GetLabel
        /// uses that null state to choose its fixed fallback names.
        /// </summary>
        private OfferingTypeLabels? _cachedLabels;
        /// <summary>
        /// MinValue makes any age comparison exceed the expiration, so it marks the cache as stale.
        /// </summary>
        private DateTime _lastLoadTime = DateTime.MinValue;
        private readonly TimeSpan _cacheExpiration = TimeSpan.FromMinutes(5); // 5 Minuten Cache
        /// <summary>
        /// Guards the cached record and its load time together, so neither is read while the other
        /// is being replaced.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Event das gefeuert wird wenn sich die OfferingTypeLabels ändern
        /// </summary>
        public event EventHandler? LabelsChanged;

        public OfferingTypeLabelService(ILogger<OfferingTypeLabelService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Lädt die OfferingTypeLabels aus der Datenbank oder aus dem Cache.
        /// </summary>
        public async Task<OfferingTypeLabels> GetLabelsAsync(IUnitOfWork unitOfWork)
        {
            // The lock covers only the freshness check and is released before the await, because
            // C# does not allow an await inside a lock block.
            lock (_lock)
            {
                // Freshness is judged against the local clock. A record loaded four minutes ago is
                // returned as is; one loaded six minutes ago causes a database read.
                if (_cachedLabels != null && DateTime.Now - _lastLoadTime < _cacheExpiration)
                {
                    return _cachedLabels;
                }
            }

            try
            {
                var labels = await unitOfWork.OfferingTypeLabels.GetPrimaryAsync();
                
                // A missing record is replaced by a default instance, and that default is cached
                // as well. The database is therefore not queried again until the five minutes
                // pass.
                if (labels == null)
                {
                    _logger.LogWarning("Keine OfferingTypeLabels in Datenbank gefunden - verwende Fallback");
                    labels = new OfferingTypeLabels(); // Standard-Werte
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
                // On failure the default is returned but not cached, so the next call tries the
                // database again.
                return new OfferingTypeLabels(); // Fallback zu Standard-Werten
            }
        }

        /// <summary>
        /// Löscht den Cache und lädt die Labels SYNCHRON neu, dann benachrichtigt alle Subscriber
        /// </summary>
        public void InvalidateCache()
        {
            lock (_lock)
            {
                // Clearing both fields makes GetLabel use its fixed names until the reload below
                // has filled the cache.
                _cachedLabels = null;
                _lastLoadTime = DateTime.MinValue;
            }

            // Lade die neuen Labels synchron
            _logger.LogInformation("OfferingTypeLabels Cache invalidiert - lade neue Werte synchron");
            
            try
            {
                // Lade synchron die neuen Labels
                var app = System.Windows.Application.Current as App;
                // The reload needs an IUnitOfWork from the application's service provider. Without
                // a running App or a registered unit of work, the cache stays empty and
                // subscribers get the fixed names.
                if (app?.ServiceProvider != null)
                {
                    // The scope and its unit of work are disposed when this block ends. Only the
                    // loaded labels object stays in the cache.
                    using var scope = app.ServiceProvider.CreateScope();
                    var unitOfWork = scope.ServiceProvider.GetService<IUnitOfWork>();
                    if (unitOfWork != null)
                    {
                        // Synchrone Laden durch .Wait()
                        var loadTask = Task.Run(() => GetLabelsAsync(unitOfWork));
                        // Blocks until GetLabelsAsync has filled the cache, so subscribers
                        // notified below read the new values. GetLabelsAsync catches load errors
                        // itself and then returns a default without caching it.
                        loadTask.Wait();
                        _logger.LogInformation("Neue Labels geladen und im Cache");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Neuladen der Labels nach Cache-Invalidierung");
            }
            
            // The event fires whether or not the reload succeeded, so handlers may still see
            // fallback names.
            _logger.LogInformation("Benachrichtige alle Views über Label-Änderungen");
            
            // Benachrichtige alle Subscriber dass sich die Labels geändert haben
            LabelsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Holt ein konfiguriertes Label für ein OfferingType.
        /// </summary>
        public string GetLabel(Types.OfferingType type)
        {
            OfferingTypeLabels labels;
            lock (_lock)
            {
                // The reference is read under the lock. The null-forgiving operator does not rule
                // out null; that case is handled right below.
                labels = _cachedLabels!;
            }

            if (labels == null)
            {
                _logger.LogDebug("Cache ist leer - verwende Fallback-Werte für {Type}", type);
                // Fixed names used before the first load, after an invalidation without a
                // successful reload, or after a failed load.
                return type switch
                {
                    GTP.Types.OfferingType.GROUP_UNTIL_13 => "Betreuung",
                    GTP.Types.OfferingType.LUNCH => "Mittagessen",
                    GTP.Types.OfferingType.LEARN_TIME => "Lernzeit", 
                    GTP.Types.OfferingType.AG => "AG-Angebot",
                    _ => type.ToString()
                };
            }

            // Konfiguriertes Label je OfferingType, sonst Standardbezeichnung
            var result = type switch
            {
                GTP.Types.OfferingType.GROUP_UNTIL_13 => labels.GroupUntil13Label ?? "Betreuung",
                GTP.Types.OfferingType.LUNCH => labels.LunchLabel ?? "Mittagessen",
                GTP.Types.OfferingType.LEARN_TIME => labels.LearnTimeLabel ?? "Lernzeit",
                GTP.Types.OfferingType.AG => labels.AgLabel ?? "AG-Angebot",
                _ => type.ToString()
            };

            // A configured label that is null falls back to the same default name as the uncached
            // branch. Types outside the four mapped ones show their enum member name.
            return result;
        }
    }
}
