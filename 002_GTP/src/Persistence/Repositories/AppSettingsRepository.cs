/*
 * The single shared settings row (Id 1, table AppSettings) that every workstation reads at start
 * and writes when a shareable setting changes.
 */
using GTP.Entities;
using GTPPersistence.Repositories.Context;
using Microsoft.EntityFrameworkCore;

namespace GTPPersistence.Repositories
{
    public class AppSettingsRepository
    {
        private const int SingletonId = 1;
        private readonly ApplicationDbContext _context;

        public AppSettingsRepository(ApplicationDbContext context)
        {
            _context = context;
        }

        public Task<AppSettings?> GetSingletonAsync()
            => _context.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Id == SingletonId);

        /// <summary>
        /// Writes all values of the given object into row 1, inserting the row when it is missing.
        /// The import mark stays once set: the settings saved while the program runs carry none.
        /// </summary>
        public async Task SaveAsync(AppSettings settings)
        {
            settings.Id = SingletonId;
            var existing = await _context.AppSettings.FirstOrDefaultAsync(s => s.Id == SingletonId);
            if (existing == null)
            {
                _context.AppSettings.Add(settings);
            }
            else if (!ReferenceEquals(existing, settings))
            {
                settings.ImportedAt ??= existing.ImportedAt;
                _context.Entry(existing).CurrentValues.SetValues(settings);
            }
            await _context.SaveChangesAsync();
        }
    }
}
