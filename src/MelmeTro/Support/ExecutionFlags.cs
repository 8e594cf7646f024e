using System.Collections.Generic;

/// <summary>
/// Why a script runs (connect, data, schema, ...), and the engine-wide switches read with the
/// class name.
/// </summary>
public sealed class ExecutionFlags
{
    public static readonly ExecutionFlags Connect = new ExecutionFlags();
    public static readonly ExecutionFlags Data = new ExecutionFlags();
    public static readonly ExecutionFlags Schema = new ExecutionFlags();
    public static readonly ExecutionFlags Info = new ExecutionFlags();
    public static readonly ExecutionFlags Script = new ExecutionFlags();
    public static readonly ExecutionFlags Disconnect = new ExecutionFlags();
    public static readonly ExecutionFlags NONE = new ExecutionFlags();
    /// <summary>
    /// A data request for a table (CommandBuilder): the same as Data.
    /// </summary>
    public static readonly ExecutionFlags INCREMENT = Data;

    /// <summary>
    /// When set, readers take values by column name and skip computed and constant columns.
    /// </summary>
    public static bool ReadByColumnName;

    /// <summary>
    /// Names of the aggregate functions to register, or null for none. The data source computes
    /// them: sys_data hands a select with one to excelQueryRows as its query (SQLite over the sheet),
    /// and the reader takes each value from the row under the column's name.
    /// </summary>
    public static string[] AggregateFunctions = { "COUNT", "SUM", "AVG", "MIN", "MAX" };

    /// <summary>
    /// Optional engine features that are switched on, e.g. "HasDynamicProperty".
    /// </summary>
    public static List<string> Features = new List<string>();

    private ExecutionFlags() { }
}
