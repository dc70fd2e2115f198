/*
 * Reads a licence key string. It removes dashes, turns the hex into bytes, decrypts them with AES
 * in CBC mode with PKCS7 padding, splits the text on '|', checks the date format and the product
 * name, and returns a LicenceInformation. Any CryptographicException, FormatException or
 * InvalidLicenceException raised along the way reaches the caller as a new
 * InvalidLicenceException.
 */
using GTP.Licence;
using System;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GTP.Utils
{
    public static class LicenceKeyReader
    {
        public const string PRODUCT = "Ganztagsplaner 2.0";
        private const int OwnerFieldLength = 32;
        private const int VersionFieldLength = 10;
        /// <summary>
        /// Owner and version fields can carry trailing spaces of this character, which are trimmed
        /// after parsing.
        /// </summary>
        private const char PadChar = ' ';
        
        // Fixed encryption key
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("0123456789ABCDEF0123456789ABCDEF");
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("ABCDEF0123456789");

        /// <summary>
        /// licenceKey must not be null. Replace would then throw a NullReferenceException, which
        /// the catch filter does not handle.
        /// </summary>
        public static LicenceInformation ReadKey(string licenceKey)
        {
            try
            {
                // Remove dashes and convert hex to bytes
                string hex = licenceKey.Replace("-", "");
                // Each byte needs two hex digits, so a key of odd length, e.g. "ABC", is rejected.
                if (hex.Length % 2 != 0)
                    throw new InvalidLicenceException();

                // Convert.ToByte with base 16 throws FormatException for any non-hex pair, and the
                // catch below turns that into an invalid licence.
                byte[] encryptedBytes = Enumerable.Range(0, hex.Length / 2)
                    .Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16))
                    .ToArray();

                // Decrypt using AES
                byte[] decryptedBytes;
                using (var aes = Aes.Create())
                {
                    aes.Key = Key;
                    aes.IV = IV;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    using var decryptor = aes.CreateDecryptor();
                    // A wrong key, a bad length or bad padding makes this throw
                    // CryptographicException.
                    decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                }

                // Parse the decrypted data
                string decryptedText = Encoding.UTF8.GetString(decryptedBytes);
                // Only 3 or 4 fields are accepted. The count decides which layout is parsed.
                var parts = decryptedText.Split('|');
                // Support both old format (4 parts) and new format (3 parts, without version)
                if (parts.Length != 4 && parts.Length != 3)
                    throw new InvalidLicenceException();

                string product;
                string owner;
                string version;
                string validUntilStr;

                // With four fields, the third is the version. With three, the version is left
                // empty.
                if (parts.Length == 4)
                {
                    // Old format: Product|Owner|Version|ValidUntil
                    product = parts[0];
                    owner = parts[1].TrimEnd(PadChar);
                    version = parts[2].TrimEnd(PadChar);
                    validUntilStr = parts[3];
                }
                else
                {
                    // New format: Product|Owner|ValidUntil
                    product = parts[0];
                    owner = parts[1].TrimEnd(PadChar);
                    version = "";  // Set to empty for compatibility
                    validUntilStr = parts[2];
                }

                // Ensure we're using the exact format
                if (!DateTime.TryParseExact(validUntilStr, "yyyyMMdd", 
                    CultureInfo.InvariantCulture, 
                    DateTimeStyles.None, 
                    out DateTime validUntil))
                    throw new InvalidLicenceException();

                // The product must match PRODUCT exactly, as an ordinal, case-sensitive
                // comparison.
                if (!PRODUCT.Equals(product))
                    throw new InvalidLicenceException();

                return new LicenceInformation()
                {
                    Product = product,
                    LicenceOwner = owner,
                    Version = version,
                    ValidUntil = validUntil,
                };
            }
            catch (Exception ex) when (
                ex is CryptographicException ||
                ex is FormatException ||
                ex is InvalidLicenceException
            )
            {
                // A fresh exception is thrown, so callers only ever see InvalidLicenceException
                // and the original cause and message are dropped.
                throw new InvalidLicenceException();
            }
        }
    }
}
