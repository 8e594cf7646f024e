namespace MelmeTro.Support
{
    /// <summary>
    /// A custom item type declared in the engine configuration (EngineConfig.aej): its fields.
    /// </summary>
    internal sealed class ColumnQuery
    {
        public ObjectList Fields = new ObjectList();
    }

    /// <summary>
    /// One field of a custom item type: its name and type name.
    /// </summary>
    internal sealed class ColumnInfo
    {
        public string Name;
        public string TypeName;
    }
}
