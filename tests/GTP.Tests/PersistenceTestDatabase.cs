using GTP.Services;
using GTPPersistence.Extensions;
using GTPPersistence.Repositories.Context;
using GTPPersistence.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging.Abstractions;
// The data access the tests drive: the program's local proxy over the data service, as App joins them.
using DataAccess = GTP.UI.Services.Proxy.IDataServiceProxy;

namespace GTP.Tests
{
    /// <summary>
    /// A database file in a temp folder, opened the way App.OnStartup does it: registration,
    /// SQLite settings, schema upgrade, optimistic locking. Each Start is one workstation.
    /// </summary>
    internal sealed class PersistenceTestDatabase : IDisposable
    {
        private readonly List<ServiceProvider> _providers = new();

        public PersistenceTestDatabase()
        {
            Folder = Path.Combine(Path.GetTempPath(), "gtp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            FilePath = Path.Combine(Folder, "db.gtp");
        }

        public string Folder { get; }
        public string FilePath { get; }

        public static DataAccess Connect(IServiceProvider sp) =>
            new LocalDataServiceProxy(sp.GetRequiredService<IDataService>(), NullLogger<LocalDataServiceProxy>.Instance);

        public async Task<ServiceProvider> StartProviderAsync()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddGanztagsplanerPersistence(FilePath);
            services.AddDataService();
            var provider = services.BuildServiceProvider();
            _providers.Add(provider);

            using (var scope = provider.CreateScope())
                await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().ApplySqliteOptimizationsAsync();
            using (var scope = provider.CreateScope())
                await scope.ServiceProvider.GetRequiredService<SchemaUpgradeService>().EnsureSchemaUpToDateAsync();
            await provider.EnsureOptimisticLockingAsync();
            return provider;
        }

        /// <summary>
        /// A started workstation with its data loaded (MainWindow's InitialLoadAsync).
        /// </summary>
        public async Task<DataAccess> StartAsync()
        {
            var provider = await StartProviderAsync();
            await provider.GetRequiredService<IDataService>().InitialLoadAsync();
            return Connect(provider);
        }

        public void Dispose()
        {
            _providers.ForEach(p => p.Dispose());
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
