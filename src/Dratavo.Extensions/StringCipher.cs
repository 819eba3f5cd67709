/*
 * Encrypt packs IV, ciphertext and tag into one buffer and Base64-encodes it; Decrypt reads the
 * same layout back, checking the length and the tag before any decryption. Both use the two keys
 * derived once in the constructor, and ComputeTag signs every byte that comes before the tag.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dratavo.Extensions
{
    /// <summary>
    /// AES-256-CBC keyed from the seed (PBKDF2), with a random IV in front and an HMAC-SHA256 tag
    /// behind, as Base64 text. Decrypt throws on text this cipher did not make. Thread-safe: the
    /// keys are fixed and every call makes its own transforms.
    /// </summary>
    public class StringCipher
    {
        /// <summary>
        /// The salt is fixed, so one seed always yields the same keys and a text stays readable by
        /// any instance built from that seed.
        /// </summary>
        private static readonly byte[] _salt = Encoding.ASCII.GetBytes("Dratavo.StringCipher");
        private const int IvSize = 16;
        private const int TagSize = 32;
        private readonly byte[] _key;
        private readonly byte[] _macKey;

        public StringCipher(string seed)
        {
            // A null seed counts as empty. The bytes are drawn in order: the first 32 become the
            // AES key and the next 32 the HMAC key, so swapping the two calls would change both
            // keys.
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(seed ?? string.Empty, _salt, 1000))
            {
                _key = derive.GetBytes(32);
                _macKey = derive.GetBytes(32);
            }
        }

        public string Encrypt(string plainText)
        {
            byte[] plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                // A fresh IV per call makes two encryptions of the same text differ.
                aes.GenerateIV();
                byte[] cipher;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                // Layout is a 16-byte IV, the ciphertext, then a 32-byte tag; a 5-byte text pads
                // to one 16-byte block, giving 64 bytes.
                byte[] result = new byte[IvSize + cipher.Length + TagSize];
                Buffer.BlockCopy(aes.IV, 0, result, 0, IvSize);
                Buffer.BlockCopy(cipher, 0, result, IvSize, cipher.Length);
                // The tag covers the IV and the ciphertext, so a change to either fails the check
                // in Decrypt.
                Buffer.BlockCopy(ComputeTag(result, IvSize + cipher.Length), 0, result, IvSize + cipher.Length, TagSize);
                return Convert.ToBase64String(result);
            }
        }

        public string Decrypt(string cipherText)
        {
            // Text that is not Base64 throws FormatException here, before the length check.
            byte[] data = Convert.FromBase64String(cipherText);
            int cipherLength = data.Length - IvSize - TagSize;
            // Rejects data too short to hold one block, or whose ciphertext is not a multiple of
            // the 16-byte block; 64 bytes give 16 here.
            if (cipherLength <= 0 || cipherLength % 16 != 0) throw new CryptographicException("Not a StringCipher text.");
            byte[] tag = ComputeTag(data, IvSize + cipherLength);
            int diff = 0;
            // OR-ing the byte differences compares every tag byte wherever a mismatch lies, so the
            // time taken does not reveal its position.
            for (int i = 0; i < TagSize; i++) diff |= tag[i] ^ data[IvSize + cipherLength + i];
            if (diff != 0) throw new CryptographicException("Not a StringCipher text.");
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                byte[] iv = new byte[IvSize];
                Buffer.BlockCopy(data, 0, iv, 0, IvSize);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Decryption runs only after the tag has matched.
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, IvSize, cipherLength));
                }
            }
        }

        private byte[] ComputeTag(byte[] data, int count)
        {
            using (HMACSHA256 hmac = new HMACSHA256(_macKey))
            {
                return hmac.ComputeHash(data, 0, count);
            }
        }
    }
}
