namespace MelmeTro
{
    /// <summary>
    /// Reads input values. GetAsBool gives false for null or other text; GetAsLong and GetAsInt
    /// throw on null or text that is not a number, and callers catch that to use their default.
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
            return long.Parse(value);
        }

        public static int GetAsInt(string value)
        {
            return (int)GetAsLong(value);
        }
    }
}
