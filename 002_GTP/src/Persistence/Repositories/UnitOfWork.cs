/*
 * Unit of work over one scoped ApplicationDbContext. Only the offering-type labels are reached
 * through it (OfferingTypeLabelService reads the primary record at start-up and after edits).
 */
using GTPPersistence.Repositories.Context;
using Microsoft.EntityFrameworkCore;

namespace GTPPersistence.Repositories
{
    public interface IUnitOfWork
    {
        OfferingTypeLabelsRepository OfferingTypeLabels { get; }
    }

    public class UnitOfWork : IUnitOfWork
    {
        public UnitOfWork(ApplicationDbContext context)
        {
            OfferingTypeLabels = new OfferingTypeLabelsRepository(context);
        }

        public OfferingTypeLabelsRepository OfferingTypeLabels { get; }
    }

    public class OfferingTypeLabelsRepository
    {
        private readonly ApplicationDbContext _context;

        public OfferingTypeLabelsRepository(ApplicationDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The labels record in use: the one with the lowest Id, or null when none is stored.
        /// </summary>
        public Task<GTP.Entities.OfferingTypeLabels?> GetPrimaryAsync()
            => _context.OfferingTypeLabels.AsNoTracking().OrderBy(l => l.Id).FirstOrDefaultAsync();
    }
}
