namespace MelmeTro
{
    /// <summary>
    /// Reads input values; null or text that is not a value gives false or 0.
    /// </summary>
    public static class MIRORELUtils
    {
        public static bool GetAsBool(string value)
        {
            value = value == null ? "" : value.Trim().ToLower();
            return value == "true" || value == "yes" || value == "1";
        }

        public static long GetAsLong(string value)
        {
            long result;
            return long.TryParse(value, out result) ? result : 0;
        }

        public static int GetAsInt(string value)
        {
            return (int)GetAsLong(value);
        }
    }
}
