namespace MelmeTro.Support
{
    /// <summary>
    /// A custom item type declared in the engine configuration (EngineConfig.aej): its fields.
    /// </summary>
    internal sealed class ColumnQuery
    {
        public ObjectList aoi = new ObjectList();
    }

    /// <summary>
    /// One field of a custom item type: its name (B) and type name (x).
    /// </summary>
    internal sealed class ColumnInfo
    {
        public string B;
        public string x;
    }
}
