/*
 * Holds two string ciphers, one for values stored locally and one for outgoing values, and derives
 * a per-user key by hashing a fixed key joined with the current user ID. Both ciphers are built
 * once from their seeds when the class is first used.
 */
using System;
using System.Security.Cryptography;
using Dratavo.Extensions;

namespace Dratavo.FenlaLia.Common
{
    public static class CClientLogin
    {
        private static readonly string _curseforgeKey = "<CURSEFORGE_API_KEY>";
        private static readonly string _localEncryptionSeed = "<LOCAL_ENCRYPTION_SEED>";
        private static readonly string _outgoingEncryptionSeed = "<OUTGOING_ENCRYPTION_SEED>";
        private static readonly StringCipher _localCipher = new StringCipher(_localEncryptionSeed);
        private static readonly StringCipher _outgoingCipher = new StringCipher(_outgoingEncryptionSeed);
        
        public static string EncryptLocalString(string value)
        {
            return _localCipher.Encrypt(value);
        }

        public static string EncryptOutgoingString(string value)
        {
            return _outgoingCipher.Encrypt(value);
        }

        /// <summary>
        /// When decryption throws, the input is returned unchanged, so text that is not in the
        /// cipher's format passes through as it is.
        /// </summary>
        public static string DecryptLocalString(string value)
        {
            try
            {
                value = _localCipher.Decrypt(value);
            }
            catch { }

            return value;
        }

        public static string GetCurseforgeKey()
        {
            // The dash-joined user ID makes the hash differ for each user of
            // CServiceProxy.Instance, and the hash bytes are returned as lowercase hex.
            string userKey = _curseforgeKey + "-" + CServiceProxy.Instance.UserID;
            byte[] data = System.Text.Encoding.ASCII.GetBytes(userKey);
            SHA1Managed sha = new SHA1Managed();
            byte[] hash = sha.ComputeHash(data);

            return hash.ToHexString().ToLowerInvariant();
        }
    }
}
