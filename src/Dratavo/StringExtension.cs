namespace Dratavo
{
    public static class StringExtension
    {
        /// <summary>
        /// The 1-based position just past the first match of value, so that
        /// s.Substring(s.EndingIndexOf(value) - 1) is the text after it.
        /// </summary>
        public static int EndingIndexOf(this string s, string value)
        {
            return s.IndexOf(value) + value.Length + 1;
        }
    }
}
