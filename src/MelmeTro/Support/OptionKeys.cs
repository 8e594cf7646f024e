/*
 * Holds the names of the operation inputs used as option keys, one static string per option, each
 * written in lowercase.
 */
namespace MelmeTro.Support
{
    /// <summary>
    /// The fields are static but not readonly, so any code inside this assembly can reassign a key.
    /// </summary>
    internal sealed class OptionKeys
    {
        public static string FileKey = "file";
        public static string SheetKey = "sheet";
        public static string QueryKey = "query";
        public static string CriteriaKey = "criteria";
        public static string LimitKey = "limit";
        public static string IgnoreCalcErrorKey = "ignorecalcerror";
        public static string RecalculateKey = "recalculate";
        public static string AllowFormulaKey = "allowformula";
        public static string HeaderLocationKey = "headerlocation";
        public static string LogFileKey = "logfile";
        public static string HeaderNamesKey = "headernames";
        public static string HeaderOnlyKey = "headeronly";
        public static string IncludeCustomNamesKey = "includecustomnames";
        public static string OverwriteKey = "overwrite";
        public static string AutoDiscoverColumnTypeKey = "autodiscovercolumntype";
        public static string EmptyTextModeKey = "emptytextmode";
    }
}
