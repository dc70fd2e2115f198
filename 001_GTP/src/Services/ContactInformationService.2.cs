using GTP.Config;
using GTP.Entities;
using GTPPersistence.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using RepoContext = GTPPersistence.Repositories.Context;

namespace GTP.Services
{
    /// <summary>
    /// Service for handling ContactInformation database operations
    /// </summary>
    public class ContactInformationService : IContactInformationService
    {
        /// <summary>
        /// The context is used for a query, then for change tracking and save within one call, so
        /// the instance must not be shared across concurrent calls.
        /// </summary>
        private readonly RepoContext.ApplicationDbContext _context;
        private readonly ILogger<ContactInformationService> _logger;

        /// <summary>
        /// The logger is optional; every log call goes through the null-conditional operator so a
        /// missing logger only silences logging.
        /// </summary>
        public ContactInformationService(
            RepoContext.ApplicationDbContext context,
            ILogger<ContactInformationService> logger = null)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _logger = logger;
        }

        /// <summary>
        /// Gets the primary contact information from the database
        /// </summary>
        /// <returns>The primary ContactInformation entity or null if not found</returns>
        public async Task<ContactInformation> GetPrimaryContactInformationAsync()
        {
            try
            {
                _logger?.LogDebug("Loading primary contact information from database");

                // If several rows are flagged primary, the most recently updated one wins, so a
                // stale duplicate flag never hides the newest record.
                var contactInfo = await _context.ContactInformations
                    .Where(c => c.IsPrimary)
                    .OrderByDescending(c => c.LastUpdated)
                    .FirstOrDefaultAsync();

                if (contactInfo != null)
                {
                    _logger?.LogInformation("Primary contact information loaded (ID: {Id})", contactInfo.Id);
                }
                else
                {
                    _logger?.LogInformation("No primary contact information found in database");
                }

                return contactInfo;
            }
            catch (Exception ex)
            {
                // Any failure, including a broken connection, is reported to the caller the same
                // way as an empty table: a null result.
                _logger?.LogError(ex, "Error loading primary contact information");
                return null;
            }
        }

        /// <summary>
        /// Saves or updates contact information in the database
        /// </summary>
        /// <param name="contactInfo">The contact information to save</param>
        /// <returns>Task</returns>
        public async Task SaveContactInformationAsync(ContactInformation contactInfo)
        {
            try
            {
                // This null check sits inside the try, so the ArgumentNullException is logged as a
                // save error before it is rethrown.
                if (contactInfo == null)
                {
                    throw new ArgumentNullException(nameof(contactInfo));
                }

                _logger?.LogDebug("Saving contact information to database");

                // Ensure IsPrimary is set to true
                contactInfo.IsPrimary = true;

                // Update timestamp
                contactInfo.LastUpdated = DateTime.Now;

                // Check if we're updating an existing record or creating a new one
                if (contactInfo.Id > 0 && await _context.ContactInformations.AnyAsync(c => c.Id == contactInfo.Id))
                {
                    // Update existing record
                    _logger?.LogDebug("Updating existing contact information (ID: {Id})", contactInfo.Id);
                    // Only this branch keeps older primary rows flagged; an update of an existing
                    // Id does not clear the flag elsewhere.
                    _context.ContactInformations.Update(contactInfo);
                }
                else
                {
                    // Check if any other records are marked as primary, and update them
                    _logger?.LogDebug("Adding new contact information");

                    // Clear primary flag on other records (should only be one, but let's be safe)
                    var existingPrimaries = await _context.ContactInformations
                        .Where(c => c.IsPrimary)
                        .ToListAsync();

                    // Every row that was primary before the insert is demoted, so after the save
                    // the new row is the only one with the flag set.
                    foreach (var record in existingPrimaries)
                    {
                        record.IsPrimary = false;
                        _context.ContactInformations.Update(record);
                    }

                    // Add new record
                    await _context.ContactInformations.AddAsync(contactInfo);
                }

                // The demotions and the insert are committed in one SaveChanges call, so they
                // succeed or fail together.
                await _context.SaveChangesAsync();

                // For a new record the Id is logged after the save, when the database-generated
                // key has been filled in.
                _logger?.LogInformation("Contact information saved successfully (ID: {Id})", contactInfo.Id);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error saving contact information");
                // Unlike the loader, saving rethrows, so the caller sees the failure and can tell
                // the user that nothing was stored.
                throw;
            }
        }
    }
}
