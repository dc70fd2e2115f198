using GTP.Licence;

namespace GTP.Services;

/// <summary>
/// The 10-day evaluation licence of this computer.
/// </summary>
public interface IEvaluationLicenseService
{
    LicenceInformation? CreateEvaluationLicense();
    LicenceInformation? GetEvaluationLicense();
    bool HasValidEvaluationLicense();
    bool HasEvaluationLicenseBeenUsed();
    int GetRemainingDays();
}
