global using ColumnSpec = SqlQueryBuilder.QueryParameter;

namespace SqlQueryBuilder
{
    /// <summary>
    /// The provider's name for a statement parameter (ColumnSpec): name, value and type name.
    /// </summary>
    public partial class QueryParameter
    {
        public QueryParameter(string name, object value) { Name = name; Value = value; }

        public string DataType { get { return TypeName; } set { TypeName = value; } }
    }
}
