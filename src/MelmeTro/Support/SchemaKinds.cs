global using TableKind = MelmeTro.Support.FetchMode;

namespace MelmeTro.Support
{
    /// <summary>
    /// Which scripts a listing takes (by the methods their headers declare); TableKind.TABLE and
    /// TableKind.VIEW are the same values.
    /// </summary>
    public enum FetchMode { Table, View, Procedure, TABLE = Table, VIEW = View }

    /// <summary>
    /// Where a table's schema comes from (SchemaHelper.GetTableKind): the sys_tablecolumns script
    /// (SYS_CMD), the table's own script (USER_TABLE), or neither (VIRTUAL_TABLE).
    /// </summary>
    public enum TableLocation { VIRTUAL_TABLE, USER_TABLE, SYS_CMD, None = VIRTUAL_TABLE, WebService = USER_TABLE, StoredProcedure = SYS_CMD }

    /// <summary>
    /// A cache column rule: all columns (FULL), the named ones (INC_ONLY), or the named ones
    /// without updates and deletes ("-" in the rule, INC_UD).
    /// </summary>
    public enum RuleAccess { FULL, INC_ONLY, INC_UD }
}
