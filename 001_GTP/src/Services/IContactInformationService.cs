using GTP.Entities;

namespace GTP.Services;

/// <summary>
/// Reads and stores the school's contact data.
/// </summary>
public interface IContactInformationService
{
    Task<ContactInformation?> GetPrimaryContactInformationAsync();
    Task SaveContactInformationAsync(ContactInformation contactInfo);
}
