namespace GTP.Services
{
    /// <summary>
    /// Defines the logging levels in ascending order of severity
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Very detailed diagnostic information, typically only useful for debugging
        /// Only appears in debug builds
        /// </summary>
        Verbose = 0,
        
        /// <summary>
        /// Detailed diagnostic information
        /// Useful during development and troubleshooting
        /// </summary>
        Debug = 1,
        
        /// <summary>
        /// General information about application flow
        /// Useful for monitoring normal operation
        /// </summary>
        Information = 2,
        
        /// <summary>
        /// Something unexpected happened but the application can continue
        /// Potential problems that should be investigated
        /// </summary>
        Warning = 3,
        
        /// <summary>
        /// A serious problem that prevented a function from working
        /// The application can continue, but this function failed
        /// </summary>
        Error = 4,
        
        /// <summary>
        /// A very serious error that likely means the application cannot continue
        /// Critical failures that require immediate attention
        /// </summary>
        Fatal = 5,

        /// <summary>
        /// The names the logging code uses (as in Microsoft.Extensions.Logging) for the same levels
        /// </summary>
        Trace = Verbose,
        Info = Information,
        Critical = Fatal
    }
}
