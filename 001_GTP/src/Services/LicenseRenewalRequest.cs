namespace GTP.Services
{
    /// <summary>
    /// Request object for license renewal submission
    /// </summary>
    public class LicenseRenewalRequest
    {
        /// <summary>
        /// License type: 'yearly' or 'vollversion'
        /// </summary>
        public string LicenseType { get; set; }

        /// <summary>
        /// Name of school/kindergarten/institution (required)
        /// </summary>
        public string Institution { get; set; }

        /// <summary>
        /// First name (required)
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// Last name (required)
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// Email address (required)
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Street & house number (required)
        /// </summary>
        public string Street { get; set; }

        /// <summary>
        /// Postal code - 5 digits (required)
        /// </summary>
        public string ZipCode { get; set; }

        /// <summary>
        /// City (required)
        /// </summary>
        public string City { get; set; }

        /// <summary>
        /// Optional message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Create a license renewal request with trimmed values
        /// </summary>
        public static LicenseRenewalRequest Create(
            string licenseType,
            string institution,
            string firstName,
            string lastName,
            string email,
            string street,
            string zipCode,
            string city,
            string message = null)
        {
            // Null inputs stay null rather than becoming empty. Validation then rejects them as
            // missing required fields.
            return new LicenseRenewalRequest
            {
                LicenseType = licenseType?.Trim(),
                Institution = institution?.Trim(),
                FirstName = firstName?.Trim(),
                LastName = lastName?.Trim(),
                Email = email?.Trim(),
                Street = street?.Trim(),
                ZipCode = zipCode?.Trim(),
                City = city?.Trim(),
                Message = message?.Trim()
            };
        }
    }
}
