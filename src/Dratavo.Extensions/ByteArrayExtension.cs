using System.Security.Cryptography;
using System.Text;

namespace Dratavo.Extensions
{
    public static class ByteArrayExtension
    {
        /// <summary>
        /// Lower-case hex MD5 of the bytes.
        /// </summary>
        public static string ComputeHash(this byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(data).ToHexString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Two upper-case hex digits per byte, no separators.
        /// </summary>
        public static string ToHexString(this byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}
