/*
 * Answers a SELECT on one of the system tables from the connection's metadata. Execute lower-cases
 * the table name and turns the WHERE clause's equalities into a filter keyed by lower-cased column
 * name. It then fetches candidate rows, narrowing the fetch by at most one filter value, and drops
 * every row that fails any non-null filter value. The rows left are wrapped, with a column list
 * built from fixed name arrays, in a MappedDataReader. The only state kept between calls is the
 * connection.
 */
using System;
using MelmeTro;

namespace MelmeTro.Support
{
    /// <summary>
    /// Answers SELECTs on the system tables from the connection's metadata: sys_tables,
    /// sys_views, sys_tablecolumns, sys_sps and sys_procedureparameters. The WHERE clause keeps
    /// the rows whose columns equal the values it gives them (literals or parameters, joined by
    /// AND; anything else in it is ignored).
    /// </summary>
    public class CacheManager
    {
        /// <summary>
        /// A table's column list as columns (Procedure) or as its schema script gave it (Table).
        /// </summary>
        public enum SchemaKind { Procedure, Table }

        public static string ProcedureParametersSysName = "sys_procedureparameters";

        /// <summary>
        /// Column names of the result, in order; a name's position becomes its ordinal in
        /// AddColumns.
        /// </summary>
        private static readonly string[] tableColumns = { SchemaHelper.MetaIdAttr, SchemaHelper.MetaTableNameAttr, SchemaHelper.MetaCatalogNameAttr, SchemaHelper.MetaSchemaNameAttr, SchemaHelper.MetaTypeAttr, SchemaHelper.MetaPropertiesKey };
        private static readonly string[] procedureColumns = { SchemaHelper.MetaProcedureIdAttr, SchemaHelper.MetaProcedureNameAttr, SchemaHelper.MetaProcedureCatalogAttr, SchemaHelper.MetaProcedureSchemaAttr };
        private static readonly string[] parameterColumns = { SchemaHelper.MetaParameterIdAttr, SchemaHelper.ParameterProcedureNameAttr, SchemaHelper.ParameterNameAttr, SchemaHelper.ParameterDataTypeAttr, SchemaHelper.SystemDataTypeAttr, SchemaHelper.ParameterDescriptionAttr, SchemaHelper.ParameterDirectionAttr, SchemaHelper.ParameterOrdinalAttr, SchemaHelper.ParameterScaleAttr };

        private CacheConnection connection;

        public CacheManager(CacheConnection connection)
        {
            this.connection = connection;
        }

        public CommandResult Execute(Statement statement, ItemList<ColumnSpec> parameters)
        {
            SelectQuery select = statement.AsSelectStatement();
            // Lower-cased so that the comparisons below, and the key of the column map, do not
            // depend on how the query spelled the table.
            string table = select.TableAlias.ToLower();
            // Keys are lower-cased column names. A value is null when its placeholder found no
            // parameter, and Matches lets such entries filter nothing.
            AttributeMap filter = new AttributeMap();
            CollectEqualities(select.Where, parameters, filter);
            ItemList<MIRORELItem> rows = new ItemList<MIRORELItem>();
            ItemList<MIRORELItem> columns = new ItemList<MIRORELItem>();
            if (table == SchemaHelper.TablesSysName || table == SchemaHelper.ViewsSysName)
            {
                // The key is lower-cased to match what CollectEqualities stored. sys_tables lists
                // procedures as well as tables, sys_views lists only tables, and both share the
                // same column list.
                string name = (string)filter[SchemaHelper.MetaTableNameAttr.ToLower()];
                if (table == SchemaHelper.TablesSysName)
                    rows.AddRange(connection.GetProceduresOnly(name));
                rows.AddRange(connection.GetTablesOnly(name));
                AddColumns(columns, table, tableColumns, null);
            }
            else if (table == SchemaHelper.TableColumnsSysName)
            {
                // With a table name, only that table's columns are read. Otherwise the names of
                // all procedures and tables are gathered, and each one's columns are read in turn.
                string name = (string)filter[SchemaHelper.TableNameAttr.ToLower()];
                ItemList<string> names = new ItemList<string>();
                if (name != null)
                    names.Add(name);
                else
                {
                    foreach (MIRORELItem item in connection.GetProceduresOnly(null))
                        names.Add(SchemaHelper.GetTableName(item));
                    foreach (MIRORELItem item in connection.GetTablesOnly(null))
                        names.Add(SchemaHelper.GetTableName(item));
                }
                foreach (string tableName in names)
                    rows.AddRange(connection.GetTableItems(tableName));
                AddColumns(columns, table, SchemaHelper.ColumnAttrNames, SchemaHelper.ColumnAttrTypes);
            }
            else if (table == SchemaHelper.ProceduresSysName)
            {
                // Only the procedure name narrows the fetch; the RemoveAll below applies any other
                // equalities.
                rows.AddRange(connection.GetFilteredItems((string)filter[SchemaHelper.MetaProcedureNameAttr.ToLower()]));
                AddColumns(columns, table, procedureColumns, null);
            }
            else if (table == ProcedureParametersSysName)
            {
                // Each procedure that matches the name filter contributes its input parameters,
                // looked up by the procedure's own name attribute.
                foreach (MIRORELItem procedure in connection.GetFilteredItems((string)filter[SchemaHelper.ParameterProcedureNameAttr.ToLower()]))
                    rows.AddRange(connection.GetInputParameters(procedure.GetAttr(SchemaHelper.MetaProcedureNameAttr)));
                AddColumns(columns, table, parameterColumns, null);
            }
            else
                throw new Exception("Unknown system table " + select.TableAlias + ".");
            // The fetch used at most one filter value, so every equality is checked here. For
            // example, with equalities on the table name and on one other column, the fetch reads
            // all of that table's columns and this step keeps those whose other column equals the
            // given value, ignoring case.
            rows.RemoveAll(row => !Matches(row, filter));
            CellKindMap<string, ItemList<MIRORELItem>> tables = new CellKindMap<string, ItemList<MIRORELItem>>();
            // The reader finds the result's columns under the lower-cased table name.
            tables.Put(table, columns);
            return new MappedDataReader(rows, tables, select, connection, null);
        }

        private static void AddColumns(ItemList<MIRORELItem> columns, string table, string[] names, Type[] types)
        {
            // Without types, every column is a string. With types, names[i] is paired with
            // types[i], so both arrays need the same length.
            for (int i = 0; i < names.Length; i++)
                columns.Add(SchemaHelper.CreateColumnItem(table, names[i], i, types == null ? "string" : ParameterLookup.GetTypeName(types[i]), false, true));
        }

        /// <summary>
        /// Puts column (lower-cased) = value for each equality of the WHERE clause under AND.
        /// </summary>
        private static void CollectEqualities(Expression node, ItemList<ColumnSpec> parameters, AttributeMap filter)
        {
            // Only an AND node is walked into; an OR or any other node adds nothing, so its
            // conditions filter nothing. Example: A = @p AND (B = 1 OR C = 2) gives only a, set to
            // the formatted value of @p.
            BinaryExpression logical = node as BinaryExpression;
            ComparisonExpression comparison = node as ComparisonExpression;
            if (logical != null && logical.Operator == LogicOp.And)
            {
                CollectEqualities(logical.Left, parameters, filter);
                CollectEqualities(logical.Right, parameters, filter);
            }
            else if (comparison != null && comparison.Operator == "=" && comparison.Right != null)
            {
                NameToken value = comparison.Right;
                ColumnSpec parameter = value.IsPlaceholder() ? ParameterLookup.Find(parameters, value.Text) : null;
                // A placeholder takes its parameter's value formatted as text, or null when no
                // parameter has that name; any other right-hand token is used as its text. A later
                // equality on the same column overwrites an earlier one.
                filter[comparison.Left.Text.ToLower()] = value.IsPlaceholder() ? (parameter == null ? null : NameValidator.FormatObject(parameter.Value)) : value.Text;
            }
        }

        private static bool Matches(MIRORELItem row, AttributeMap filter)
        {
            // A row passes when each non-null filter value equals its attribute, ignoring case; an
            // empty filter keeps every row.
            foreach (System.Collections.DictionaryEntry entry in filter)
                if (entry.Value != null && !StringUtil.EqualsIgnoreCase(row.GetAttr(FindAttr(row, (string)entry.Key)), (string)entry.Value))
                    return false;
            return true;
        }

        private static string FindAttr(MIRORELItem row, string lowerName)
        {
            // Finds the row's own spelling of the attribute, since filter keys are lower-cased;
            // when none matches, the lower-cased name itself is looked up.
            foreach (string name in row.ListAttrs())
                if (name.ToLower() == lowerName)
                    return name;
            return lowerName;
        }
    }
}
