using System;
using System.Security.Cryptography;
using System.Text;

namespace GTP.Utils
{
    /// <summary>
    /// Hilfsklasse für API-Key-bezogene Operationen
    /// </summary>
    public static class ApiKeyHelper
    {
        /// <summary>
        /// Geheimer Schlüssel für die Verschlüsselung
        /// WICHTIG: Dieser Schlüssel muss identisch mit dem in server/include/api_key_manager.php sein
        /// </summary>
        private const string ENCRYPTION_SECRET = "REPLACE_WITH_32_CHAR_SECRET_KEY!";

        /// <summary>
        /// Verschlüsselt einen Tenant-Namen zu einem API-Key
        /// Diese Methode generiert die gleichen API-Keys wie das PHP-System
        /// </summary>
        /// <param name="tenantName">Der zu verschlüsselnde Tenant-Name</param>
        /// <returns>Der verschlüsselte API-Key</returns>
        /// <exception cref="ArgumentException">Wenn der Tenant-Name leer oder null ist</exception>
        /// <exception cref="InvalidOperationException">Bei Verschlüsselungsfehlern</exception>
        public static string EncryptTenantName(string tenantName)
        {
            if (string.IsNullOrEmpty(tenantName))
            {
                throw new ArgumentException("Tenant-Name darf nicht leer sein", nameof(tenantName));
            }

            try
            {
                using (Aes aes = Aes.Create())
                {
                    byte[] keyBytes = Encoding.UTF8.GetBytes(ENCRYPTION_SECRET);
                    Array.Resize(ref keyBytes, 32);
                    aes.Key = keyBytes;
                    aes.Mode = CipherMode.ECB; // ECB für Kompatibilität mit PHP OpenSSL
                    aes.Padding = PaddingMode.PKCS7;
                    
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        byte[] inputBytes = Encoding.UTF8.GetBytes(tenantName);
                        byte[] encryptedBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
                        return Convert.ToBase64String(encryptedBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Fehler beim Verschlüsseln des Tenant-Namens: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Generiert einen API-Key direkt aus dem Lizenzinhaber (empfohlene Methode)
        /// </summary>
        /// <param name="licenceOwner">Der Lizenzinhaber</param>
        /// <returns>Der verschlüsselte API-Key oder null bei Fehlern</returns>
        public static string? GetApiKeyFromLicence(string licenceOwner)
        {
            if (string.IsNullOrWhiteSpace(licenceOwner))
            {
                return null;
            }
            
            try
            {
                return EncryptTenantName(licenceOwner);
            }
            catch
            {
                return null;
            }
        }
    }
}
