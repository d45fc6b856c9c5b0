using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElveZo
{
    /// <summary>
    /// Encrypts the paths stored for cloud packs and the offline certificate files. Encrypted text is
    /// Base64 of a random 16-byte salt, a random 16-byte IV and the AES-CBC cipher text, the key being
    /// derived from the password with PBKDF2. Text marked as encrypted starts with "Encrypted - ".
    /// </summary>
    public static class Encryption
    {
        public const string EncryptedPrefix = "Encrypted - ";

        // The password of the calls that give none: the program's own paths.
        private const string DefaultPassword = "ElveZo stored path";

        private const int SaltSize = 16;
        private const int Iterations = 1000;

        public static string Encrypt(string text)
        {
            return Encrypt(text, DefaultPassword);
        }

        public static string Encrypt(string text, string password)
        {
            if (text == null)
                return null;
            byte[] salt = new byte[SaltSize];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            using (Aes aes = CreateAes(password, salt))
            {
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(salt, 0, salt.Length);
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(text);
                        cs.Write(plain, 0, plain.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Encrypts and marks the result, so IsEncrypt recognises it: "Encrypted - …".
        /// </summary>
        public static string EncryptWithEncryptedString(string text)
        {
            if (text == null)
                return null;
            return EncryptedPrefix + Encrypt(text);
        }

        public static bool IsEncrypt(string text)
        {
            return text != null && text.StartsWith(EncryptedPrefix, StringComparison.Ordinal);
        }

        public static string Decrypt(string text)
        {
            return Decrypt(text, DefaultPassword) ?? text;
        }

        /// <summary>
        /// Reads back what Encrypt or EncryptWithEncryptedString wrote, with or without the
        /// "Encrypted - " mark. Text that is not encrypted, or that this password does not open,
        /// gives null; the one-argument overload then hands it back unchanged (a path stored in
        /// plain text stays usable; a path of another account still starts with "Encrypted -").
        /// </summary>
        public static string Decrypt(string text, string password)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            string body = IsEncrypt(text) ? text.Substring(EncryptedPrefix.Length) : text;
            byte[] data;
            try
            {
                data = Convert.FromBase64String(body.Trim());
            }
            catch (FormatException)
            {
                return null;
            }
            // salt + IV + at least one cipher block
            if (data.Length < SaltSize + 32 || (data.Length - SaltSize) % 16 != 0)
                return null;
            try
            {
                byte[] salt = new byte[SaltSize];
                Buffer.BlockCopy(data, 0, salt, 0, SaltSize);
                using (Aes aes = CreateAes(password, salt))
                {
                    byte[] iv = new byte[16];
                    Buffer.BlockCopy(data, SaltSize, iv, 0, 16);
                    aes.IV = iv;
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                    {
                        byte[] plain = dec.TransformFinalBlock(data, SaltSize + 16, data.Length - SaltSize - 16);
                        return new UTF8Encoding(false, true).GetString(plain);
                    }
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// A stable file-name-safe hash of a text (lower-case hex MD5), e.g. for the cached pack art
        /// "&lt;hash&gt;.png".
        /// </summary>
        public static string getHashData(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static Aes CreateAes(string password, byte[] salt)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password ?? "", salt, Iterations))
                aes.Key = kdf.GetBytes(32);
            return aes;
        }
    }

    /// <summary>
    /// Reads the key of a device licence file. The key is encrypted with the vendor's RSA key pair,
    /// whose private half is not part of this code: no key is decrypted, so no device licence passes.
    /// </summary>
    public static class RSACrypto
    {
        public static string Decrypt(string encryptedKey)
        {
            if (string.IsNullOrEmpty(encryptedKey))
                throw new CryptographicException("RSACrypto.Decrypt: empty licence key");
            // Throws FormatException for a key that is not Base64.
            byte[] data = Convert.FromBase64String(encryptedKey.Trim());
            throw new CryptographicException(string.Format("RSACrypto.Decrypt: no private key to open a {0}-byte licence key", data.Length));
        }
    }
}
