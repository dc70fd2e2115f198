/*
 * Derives a 32-byte AES key from the email and code joined by "|" with PBKDF2-SHA256 and a fresh
 * random salt, encrypts under AES-GCM with a random nonce, and packs salt, nonce, ciphertext and
 * tag into one array. Separately, it hashes the email with its own random salt and returns that
 * hash and salt as Base64 next to the blob. Encrypt does not normalize its input, so callers run
 * the address through NormalizeEmail first; otherwise differently cased or padded spellings give
 * different keys and hashes.
 */
using System.Security.Cryptography;
using System.Text;

namespace GTP.Services
{
    /// <summary>
    /// Encrypts documents for recipients identified by email address and a code.
    /// The document is encrypted with AES-256-GCM, keyed by
    /// PBKDF2-SHA256(recipientEmail | code, salt, 210 000 iterations).
    /// A salted SHA-256 hash of the email address is returned alongside the blob.
    ///
    /// Blob layout: [16 byte PBKDF2 salt][12 byte nonce][N byte ciphertext][16 byte GCM tag].
    /// </summary>
    public static class DocumentEncryptionService
    {
        public const int Pbkdf2Iterations = 210_000;
        public const int KdfSaltSize = 16;
        public const int NonceSize = 12;
        public const int TagSize = 16;
        public const int KeySize = 32;
        public const int EmailHashSaltSize = 16;

        public static string NormalizeEmail(string email)
            => email?.Trim().ToLowerInvariant();

        public static DocumentEncryptionResult Encrypt(byte[] plaintext, string normalizedEmail, string code)
        {
            if (plaintext == null || plaintext.Length == 0)
                throw new ArgumentException("Klartext darf nicht leer sein.", nameof(plaintext));
            if (string.IsNullOrEmpty(normalizedEmail))
                throw new ArgumentException("E-Mail-Adresse fehlt.", nameof(normalizedEmail));
            if (string.IsNullOrEmpty(code))
                throw new ArgumentException("Online-Code fehlt.", nameof(code));

            var kdfSalt = RandomNumberGenerator.GetBytes(KdfSaltSize);
            // The salt is new on every call, so the same email and code give a different key each
            // time; whoever decrypts must read the salt back from the first 16 bytes of the blob.
            var key = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(normalizedEmail + "|" + code),
                kdfSalt,
                Pbkdf2Iterations,
                HashAlgorithmName.SHA256,
                KeySize);

            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            // GCM output is exactly as long as the input; the 16-byte authentication tag is
            // written to a separate buffer.
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[TagSize];
            using (var aesGcm = new AesGcm(key, TagSize))
            {
                aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
            }

            // Example: a 100-byte plaintext gives 16+12+100+16 = 144 bytes, with salt at 0, nonce
            // at 16, ciphertext at 28 and tag at 128.
            var encryptedBytes = new byte[KdfSaltSize + NonceSize + ciphertext.Length + TagSize];
            Buffer.BlockCopy(kdfSalt, 0, encryptedBytes, 0, KdfSaltSize);
            Buffer.BlockCopy(nonce, 0, encryptedBytes, KdfSaltSize, NonceSize);
            Buffer.BlockCopy(ciphertext, 0, encryptedBytes, KdfSaltSize + NonceSize, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, encryptedBytes, KdfSaltSize + NonceSize + ciphertext.Length, TagSize);

            // This salt is independent of the KDF salt; the hash input is salt followed by the
            // UTF-8 email bytes.
            var emailHashSalt = RandomNumberGenerator.GetBytes(EmailHashSaltSize);
            var emailBytes = Encoding.UTF8.GetBytes(normalizedEmail);
            var combined = new byte[emailHashSalt.Length + emailBytes.Length];
            Buffer.BlockCopy(emailHashSalt, 0, combined, 0, emailHashSalt.Length);
            Buffer.BlockCopy(emailBytes, 0, combined, emailHashSalt.Length, emailBytes.Length);
            var emailHash = SHA256.HashData(combined);

            // The derived key is not returned; only the blob and the two Base64 strings leave the
            // method.
            return new DocumentEncryptionResult
            {
                EncryptedBytes = encryptedBytes,
                EmailHashSalt = Convert.ToBase64String(emailHashSalt),
                EmailHash = Convert.ToBase64String(emailHash),
            };
        }
    }
}
