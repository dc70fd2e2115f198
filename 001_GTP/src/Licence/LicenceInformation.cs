using System.Text;

namespace GTP.Licence;

/// <summary>
/// Represents a <see cref="LicenceInformation"/> for the user of the application
/// </summary>
public class LicenceInformation
{
    /// <summary>
    /// Gets or sets the licence owner of the application
    /// </summary>
    public string LicenceOwner { get; set; }

    /// <summary>
    /// Gets or sets the product, corresponding to the application title 
    /// </summary>
    public string Product { get; set; }

    /// <summary>
    /// Gets or sets the version, corresponding to the application specification
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// Gets or sets the valid until date of the licence
    /// </summary>
    public DateTime ValidUntil { get; set; }
}
