using System;
using System.Globalization;
using System.Text;
using Dratavo.Extensions;

namespace Dratavo.DownloadSecurity.Tokens
{
    public static class ThrottlingToken
    {
        /// <summary>
        /// MD5 hex of "value|UTC ticks of date": the throttling class bound to the token's time.
        /// </summary>
        public static string GetHashCode(int value, DateTime date)
        {
            return Encoding.UTF8.GetBytes(value.ToString(CultureInfo.InvariantCulture) + "|"
                + date.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)).ComputeHash();
        }
    }
}
