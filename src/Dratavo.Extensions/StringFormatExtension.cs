/*
 * Formats with the invariant culture, so numbers and dates ignore the user's locale.
 */
using System.Globalization;

namespace Dratavo.Extensions
{
    public static class StringFormatExtension
    {
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
