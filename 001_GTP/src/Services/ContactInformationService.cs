/*
 * Loads the newest row flagged IsPrimary and saves contact records as primary. A record whose Id
 * already exists is updated. Any other record is inserted after the rows currently flagged primary
 * are unflagged. Both methods share the one injected context; loading reports failure as null,
 * while saving logs the error and rethrows.
 */
using GTP.Entities;
using GTPPersistence.Extensions;
using GTPPersistence.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GTP.Services;

/// <summary>
/// Service zur Verwaltung von Kontaktinformationen
/// </summary>
public class ContactInformationService : IContactInformationService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<ContactInformationService>? _logger;

    /// <summary>
    /// The logger is optional and every log call uses ?., so the service runs without one; a null
    /// context is rejected immediately.
    /// </summary>
    public ContactInformationService(ApplicationDbContext context, ILogger<ContactInformationService>? logger = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger;
    }

    /// <summary>
    /// Lädt die primären Kontaktinformationen aus der Datenbank
    /// </summary>
    public async Task<ContactInformation?> GetPrimaryContactInformationAsync()
    {
        try
        {
            _logger?.LogDebug("Loading primary contact information from database");

            // The query is handed over as a lambda instead of being started here, so
            // SqliteRetryHelper.ExecuteWithRetryAsync controls when and how often it runs.
            var contactInfo = await SqliteRetryHelper.ExecuteWithRetryAsync(
                () => _context.ContactInformations
                    .Where(c => c.IsPrimary)
                    .OrderByDescending(c => c.LastUpdated)
                    .FirstOrDefaultAsync(),
                logger: _logger);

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
            _logger?.LogError(ex, "Error loading primary contact information");
            // Null therefore means either that no primary row exists or that the load failed; only
            // the log tells the two apart.
            return null;
        }
    }

    /// <summary>
    /// Speichert Kontaktinformationen in der Datenbank
    /// </summary>
    public async Task SaveContactInformationAsync(ContactInformation contactInfo)
    {
        try
        {
            // The null check sits inside the try, so the ArgumentNullException is logged by the
            // catch block before it is rethrown.
            if (contactInfo == null)
            {
                throw new ArgumentNullException(nameof(contactInfo));
            }

            _logger?.LogDebug("Saving contact information to database");

            // Setze IsPrimary auf true, da nur eine primäre Kontaktinformation verwendet wird
            contactInfo.IsPrimary = true;
            // This is local time, not UTC; GetPrimaryContactInformationAsync picks the newest
            // primary row by this value.
            contactInfo.LastUpdated = DateTime.Now;

            // Prüfe, ob eine Entität mit der ID existiert
            var exists = contactInfo.Id > 0 && await _context.ContactInformations
                .AnyAsync(c => c.Id == contactInfo.Id);

            // An Id of 0 or less skips the AnyAsync query and counts as new; a positive Id that is
            // not in the table also goes to the insert branch.
            if (exists)
            {
                // Aktualisiere die bestehende Entität
                _logger?.LogDebug("Updating existing contact information (ID: {Id})", contactInfo.Id);
                // Only this record is written on this path; other rows keep their IsPrimary flag.
                _context.ContactInformations.Update(contactInfo);
            }
            else
            {
                // Stelle sicher, dass alle anderen primären Kontaktinformationen auf false gesetzt sind
                _logger?.LogDebug("Adding new contact information");

                // Every current primary row is loaded and unflagged before the insert, so the new
                // record is the only primary row once the save completes.
                var primaryEntities = await _context.ContactInformations
                    .Where(c => c.IsPrimary)
                    .ToListAsync();

                foreach (var entity in primaryEntities)
                {
                    entity.IsPrimary = false;
                    _context.ContactInformations.Update(entity);
                }

                // Füge die neue Entität hinzu
                await _context.ContactInformations.AddAsync(contactInfo);
            }

            // All changes from either branch, including the unflagged rows, are written in this
            // single call; for an inserted record, the Id logged next is read after the save.
            await _context.SaveChangesAsync();
            _logger?.LogInformation("Contact information saved successfully (ID: {Id})", contactInfo.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error saving contact information");
            throw;
        }
    }
}
