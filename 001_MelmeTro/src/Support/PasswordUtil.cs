namespace MelmeTro.Support
{
    /// <summary>
    /// Substring helpers under the names the archive and matcher code uses (StringUtil does the work).
    /// </summary>
    internal static partial class PasswordUtil
    {
        internal static string MB(string s, int start) { return StringUtil.Substring(s, start); }

        internal static string A(string s, int start, int end) { return StringUtil.Substring(s, start, end); }
    }
}
