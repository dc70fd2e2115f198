/*
 * The backup register (table Backups): one row per backup file written, read by the backup page
 * and by the pruning of automatic backups.
 */
using GTP.Entities;
using GTPPersistence.Repositories.Context;
using Microsoft.EntityFrameworkCore;

namespace GTPPersistence.Repositories
{
    public class BackupRepository
    {
        private readonly ApplicationDbContext _context;

        public BackupRepository(ApplicationDbContext context)
        {
            _context = context;
        }

        public async Task<List<BackupInfo>> GetAllAsync()
            => await _context.Backups.AsNoTracking().OrderByDescending(b => b.CreateDate).ToListAsync();

        public async Task AddAsync(BackupInfo backupInfo)
        {
            _context.Backups.Add(backupInfo);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Removes the entry; an entry that is already gone counts as a concurrent change.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            if (await _context.Backups.Where(b => b.Id == id).ExecuteDeleteAsync() == 0)
                throw new DbUpdateConcurrencyException($"Backup entry {id} no longer exists.");
        }
    }
}
