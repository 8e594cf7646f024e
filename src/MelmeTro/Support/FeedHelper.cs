using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MelmeTro
{
    internal static class StreamExtensions
    {
        /// <summary>
        /// Closes the stream (FileStreamBase, FileReadStream, SafeFileStream).
        /// </summary>
        internal static void CloseStream(this Stream stream) { stream.Close(); }
    }
}

namespace MelmeTro.Support
{
    /// <summary>
    /// Text and file helpers of the operations.
    /// </summary>
    public static class FeedHelper
    {
        /// <summary>
        /// Wildcard match ignoring case; a null mask matches everything, a null value nothing.
        /// </summary>
        public static bool MatchesMask(string value, string mask)
        {
            if (mask == null)
                return true;
            return value != null && WildcardMatcher.MatchesPattern(value.ToLower(), mask.ToLower());
        }

        public static string EscapeXml(string value)
        {
            if (value == null)
                return "";
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        public static string ReadFile(MIRORELContext ctx, string file) { return File.ReadAllText(ctx.MapPath(file)); }

        /// <summary>
        /// The non-empty parts of value between any of the separators (space and comma by default).
        /// </summary>
        public static StringList Split(string value, string separators)
        {
            StringList result = new StringList();
            if (value != null)
                result.AddRange(value.Split((separators ?? " ,").ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
            return result;
        }

        // Hooks for a hosted platform: locally IsHosted() is false, IsInPushMode() is true and
        // Init/InitHosted do nothing.
        public static bool IsInPushMode() { return true; }

        public static bool IsHosted() { return false; }

        public static void Init(MIRORELContext ctx, string[] inputs) { }

        public static void InitHosted(MIRORELContext ctx, string[] inputs) { }

        public static bool IsRegexMatch(string pattern, string text) { return Regex.IsMatch(text, pattern); }

        /// <summary>
        /// True when the glob pattern (* any text, ? one character) matches somewhere in text.
        /// </summary>
        public static bool SearchUsingGlob(string text, string pattern)
        {
            return Regex.IsMatch(text, Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", "."));
        }

        /// <summary>
        /// Pushes one item for a script file (ListFeeds): its title (else its name), description,
        /// url (its path under the root, after the siteurl input when one is given), infourl (the
        /// url with ?@info, which runs as the script's header), dates, file name and, with
        /// listInfo, its info XML.
        /// </summary>
        public static void PushScriptItem(string file, MIRORELContext ctx, bool listInfo)
        {
            ScriptLoader script = new ScriptLoader(file);
            script.Parse();
            OperationDescriptor descriptor = script.Header.GetOperation() ?? new OperationDescriptor(Path.GetFileNameWithoutExtension(file));
            string root = Path.GetFullPath(((ContextAccess)ctx).GetEngineState().Config.RootDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string url = (file.StartsWith(root) ? file.Substring(root.Length) : file).Replace('\\', '/');
            if (!string.IsNullOrEmpty(ctx.GetInput("siteurl")))
                url = ctx.GetInput("siteurl").TrimEnd('/') + "/" + url;
            FileInfo fi = new FileInfo(file);
            MIRORELItem item = ctx.GetOutputItem();
            item.ClearAttrs("*");
            item.SetAttr("title", string.IsNullOrEmpty(descriptor.Title) ? Path.GetFileNameWithoutExtension(file) : descriptor.Title);
            item.SetAttr("description", descriptor.GetDescription());
            item.SetAttr("url", url);
            item.SetAttr("infourl", url + "?@info");
            item.SetAttr("cdate", fi.CreationTimeUtc.ToString("r"));
            item.SetAttr("mdate", fi.LastWriteTimeUtc.ToString("r"));
            item.SetAttr("filename", fi.Name);
            if (listInfo)
                item.SetAttr("infoxml", InfoHelper.ToInfoXml(descriptor));
            ctx.PushItem();
        }
    }

    public class LocalFile
    {
        private string name;

        public LocalFile(string name)
        {
            this.name = name;
        }

        public bool Exists() { return File.Exists(name); }

        public long GetLength() { return new FileInfo(name).Length; }
    }

    public class FileReadStream : FileStream
    {
        public FileReadStream(string name) : base(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
        {
        }
    }

    /// <summary>
    /// A file opened for writing: appended to when append is set, else created or truncated.
    /// </summary>
    public class SafeFileStream : FileStream
    {
        public SafeFileStream(string name, bool append) : base(name, append ? FileMode.Append : FileMode.Create, FileAccess.Write)
        {
        }
    }

    public static class ErrorFormatter
    {
        /// <summary>
        /// The message of an error, or of the error a reflection call wrapped.
        /// </summary>
        public static string GetMessage(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null)
                return GetMessage(e.InnerException);
            return e.Message;
        }
    }
}
