namespace GTP.Services;

/// <summary>
/// Sends licence orders and renewals to the licence shop.
/// </summary>
public interface ILicenseRenewalService
{
    Task<LicenseRenewalResult> SubmitRenewalRequestAsync(LicenseRenewalRequest request);
    Task<bool> CheckWebsiteAvailabilityAsync();
}
