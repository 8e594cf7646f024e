namespace MelmeTro.Support
{
    /// <summary>
    /// The scripts embedded in the assembly, by upper-case file name.
    /// </summary>
    internal static class ConfigLookup
    {
        // No scripts are embedded: the provider's sys_ scripts ship as plain files in the folder Location points at.
        public static string GetResource(string name) { return null; }

        public static string[] GetResourceNames() { return new string[0]; }
    }
}
