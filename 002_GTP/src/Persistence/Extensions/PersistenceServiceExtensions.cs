/*
 * Registration of the data layer and the path helpers around the SQLite file.
 * AddGanztagsplanerPersistence registers the context (one per scope), the unit of work, the
 * repositories and the schema upgrader for one database file; AddDataService adds the shared
 * IDataService that holds the collections the views bind. EnsureOptimisticLockingAsync stamps rows
 * of older files that have no LastModified value yet, so their first edit is checked too.
 */
using System.Runtime.InteropServices;
using System.Text;
using GTP.Entities;
using GTP.Services;
using GTPPersistence.Repositories;
using GTPPersistence.Repositories.Context;
using GTPPersistence.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GTPPersistence.Extensions
{
    public static class PersistenceServiceExtensions
    {
        public static IServiceCollection AddGanztagsplanerPersistence(this IServiceCollection services, string dbPath)
        {
            var options = CreateOptions(dbPath);
            services.AddSingleton(options);
            services.AddScoped(_ => new ApplicationDbContext(options));
            services.AddScoped<IUnitOfWork, UnitOfWork>();
            services.AddScoped<AppSettingsRepository>();
            services.AddScoped<BackupRepository>();
            services.AddScoped<DocumentRepository>();
            services.AddScoped<SchemaUpgradeService>();
            return services;
        }

        /// <summary>
        /// One IDataService for the whole program: its collections are what every view shows.
        /// Needs AddGanztagsplanerPersistence for the database options.
        /// </summary>
        public static IServiceCollection AddDataService(this IServiceCollection services)
        {
            services.AddSingleton<IDataService, DataService>();
            return services;
        }

        public static DbContextOptions<ApplicationDbContext> CreateOptions(string dbPath)
        {
            var connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath, DefaultTimeout = 30 }.ToString();
            return new DbContextOptionsBuilder<ApplicationDbContext>().UseSqlite(connectionString).Options;
        }

        /// <summary>
        /// Gives every row of an entity table a LastModified stamp; rows of files from before the
        /// concurrency check carry the column's placeholder value. Safe to run on every start.
        /// </summary>
        public static async Task EnsureOptimisticLockingAsync(this IServiceProvider serviceProvider)
        {
            using var scope = serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            foreach (var table in context.Model.GetEntityTypes()
                .Where(t => typeof(BaseEntity).IsAssignableFrom(t.ClrType))
                .Select(t => t.GetTableName()).Distinct())
            {
                await context.Database.ExecuteSqlRawAsync(
                    $"UPDATE \"{table}\" SET \"LastModified\" = CURRENT_TIMESTAMP WHERE \"LastModified\" IS NULL OR \"LastModified\" < '1900'");
            }
        }

        /// <summary>
        /// Opens the file the way the program will (creating it when it does not exist yet) and
        /// reads its schema; false when SQLite cannot open it or it is no SQLite database.
        /// </summary>
        public static bool TryOpenSqliteDatabase(string databasePath, ILogger? logger)
        {
            try
            {
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = databasePath,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Pooling = false
                };
                using var connection = new SqliteConnection(builder.ToString());
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT count(*) FROM sqlite_master";
                command.ExecuteScalar();
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "SQLite database could not be opened: {DatabasePath}", databasePath);
                return false;
            }
        }

        /// <summary>
        /// The UNC path a mapped drive letter points to (Windows only), or null.
        /// </summary>
        public static string? TryGetMappedUncPath(char driveLetter)
        {
            if (!OperatingSystem.IsWindows())
                return null;
            try
            {
                var remote = new StringBuilder(512);
                int length = remote.Capacity;
                return WNetGetConnection($"{char.ToUpperInvariant(driveLetter)}:", remote, ref length) == 0
                    ? remote.ToString()
                    : null;
            }
            catch
            {
                return null;
            }
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// True for a WebDAV location: an http(s) URL, a UNC path to a WebDAV host
        /// (\\host@SSL\..., \\host@8080\...) or one through DavWWWRoot.
        /// </summary>
        public static bool IsWebDavPath(this string? path, ILogger? logger = null)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            var isWebDav = path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || path.IndexOf("DavWWWRoot", StringComparison.OrdinalIgnoreCase) >= 0
                || (path.StartsWith(@"\\") && path.TrimStart('\\').Split('\\')[0].Contains('@'));

            logger?.LogDebug("IsWebDavPath({Path}) = {IsWebDav}", path, isWebDav);
            return isWebDav;
        }

        /// <summary>
        /// A file other machines may open too: UNC, WebDAV or a mapped network drive.
        /// </summary>
        public static bool IsNetworkPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            return path.StartsWith(@"\\") || path.IsWebDavPath()
                || (path.Length >= 2 && path[1] == ':' && TryGetMappedUncPath(path[0]) != null);
        }
    }
}
