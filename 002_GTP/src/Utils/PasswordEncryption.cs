using System.Security.Cryptography;
using System.Text;

namespace GTP.Utils
{
    /// <summary>
    /// Encrypts the SMTP and data-access passwords that Configuration keeps at rest (gtp-settings.json
    /// and the AppSettings row of the database). AES-256-CBC with a fresh IV per value; the stored text
    /// is "enc:" + Base64(IV + cipher text).
    /// </summary>
    public static class PasswordEncryption
    {
        private const string Prefix = "enc:";

        /// <summary>
        /// Derived from the program's own passphrase, not from the machine: the SMTP settings travel
        /// through the shared database, so every workstation must read the same stored value.
        /// </summary>
        private static readonly byte[] Key = Rfc2898DeriveBytes.Pbkdf2(
            "Ganztagsplaner/Passwortablage",
            Encoding.UTF8.GetBytes("GTP.Utils.PasswordEncryption"),
            100_000,
            HashAlgorithmName.SHA256,
            32);

        /// <summary>
        /// An empty or null password is stored as an empty string.
        /// </summary>
        public static string EncryptPassword(string? password)
        {
            if (string.IsNullOrEmpty(password))
                return string.Empty;

            using var aes = Aes.Create();
            aes.Key = Key;
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(password), aes.IV);
            return Prefix + Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        /// <summary>
        /// Text without the "enc:" prefix was written by hand (or before encryption) and is returned as
        /// it is; a stored value that cannot be decrypted gives an empty password.
        /// </summary>
        public static string DecryptPassword(string? storedPassword)
        {
            if (string.IsNullOrEmpty(storedPassword))
                return string.Empty;
            if (!storedPassword.StartsWith(Prefix, StringComparison.Ordinal))
                return storedPassword;

            try
            {
                var data = Convert.FromBase64String(storedPassword.Substring(Prefix.Length));
                using var aes = Aes.Create();
                aes.Key = Key;
                var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                return string.Empty;
            }
        }
    }
}
