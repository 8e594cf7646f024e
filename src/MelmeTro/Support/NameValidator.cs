using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MelmeTro.Support
{
    /// <summary>
    /// Text, number and path helpers. ToAttributeName turns a column header into an
    /// attribute name.
    /// </summary>
    internal static class NameValidator
    {
        internal static bool IsNullOrEmpty(string s) { return string.IsNullOrEmpty(s); }

        internal static string Format(string format, string[] args) { return string.Format(format, args); }

        internal static string FormatInt(int value) { return value.ToString(CultureInfo.InvariantCulture); }

        internal static string FormatBool(bool value) { return value ? "true" : "false"; }

        internal static string FormatObject(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture); }

        internal static string FormatDouble(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }

        internal static int ParseInt(string s, int def)
        {
            int value;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : def;
        }

        internal static int ParseInt(string s) { return ParseInt(s, 0); }

        internal static bool ParseBool(string s, bool def)
        {
            bool value;
            return bool.TryParse(s == null ? null : s.Trim(), out value) ? value : def;
        }

        internal static string ReplaceAll(string s, string pattern, string replacement) { return Regex.Replace(s, pattern, replacement); }

        internal static string Replace(string s, string find, string replacement) { return s.Replace(find, replacement); }

        /// <summary>
        /// Splits at any of the separator characters.
        /// </summary>
        internal static string[] Split(string s, bool removeEmpty, string separators)
        {
            return s.Split(separators.ToCharArray(), removeEmpty ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
        }

        /// <summary>
        /// Splits at the separator and trims each part.
        /// </summary>
        internal static string[] SplitAndTrim(string s, string separator)
        {
            string[] parts = StringUtil.Split(s, separator);
            for (int k = 0; k < parts.Length; k++)
                parts[k] = parts[k].Trim();
            return parts;
        }

        /// <summary>
        /// An attribute name for a column header: characters other than letters, digits, '_', '-',
        /// '.' and ':' become '_', and a name that does not start with a letter or '_' gets a '_'.
        /// </summary>
        internal static string ToAttributeName(string name)
        {
            StringBuilder result = new StringBuilder(name.Length + 1);
            foreach (char c in name)
                result.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' || c == ':' ? c : '_');
            if (result.Length == 0 || !(char.IsLetter(result[0]) || result[0] == '_'))
                result.Insert(0, '_');
            return result.ToString();
        }

        internal static string GetName(object o) { return o.GetType().Name; }

        internal static string Combine(string a, string b) { return Path.Combine(a, b); }

        // A name without an extension (a stored procedure) names a .mirorel script.
        internal static string GetScriptName(MIRORELContext context, string path) { return Path.GetFileName(path) + (Path.HasExtension(path) ? "" : ".mirorel"); }

        internal static bool IsAbsolutePath(string path) { return Path.IsPathRooted(path); }

        // The folder a path names: the path itself when it is a folder, else the folder of the file.
        internal static string GetDirectoryPath(string path) { return Directory.Exists(path) ? path : Path.GetDirectoryName(path); }

        internal static bool Exists(string path) { return File.Exists(path) || Directory.Exists(path); }

        internal static bool DirectoryExists(string path) { return Directory.Exists(path); }

        internal static string[] GetFiles(string dir, string mask) { return Directory.GetFiles(dir, mask); }

        internal static string ReadAllText(string file) { return File.ReadAllText(file); }
    }

    /// <summary>
    /// A column name that is already a valid attribute name, else null.
    /// </summary>
    internal static class NameResolver
    {
        internal static string GetValidAttributeName(string name) { return NameValidator.ToAttributeName(name) == name ? name : null; }
    }

    internal static class ColumnNameNormalizer
    {
        /// <summary>
        /// Makes the names unique, ignoring case: a repeated name gets the first free number appended.
        /// </summary>
        internal static string[] MakeUnique(string[] names)
        {
            string[] result = new string[names.Length];
            for (int k = 0; k < names.Length; k++)
            {
                string name = names[k];
                for (int suffix = 1; Array.FindIndex(result, 0, k, x => StringUtil.EqualsIgnoreCase(x, name)) >= 0; suffix++)
                    name = names[k] + suffix;
                result[k] = name;
            }
            return result;
        }
    }

    /// <summary>
    /// Decodes text and compares names ignoring case.
    /// </summary>
    internal static class ByteDecoder
    {
        internal static string Decode(byte[] bytes) { return StringUtil.GetEncoding().GetString(bytes); }

        internal static bool EqualsIgnoreCase(string a, string b) { return StringUtil.EqualsIgnoreCase(a, b); }

        internal static bool Matches(string name, string other) { return EqualsIgnoreCase(name, other); }
    }

    internal static class Clock
    {
        /// <summary>
        /// Milliseconds, for measuring spans.
        /// </summary>
        internal static long GetMilliseconds() { return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; }
    }

    /// <summary>
    /// The scope names that scripts read scope items by.
    /// </summary>
    internal static class NameConstants
    {
        internal const string Connection = "connection";
        internal const string Query = "query";
        internal const string Columns = "columns";
    }

    internal static class ErrorCode
    {
        internal const int General = 1;
        internal const int InvalidName = 2;
    }

    internal static class ProfileNames
    {
        internal const string Version = "v1";
        internal const string InfoNamespace = "http://www.feedengine.example/ns?Info/v1";
    }
}
