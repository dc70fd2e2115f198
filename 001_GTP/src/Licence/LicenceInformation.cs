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

/// <summary>
/// <see cref="Exception"/> thrown when the read licence is invalid or not present
/// </summary>
public class InvalidLicenceException : Exception;

/// <summary>
/// Reader class to read and validate the licence key
/// </summary>
public static class LicenceReader
{
    public static LicenceInformation TestLicence(string licenceKey)
    {
        LicenceInformation licence;
        try
        {
            licence = ReadLicense(licenceKey);
        }
        catch (Exception)
        {
            throw new InvalidLicenceException();
        }

        if (!IsValid(licence))
        {
            throw new InvalidLicenceException();
        }

        return licence;
    }
    
    private static bool IsValid(LicenceInformation licenceInformation)
    {
     return licenceInformation.Product == Common.Consts.APP_TITLE &&
            licenceInformation.ValidUntil > DateTime.Now;
    }
    
    
    private static LicenceInformation ReadLicense(string licenceKey)
    {
        var base64Clean = licenceKey.Replace("-", "").Replace("#", "=");

        // Add Base64 padding if necessary
        int mod = base64Clean.Length % 4;
        if (mod != 0)
        {
            base64Clean = base64Clean.PadRight(base64Clean.Length + (4 - mod), '=');
        }

        byte[] decodedBytes;
        try
        {
            decodedBytes = Convert.FromBase64String(base64Clean);
        }
        catch (FormatException)
        {
            throw new InvalidLicenceException();
        }

        // Decode to UTF-8 string
        var decodedString = Encoding.UTF8.GetString(decodedBytes);
        
        // Split into its parts
        var parts = decodedString.Split('-');
        if (parts.Length != 4)
        {
            throw new InvalidLicenceException();
        }

        var dateString = parts[3];
        if (!DateTime.TryParseExact(dateString, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime licenceDate))
        {
            throw new InvalidLicenceException();
        }

        return new LicenceInformation()
        {
            Product = parts[0],
            LicenceOwner = parts[1],
            Version = parts[2],
            ValidUntil = licenceDate
        };

    }

}
