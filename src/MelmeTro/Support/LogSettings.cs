using System;
using System.IO;

namespace MelmeTro.Support
{
    /// <summary>
    /// The provider's log: a message goes to the log file when its level is at most the
    /// verbosity. Location, LogFile and Verbosity keep the location, log file and verbosity of
    /// the connection opened last.
    /// </summary>
    internal static class LogSettings
    {
        public static string Location;
        public static string LogFile;
        public static int Verbosity = 1;
        private static readonly object fileLock = new object();

        public static void Write(string message, int level, string logfile, string location, int verbosity)
        {
            if (string.IsNullOrEmpty(logfile) || level > verbosity)
                return;
            // A relative log file is taken from the location's folder (else the current one).
            if (!Path.IsPathRooted(logfile) && !string.IsNullOrEmpty(location))
                logfile = Path.Combine(NameValidator.GetDirectoryPath(location), logfile);
            lock (fileLock)
                File.AppendAllText(logfile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine);
        }
    }
}
