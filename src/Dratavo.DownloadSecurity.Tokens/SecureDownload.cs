using System;
using System.Globalization;
using System.Text;
using Dratavo.Extensions;

namespace Dratavo.DownloadSecurity.Tokens
{
    public static class SecureDownload
    {
        /// <summary>
        /// baseUrl with "?id=&lt;addOnId&gt;&amp;t=&lt;UTC ticks of date&gt;&amp;h=&lt;MD5 hex of "baseUrl|id|ticks"&gt;".
        /// The file host recomputes the link with this method and refuses a wrong or stale one.
        /// </summary>
        public static string GetDownloadLink(string baseUrl, int addOnId, DateTime date)
        {
            string ticks = date.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            string id = addOnId.ToString(CultureInfo.InvariantCulture);
            string hash = Encoding.UTF8.GetBytes(baseUrl + "|" + id + "|" + ticks).ComputeHash();
            return baseUrl + (baseUrl.Contains("?") ? "&" : "?") + "id=" + id + "&t=" + ticks + "&h=" + hash;
        }
    }
}
