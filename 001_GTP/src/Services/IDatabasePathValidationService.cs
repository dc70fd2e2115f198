/*
 * Defines the contract for checking a database path and classifying its connection kind, plus the
 * result type that ValidateDatabasePath returns. The result pairs an access flag with a message
 * meant for display. The Ok and Fail factories keep the two consistent: success carries an empty
 * message, and failure carries the given text.
 */
using GTP.Config;

namespace GTP.Services;

/// <summary>
/// Service for validating database path accessibility and classifying connection kinds
/// </summary>
public interface IDatabasePathValidationService
{
    /// <summary>
    /// Validates if the database path is accessible
    /// </summary>
    /// <param name="databasePath">The database file path to validate</param>
    /// <returns>Validation result</returns>
    DatabasePathValidationResult ValidateDatabasePath(string databasePath);

    /// <summary>
    /// Checks if the database path is accessible (simplified method)
    /// </summary>
    /// <param name="databasePath">The database file path to check</param>
    /// <returns>True if path is accessible, false otherwise</returns>
    bool IsDatabasePathAccessible(string databasePath);

    /// <summary>
    /// Check if the database path is a network path (UNC \\host\share, mapped drive to UNC,
    /// or mapped drive to WebDAV/HTTP(S) such as \\host@SSL\DavWWWRoot\…).
    /// Use this to warn users when browsing locally while DB is on a network share.
    /// </summary>
    bool IsNetworkPath(string path);

    /// <summary>
    /// Klassifiziert den Verbindungstyp (Lokal, UNC, WebDAV) ohne I/O.
    /// Basis für schreibgeschützte Warnungen bei Netzlaufwerken.
    /// </summary>
    /// <param name="path">Vollständiger Pfad zur Datenbankdatei.</param>
    /// <returns>Klassifizierung des Datenbankzugriffs.</returns>
    DatabaseConnectionKind GetConnectionKind(string path);
    
    /// <summary>
    /// Checks if a path is accessible AND writable (tests directory write access)
    /// </summary>
    /// <param name="databasePath">The database file path to check</param>
    /// <returns>True if directory is accessible and writable, false otherwise</returns>
    bool IsDirectoryAccessibleAndWritable(string databasePath);
}

/// <summary>
/// Result of database path validation with error information
/// </summary>
public sealed class DatabasePathValidationResult
{
    /// <summary>
    /// Indicates if the database path is accessible
    /// </summary>
    public bool IsAccessible { get; init; }
    
    /// <summary>
    /// User-friendly error message if not accessible
    /// </summary>
    public string UserMessage { get; init; }

    /// <summary>
    /// Uses string.Empty rather than null, so callers can show or test UserMessage without a null
    /// check.
    /// </summary>
    public static DatabasePathValidationResult Ok() => new() { IsAccessible = true, UserMessage = string.Empty };
    /// <summary>
    /// The message is stored exactly as passed; no null check is made here.
    /// </summary>
    public static DatabasePathValidationResult Fail(string userMessage)
        => new() { IsAccessible = false, UserMessage = userMessage };
}
