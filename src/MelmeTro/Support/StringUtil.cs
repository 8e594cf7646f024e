/*
 * Wraps common string operations so that comparison ignores case ordinally, end positions are
 * exclusive, splits use a whole separator string, and bytes are always UTF-8.
 */
using System;
using System.Text;

namespace MelmeTro.Support
{
    public static class StringUtil
    {
        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string Substring(string s, int start)
        {
            return s.Substring(start);
        }

        /// <summary>
        /// end is exclusive
        /// </summary>
        public static string Substring(string s, int start, int end)
        {
            // The length is end minus start, so Substring("abcdef", 1, 4) gives "bcd"; an end
            // before start throws.
            return s.Substring(start, end - start);
        }

        public static string[] Split(string s, string separator)
        {
            // Empty parts are kept, so Split("a,,b", ",") gives "a", "" and "b".
            return s.Split(new string[] { separator }, StringSplitOptions.None);
        }

        public static Encoding GetEncoding()
        {
            return Encoding.UTF8;
        }

        public static byte[] GetBytes(string s)
        {
            return GetEncoding().GetBytes(s);
        }
    }
}
