/*
 * Sorts SQLite failures: a lock held by another workstation (busy/locked) passes after a short
 * wait, a file that cannot be opened at all (missing drive, read-only share, damaged file) does
 * not. ExecuteWithRetryAsync repeats an operation on the first kind only.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace GTPPersistence.Extensions
{
    public static class SqliteRetryHelper
    {
        private const int SQLITE_READONLY = 8;
        private const int SQLITE_BUSY = 5;
        private const int SQLITE_LOCKED = 6;
        private const int SQLITE_CORRUPT = 11;
        private const int SQLITE_CANTOPEN = 14;
        private const int SQLITE_NOTADB = 26;

        public static async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> operation, ILogger? logger = null, int maxRetries = 3, int delayMilliseconds = 500)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return await operation();
                }
                catch (Exception ex) when (attempt <= maxRetries && IsTransientLockError(ex))
                {
                    logger?.LogWarning(ex, "Datenbank gesperrt - Versuch {Attempt} von {MaxRetries}, neuer Versuch in {Delay} ms",
                        attempt, maxRetries, delayMilliseconds * attempt);
                    await Task.Delay(delayMilliseconds * attempt);
                }
            }
        }

        public static Task ExecuteWithRetryAsync(Func<Task> operation, ILogger? logger = null, int maxRetries = 3, int delayMilliseconds = 500)
            => ExecuteWithRetryAsync(async () => { await operation(); return true; }, logger, maxRetries, delayMilliseconds);

        public static bool IsTransientLockError(Exception? exception)
            => Any(exception, code => code == SQLITE_BUSY || code == SQLITE_LOCKED,
                "database is locked", "database table is locked");

        public static bool IsUnableToOpenError(Exception? exception)
            => Any(exception, code => code == SQLITE_CANTOPEN || code == SQLITE_NOTADB || code == SQLITE_CORRUPT || code == SQLITE_READONLY,
                "unable to open database file", "file is not a database", "database disk image is malformed");

        /// <summary>
        /// Walks the exception and its inner exceptions (EF wraps SQLite errors in
        /// DbUpdateException); other SQLite providers are recognised by their message.
        /// </summary>
        private static bool Any(Exception? exception, Func<int, bool> code, params string[] messages)
        {
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                if (ex is AggregateException aggregate && aggregate.InnerExceptions.Any(inner => Any(inner, code, messages)))
                    return true;
                if (ex is SqliteException sqlite && code(sqlite.SqliteErrorCode))
                    return true;
                if (messages.Any(m => ex.Message.Contains(m, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }
    }
}
