namespace MelmeTro
{
    /// <summary>
    /// Reads input values; null or text that is not a value gives false or 0.
    /// </summary>
    public static class MIRORELUtils
    {
        public static bool GetAsBool(string value)
        {
            return value != null && (value.Trim().ToLower() == "true" || value.Trim() == "1" || value.Trim().ToLower() == "yes");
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
