using System;

namespace GTP.UI.Services.Proxy
{
    /// <summary>
    /// Represents the health status of the API server
    /// </summary>
    public class HealthStatus
    {
        /// <summary>
        /// Status of the health check (e.g. "healthy", "unhealthy")
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Timestamp of the health check
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Additional information about the server (e.g. IP or URL)
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Indicates whether the server is healthy
        /// </summary>
        public bool IsHealthy => string.Equals(Status, "healthy", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Optional details or error messages
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// Response time in milliseconds
        /// </summary>
        public long ResponseTimeMs { get; set; }
    }
}
