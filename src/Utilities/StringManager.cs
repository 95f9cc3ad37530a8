/*
 * Encrypts and decrypts strings with a passphrase. Encryption draws a fresh 16-byte salt, derives
 * the key and IV through CreateAes with PBKDF2 at 10000 iterations, and writes salt, IV and
 * ciphertext as base64 after the marker character. Decryption reads the salt back and derives the
 * same key and IV again. The instance methods wrap the static ones as bool results, and ClearText
 * and DecryptWithMostAdvanced use the built-in transport passphrase.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AutoMate.Utilities.v11
{
    /// <summary>
    /// String encryption: AES-256-CBC with key and IV derived from the passphrase and a random
    /// salt; an encrypted string is "\u0001" + base64(salt + IV + cipher).
    /// </summary>
    public class StringManager
    {
        private const char Marker = '\u0001';
        /// <summary>The built-in transport passphrase of settings and broker secrets.</summary>
        internal const string TransportPassphrase = "AutoMate.Transport.v11";

        public bool IsEncryptedAutoMateString(string value)
        {
            // Checks only the first character; the rest is not validated until decryption.
            return !string.IsNullOrEmpty(value) && value[0] == Marker;
        }

        public bool DecryptAutoMateString(string encrypted, string passphrase, bool mustBeEncrypted, ref string decrypted)
        {
            // Unmarked input is returned as it is, unless the caller requires encryption, in which
            // case the result is false and decrypted is left unchanged.
            if (!IsEncryptedAutoMateString(encrypted))
            {
                if (mustBeEncrypted)
                    return false;
                decrypted = encrypted;
                return true;
            }
            try
            {
                decrypted = DecryptAutoMateString(encrypted, passphrase);
                return true;
            }
            catch (CryptographicException)
            {
                // Bad base64, input that is too short and padding failures all surface as
                // CryptographicException, so they give false here instead of throwing.
                return false;
            }
        }

        public bool EncryptAutoMateString(string plain, string passphrase, out string encrypted)
        {
            encrypted = EncryptAutoMateString(plain, passphrase);
            // Any exception from the static method propagates; otherwise the result is true.
            return true;
        }

        public static string EncryptAutoMateString(string plain, string passphrase)
        {
            // A fresh salt on each call means the same plaintext encrypts to different text every
            // time.
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            using (Aes aes = CreateAes(passphrase, salt))
            using (var output = new MemoryStream())
            {
                output.Write(salt, 0, salt.Length);
                // This is the derived IV; decryption skips these 16 bytes and derives it again
                // from the salt.
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // A null plaintext is encrypted as empty and decrypts to "".
                    byte[] data = Encoding.UTF8.GetBytes(plain ?? string.Empty);
                    crypto.Write(data, 0, data.Length);
                }
                // Byte layout before base64: 0 to 15 salt, 16 to 31 IV, 32 onward ciphertext.
                return Marker + Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>Decrypts; a wrong passphrase or a string that is not encrypted throws.</summary>
        public static string DecryptAutoMateString(string encrypted, string passphrase)
        {
            if (string.IsNullOrEmpty(encrypted) || encrypted[0] != Marker)
                throw new CryptographicException("The string is not encrypted.");
            byte[] all;
            try { all = Convert.FromBase64String(encrypted.Substring(1)); }
            catch (FormatException ex) { throw new CryptographicException(ex.Message); }
            // 48 bytes is 16 of salt, 16 of IV and at least one 16-byte AES block.
            if (all.Length < 48)
                throw new CryptographicException("The encrypted string is too short.");
            byte[] salt = new byte[16];
            Array.Copy(all, salt, 16);
            using (Aes aes = CreateAes(passphrase, salt))
            using (var decryptor = aes.CreateDecryptor())
            {
                // Offset 32 skips the salt and IV; the IV comes from the derivation instead.
                byte[] plain = decryptor.TransformFinalBlock(all, 32, all.Length - 32);
                return Encoding.UTF8.GetString(plain);
            }
        }

        public static string DecryptWithMostAdvanced(string encrypted)
        {
            return DecryptAutoMateString(encrypted, TransportPassphrase);
        }

        /// <summary>Decrypts a value stored with the transport passphrase; plain values pass through.</summary>
        internal static string ClearText(string value)
        {
            // Null and empty values pass through, as does any value without the marker.
            return value != null && value.Length > 0 && value[0] == Marker ? DecryptWithMostAdvanced(value) : value;
        }

        private static Aes CreateAes(string passphrase, byte[] salt)
        {
            // A null passphrase is treated as empty. The first 32 derived bytes become the key and
            // the next 16 the IV, so both sides must take them in this order.
            using (var derive = new Rfc2898DeriveBytes(passphrase ?? string.Empty, salt, 10000))
            {
                Aes aes = Aes.Create();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
                return aes;
            }
        }
    }
}
