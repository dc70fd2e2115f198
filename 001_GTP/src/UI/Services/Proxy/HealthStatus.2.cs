using System;

namespace GTP.UI.Services.Proxy
{
    /// <summary>
    /// Modell für den Health-Status eines Systems
    /// </summary>
    public class HealthStatus
    {
        /// <summary>
        /// Status als String (z.B. "healthy", "unhealthy", "degraded")
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Zeitstempel der Prüfung
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Server-Adresse oder Identifikation
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Gibt an, ob das System gesund ist
        /// </summary>
        public bool IsHealthy => string.Equals(Status, "healthy", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Zusätzliche Details zum Status
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// Response-Zeit in Millisekunden
        /// </summary>
        public long ResponseTimeMs { get; set; }
    }
}
