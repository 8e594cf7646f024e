using System;
using System.IO;
using System.Reflection;

namespace MelmeTro
{
    internal static class StreamExtensions
    {
        /// <summary>
        /// Closes the stream (FileStreamBase, FileReadStream, SafeFileStream).
        /// </summary>
        internal static void Pn(this Stream stream) { stream.Close(); }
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
        public static bool c(string value, string mask)
        {
            if (mask == null)
                return true;
            return value != null && WildcardMatcher.MatchesPattern(value.ToLower(), mask.ToLower());
        }

        public static string W(string value)
        {
            if (value == null)
                return "";
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        public static bool B(string value) { return string.IsNullOrEmpty(value); }

        /// <summary>
        /// The script name of a path: its file name without the extension.
        /// </summary>
        public static string K(string path) { return Path.GetFileNameWithoutExtension(path); }

        public static string n(MIRORELContext ctx, string file) { return File.ReadAllText(ctx.MapPath(file)); }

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

        public static StringList i(string value, string separators) { return Split(value, separators); }
    }

    public class LocalFile
    {
        private string name;

        public LocalFile(string name)
        {
            this.name = name;
        }

        public bool Exists() { return File.Exists(name); }

        public bool PY() { return Exists(); }

        public long PD() { return new FileInfo(name).Length; }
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

        public static string Pc(Exception e) { return GetMessage(e); }
    }
}
