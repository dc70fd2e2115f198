/*
 * Checks whether a SQLite database path can be used and classifies where the file lives.
 * ClassifyPath looks only at the path string and the current user's mapped-drive entries in the
 * registry, and it tests for WebDAV before network shares. ValidateDatabasePath runs an ordered
 * chain of checks: the directory, its existence, a temporary file write, and a SQLite open. It
 * returns the first failure as a German user message. Every helper catches its own errors and
 * answers false rather than throwing.
 */
using GTP.Config;
using GTPPersistence.Extensions;
using Microsoft.Extensions.Logging;

namespace GTP.Services;

/// <summary>
/// Service for validating database path accessibility and classifying connection kinds
/// </summary>
public class DatabasePathValidationService : IDatabasePathValidationService
{
    /// <summary>
    /// All logging uses ?., so the service works without a logger.
    /// </summary>
    private readonly ILogger<DatabasePathValidationService>? _logger;

    /// <summary>
    /// Einheitliche Meldung für Privathaushalt/SQLite: Datei fehlt, nicht gelesen/geschrieben werden kann, kein gültiges SQLite.
    /// </summary>
    public const string SqliteFileUnusableMessage =
        "Die Datenbankdatei konnte nicht geöffnet werden. Das kommt vor, wenn das Laufwerk nicht verbunden ist, der Ordner schreibgeschützt ist oder die Datei beschädigt ist.";

    public DatabasePathValidationService(ILogger<DatabasePathValidationService>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Klassifiziert den Verbindungsart ohne I/O – reine Pfadanalyse.
    /// </summary>
    public static DatabaseConnectionKind ClassifyPath(string? path)
    {
        // A missing path counts as Local rather than as an error.
        if (string.IsNullOrWhiteSpace(path))
            return DatabaseConnectionKind.Local;

        // WebDAV must be tested first. A WebDAV drive mapping also has a registry entry, which
        // makes IsUncOrMappedNetworkPath return true, so reversing the order would classify it as
        // NetworkShare.
        if (path.IsWebDavPath() || IsMappedWebDavDrive(path))
            return DatabaseConnectionKind.WebDav;

        if (IsUncOrMappedNetworkPath(path))
            return DatabaseConnectionKind.NetworkShare;

        return DatabaseConnectionKind.Local;
    }

    /// <inheritdoc />
    public DatabaseConnectionKind GetConnectionKind(string path) => ClassifyPath(path);

    /// <summary>
    /// Runs the checks from cheapest to most involved and stops at the first failure, each with its
    /// own user message. The SQLite open is reached only when the directory exists and has accepted
    /// a test write.
    /// </summary>
    public DatabasePathValidationResult ValidateDatabasePath(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            _logger?.LogWarning("Database path is null or empty");
            return DatabasePathValidationResult.Fail("Es ist kein Datenbankpfad eingetragen.");
        }

        try
        {
            // Path.GetDirectoryName returns an empty string for a bare file name such as "gtp.db"
            // and null for a root such as "C:\"; both fail here.
            var directory = Path.GetDirectoryName(databasePath);
            if (string.IsNullOrEmpty(directory))
            {
                _logger?.LogWarning("Could not extract directory from database path: {DatabasePath}", databasePath);
                return DatabasePathValidationResult.Fail("Der Ordner der Datenbank konnte nicht ermittelt werden.");
            }

            if (!Directory.Exists(directory))
            {
                _logger?.LogWarning("Database directory does not exist: {Directory}", directory);
                return DatabasePathValidationResult.Fail("Der Ordner der Datenbank ist nicht erreichbar.");
            }

            // This check writes and deletes a temporary file in the directory, so validation
            // touches the target folder.
            if (!IsDirectoryAccessibleAndWritable(databasePath))
            {
                return DatabasePathValidationResult.Fail("Der Ordner der Datenbank ist nicht beschreibbar.");
            }

            if (!PersistenceServiceExtensions.TryOpenSqliteDatabase(databasePath, _logger))
            {
                _logger?.LogWarning("SQLite could not open database file: {DatabasePath}", databasePath);
                return DatabasePathValidationResult.Fail(SqliteFileUnusableMessage);
            }

            return DatabasePathValidationResult.Ok();
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger?.LogWarning(ex, "Access denied to database path: {DatabasePath}", databasePath);
            return DatabasePathValidationResult.Fail("Kein Zugriff auf den Datenbankordner.");
        }
        catch (DirectoryNotFoundException ex)
        {
            // DirectoryNotFoundException derives from IOException, so this catch must stay above
            // the IOException catch to be reached.
            _logger?.LogWarning(ex, "Database directory not found: {DatabasePath}", databasePath);
            return DatabasePathValidationResult.Fail("Der Ordner der Datenbank ist nicht erreichbar.");
        }
        catch (IOException ex)
        {
            _logger?.LogWarning(ex, "IO error accessing database path: {DatabasePath}", databasePath);
            return DatabasePathValidationResult.Fail("Der Ordner der Datenbank ist nicht erreichbar.");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error checking database path accessibility: {DatabasePath}", databasePath);
            // Any other exception gets the same message as a failed SQLite open.
            return DatabasePathValidationResult.Fail(SqliteFileUnusableMessage);
        }
    }

    /// <inheritdoc />
    public bool IsDatabasePathAccessible(string databasePath)
        => ValidateDatabasePath(databasePath).IsAccessible;

    /// <inheritdoc />
    public bool IsNetworkPath(string path) => IsUncOrMappedNetworkPath(path);

    /// <summary>
    /// Returns true at the first positive check. A path starting with two backslashes, such as
    /// "\\server\share\gtp.db", qualifies. So does a drive letter whose drive type is Network,
    /// which resolves to a mapped UNC path, or which has an entry under the user's Network registry
    /// key. Any exception yields false.
    /// </summary>
    public static bool IsUncOrMappedNetworkPath(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path))
                return false;

            if (path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
                return true;

            // Only paths with a drive letter followed by ':' reach the drive checks; other rooted
            // paths such as "/data/gtp.db" fall through to false.
            if (Path.IsPathRooted(path) && path.Length >= 2 && path[1] == ':')
            {
                var driveLetter = path[0];
                try
                {
                    // An exception from DriveInfo is ignored, so the two lookups below still run.
                    var driveInfo = new DriveInfo(driveLetter.ToString());
                    if (driveInfo.DriveType == DriveType.Network)
                        return true;
                }
                catch { }

                var mappedPath = PersistenceServiceExtensions.TryGetMappedUncPath(driveLetter);
                if (!string.IsNullOrEmpty(mappedPath))
                    return true;

                if (TryGetMappedDriveFromRegistry(driveLetter, out _, out _))
                    return true;
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Prüft, ob ein lokaler Laufwerksbuchstabe (z.&nbsp;B. nach Verbinden mit „\\host@SSL\…“) auf eine WebDAV-/HTTP(S)-Verbindung zeigt.
    /// Viele Nutzer tragen dann nur noch den gemappten Pfad ein – ohne UNC.
    /// </summary>
    public static bool IsMappedWebDavDrive(string path)
    {
        // Only drive-letter paths qualify; a UNC path returns false here and is left to the other
        // check in ClassifyPath.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || path.Length < 2 || path[1] != ':')
            return false;

        // For example, drive Z: mapped with RemotePath "\\host@SSL\DavWWWRoot" counts as WebDAV; a
        // drive with no registry entry returns false without the mapping being inspected.
        return TryGetMappedDriveFromRegistry(path[0], out var remotePath, out var providerName)
               && IsWebDavMapping(remotePath, providerName);
    }

    /// <summary>
    /// Read mapped network drive info from HKCU\Network\&lt;Letter&gt; (RemotePath, ProviderName).
    /// </summary>
    private static bool TryGetMappedDriveFromRegistry(char driveLetter, out string? remotePath, out string? providerName)
    {
        // Both outputs are cleared first, so a missing key returns false with both null.
        remotePath = null;
        providerName = null;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Network\" + char.ToUpperInvariant(driveLetter));
            if (key == null) return false;
            remotePath = key.GetValue("RemotePath") as string;
            providerName = key.GetValue("ProviderName") as string;
            // Succeeds when either value is non-blank, so the caller may still receive one of them
            // as null.
            return !string.IsNullOrWhiteSpace(remotePath) || !string.IsNullOrWhiteSpace(providerName);
        }
        catch
        {
            // Any failure to open or read the key is reported as no mapping.
            return false;
        }
    }

    /// <summary>
    /// Heuristic: true if the mapped remote path looks like WebDAV (WebClient provider, DavWWWRoot, HTTP/HTTPS, or host@port). Not SMB.
    /// </summary>
    private static bool IsWebDavMapping(string? remotePath, string? providerName)
    {
        // The provider name is checked first; a match on "Web Client" or "WebDAV" decides the
        // result without looking at the remote path.
        if (!string.IsNullOrEmpty(providerName))
        {
            if (providerName.IndexOf("Web Client", StringComparison.OrdinalIgnoreCase) >= 0 ||
                providerName.IndexOf("WebDAV", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        if (string.IsNullOrEmpty(remotePath)) return false;
        if (remotePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            remotePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return true;
        // TrimStart drops the leading backslashes so the first segment is the host part.
        // "\\host@SSL\DavWWWRoot\x" gives "host@SSL", whose '@' marks WebDAV. A plain path such as
        // "\\files\share" gives "files" and falls through.
        var firstSegment = remotePath.TrimStart('\\').Split('\\')[0];
        if (firstSegment.Contains('@')) return true;
        if (remotePath.IndexOf("DavWWWRoot", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <inheritdoc />
    public bool IsDirectoryAccessibleAndWritable(string databasePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(databasePath))
                return false;

            var directory = Path.GetDirectoryName(databasePath);
            if (string.IsNullOrEmpty(directory))
                return false;

            // A GUID in the name keeps the test file from clashing with existing files or with
            // parallel checks on the same folder.
            var testFile = Path.Combine(directory, $"gtp_test_{Guid.NewGuid()}.tmp");
            try
            {
                // A failure in either the write or the delete reports the directory as not
                // writable.
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                _logger?.LogDebug("Database directory is accessible and writable: {Directory}", directory);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Database directory is not writable: {Directory}", directory);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error testing directory write access for: {DatabasePath}", databasePath);
            return false;
        }
    }
}
