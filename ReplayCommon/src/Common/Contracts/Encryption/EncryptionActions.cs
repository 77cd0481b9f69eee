using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Replay.Common.Contracts.Encryption
{
    /// <summary>
    /// Passphrase encryption of small secrets (encryption keys, a repository's Core security key,
    /// a passphrase unlocked for a while) and the hash that names an encryption key.
    /// </summary>
    /// <remarks>
    /// Encrypt gives a Base64 text: a random salt, a random IV, the AES-256-CBC cipher text and an
    /// HMAC-SHA256 over all of these. The AES and HMAC keys are drawn from the passphrase and the salt
    /// by PBKDF2. Decrypt checks the HMAC before decrypting, so a wrong passphrase always throws
    /// CryptographicException, which is what callers take as "invalid passphrase".
    /// </remarks>
    public static class EncryptionActions
    {
        private const int SaltLength = 16;
        private const int IvLength = 16;
        private const int KeyLength = 32;
        private const int MacLength = 32;
        private const int Iterations = 10000;

        /// <summary>Encrypts data with a passphrase; the result is Base64.</summary>
        public static string Encrypt(byte[] data, string passphrase)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (passphrase == null)
            {
                throw new ArgumentNullException(nameof(passphrase));
            }

            var salt = RandomBytes(SaltLength);
            var iv = RandomBytes(IvLength);
            DeriveKeys(passphrase, salt, out var encryptionKey, out var macKey);

            byte[] cipherText;
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var encryptor = aes.CreateEncryptor(encryptionKey, iv))
                {
                    cipherText = encryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }

            var body = salt.Concat(iv).Concat(cipherText).ToArray();
            byte[] mac;
            using (var hmac = new HMACSHA256(macKey))
            {
                mac = hmac.ComputeHash(body);
            }

            return Convert.ToBase64String(body.Concat(mac).ToArray());
        }

        /// <summary>Decrypts what Encrypt gave.</summary>
        /// <exception cref="CryptographicException">The passphrase is wrong or the data was altered or is not encrypted data.</exception>
        public static byte[] Decrypt(string encryptedData, string passphrase)
        {
            if (encryptedData == null)
            {
                throw new ArgumentNullException(nameof(encryptedData));
            }

            if (passphrase == null)
            {
                throw new ArgumentNullException(nameof(passphrase));
            }

            byte[] all;
            try
            {
                all = Convert.FromBase64String(encryptedData);
            }
            catch (FormatException ex)
            {
                throw new CryptographicException("The encrypted data is not valid.", ex);
            }

            if (all.Length < SaltLength + IvLength + MacLength + 16)
            {
                throw new CryptographicException("The encrypted data is not valid.");
            }

            var bodyLength = all.Length - MacLength;
            var salt = all.Take(SaltLength).ToArray();
            var iv = all.Skip(SaltLength).Take(IvLength).ToArray();
            DeriveKeys(passphrase, salt, out var encryptionKey, out var macKey);

            byte[] expectedMac;
            using (var hmac = new HMACSHA256(macKey))
            {
                expectedMac = hmac.ComputeHash(all, 0, bodyLength);
            }

            var difference = 0;
            for (var i = 0; i < MacLength; i++)
            {
                difference |= expectedMac[i] ^ all[bodyLength + i];
            }

            if (difference != 0)
            {
                throw new CryptographicException("The passphrase is not valid.");
            }

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var decryptor = aes.CreateDecryptor(encryptionKey, iv))
                {
                    var offset = SaltLength + IvLength;
                    return decryptor.TransformFinalBlock(all, offset, bodyLength - offset);
                }
            }
        }

        /// <summary>
        /// The id of an encryption key: the first 16 bytes of the key's SHA-256, written as a Guid
        /// ("D" format). The same key always gives the same id.
        /// </summary>
        public static string GenerateHash(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(data);
                return new Guid(hash.Take(16).ToArray()).ToString("D", CultureInfo.InvariantCulture);
            }
        }

        private static void DeriveKeys(string passphrase, byte[] salt, out byte[] encryptionKey, out byte[] macKey)
        {
            using (var derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(passphrase), salt, Iterations))
            {
                encryptionKey = derive.GetBytes(KeyLength);
                macKey = derive.GetBytes(MacLength);
            }
        }

        private static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            return bytes;
        }
    }
}
