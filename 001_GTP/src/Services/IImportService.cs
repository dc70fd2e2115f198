using GTP.UI.Services.Proxy;

namespace GTP.Services;

/// <summary>
/// Imports children and classes from a school-administration export.
/// </summary>
public interface IImportService
{
    Task<bool> ImportDataAsync(ImportType importType);
}
