/*
 * Serves query results held as MIRORELItem records through the DataReader interface. It describes
 * the output columns in a DataTable schema that it either receives or builds itself. When it
 * builds the schema, it groups the query's column aliases, then resolves each alias to a computed
 * formula, a constant or a real table column, and rejects a query that names an unknown column.
 * ReadNext walks the records by position and asks the connection for the next batch when
 * PendingBuffer is set. ReadValue uses the schema row at the requested index to choose which
 * record attribute to read and how to convert it.
 */
using System;
using MelmeTro;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace MelmeTro.Support
{
    internal class MappedDataReader : DataReader
    {
        /// <summary>
        /// The current batch of records. ReadNext may replace it with the next batch from the
        /// connection, and Close sets it to null.
        /// </summary>
        private List<MIRORELItem> items;
        /// <summary>
        /// Uppercased base names of every column added to the schema, checked when the query's
        /// columns are validated.
        /// </summary>
        private List<string> columnNames = new List<string>();
        /// <summary>
        /// The aliases of each selected column, keyed by the uppercased column name. A name
        /// selected twice gets two aliases and so two schema rows.
        /// </summary>
        private Dictionary<string, List<string>> columnAliases = new Dictionary<string, List<string>>();
        private DataTable schemaTable;
        private CacheConnection connection;
        internal SelectQuery definition;
        /// <summary>
        /// Maps a lowercased output column name to its table-qualified source, such as "p.Name". It
        /// also records which names GetUniqueName has already taken.
        /// </summary>
        private Dictionary<string, string> aliasMap = new Dictionary<string, string>();
        /// <summary>
        /// Index into items. It starts at -1, so the first ReadNext moves to record 0.
        /// </summary>
        private int position = -1;
        /// <summary>
        /// Counts ReadNext calls across all batches and is never reset, unlike position.
        /// </summary>
        private int rowCount = 0;
        /// <summary>
        /// The next ordinal AddColumnRow assigns to a schema row. It is reset to 0 once the schema
        /// is built.
        /// </summary>
        private int ordinal = 0;
        private string culture = "";

        /// <summary>
        /// Returns name unchanged if its lowercase form is free in aliasMap. Otherwise it appends
        /// 1, 2 and so on until the name is free, so a second and third "Id" become "Id1" and
        /// "Id2". The check ignores case, so "ID" after "Id" becomes "ID1". The chosen name is
        /// registered with its source so later calls skip it.
        /// </summary>
        private string GetUniqueName(string name, string source)
        {
            string candidate = name;
            int suffix = 1;
            while (aliasMap.ContainsKey(candidate.ToLowerInvariant()))
            {
                candidate = string.Concat(name, suffix);
                suffix++;
            }
            aliasMap[candidate.ToLowerInvariant()] = source;
            return candidate;
        }

        public MappedDataReader(List<MIRORELItem> records, CellKindMap<string, ItemList<MIRORELItem>> tables, SelectQuery query, CacheConnection cacheConnection, MIRORELItem table)
        {
            items = records;
            definition = query;
            connection = cacheConnection;
            // Culture and aliases must be set before the schema is built. BuildSchemaTable
            // iterates columnAliases, and AddColumnRow converts attribute text with this culture.
            culture = cacheConnection.GetOption(CacheConnection.CultureOption);
            CollectColumnAliases();
            // With no table map, a one-entry map is built from the expanded wildcard columns,
            // keyed by the query's lowercased table alias. Here records must be an
            // ItemList<MIRORELItem> at run time, or the cast throws InvalidCastException.
            if (tables == null || tables.Count == 0)
            {
                ItemList<MIRORELItem> columns = SchemaHelper.ExpandWildcardColumns((ItemList<MIRORELItem>)records, table, query);
                tables = new CellKindMap<string, ItemList<MIRORELItem>>();
                tables.Put(query.TableAlias.ToLowerInvariant(), columns);
            }
            schemaTable = BuildSchemaTable(tables, query);
        }

        /// <summary>
        /// Takes a schema that is already built, so no alias resolution or column validation runs
        /// and aliasMap stays empty. ReadValue then reads each column through its schema row's base
        /// column name.
        /// </summary>
        public MappedDataReader(List<MIRORELItem> records, DataTable dataTable, SelectQuery query, CacheConnection cacheConnection)
        {
            items = records;
            definition = query;
            connection = cacheConnection;
            culture = cacheConnection.GetOption(CacheConnection.CultureOption);
            CollectColumnAliases();
            schemaTable = dataTable;
        }

        public override DataTable GetSchemaTable()
        {
            return schemaTable;
        }

        private void CollectColumnAliases()
        {
            // A query that selects only a wildcard leaves columnAliases empty.
            if (SchemaHelper.HasWildcardOnly(definition))
            {
                return;
            }
            for (int index = 0; index < definition.Columns.Count; index++)
            {
                QueryColumn column = definition.Columns[index];
                List<string> aliases;
                // Aliases are grouped by uppercased name, so "SELECT Name AS a, NAME AS b" gives
                // the key "NAME" holding ["a", "b"].
                if (!columnAliases.TryGetValue(column.name.ToUpper(), out aliases))
                {
                    columnAliases.Add(column.name.ToUpper(), new List<string>(new string[] { column.alias }));
                }
                else
                {
                    aliases.Add(column.alias);
                }
            }
        }

        private void AddColumnRow(string name, string baseName, DataTable table, MIRORELItem item)
        {
            // The base name is recorded once, in upper case, for the validation at the end of
            // BuildSchemaTable.
            if (!columnNames.Contains(baseName.ToUpper()))
            {
                columnNames.Add(baseName.ToUpper());
            }
            DataRow row = table.NewRow();
            foreach (DataColumn dataColumn in table.Columns)
            {
                string columnName = dataColumn.ColumnName;
                // ColumnNameAttr and RowIdAttr both receive the output name, and the two ordinal
                // attributes receive the 0-based ordinal.
                if (columnName.Equals(SchemaHelper.ColumnNameAttr) || columnName.Equals(SchemaHelper.RowIdAttr))
                {
                    row[columnName] = name;
                }
                else if (columnName.Equals(SchemaHelper.OrdinalAttr) || columnName.Equals(SchemaHelper.ColumnOrdinalAttr))
                {
                    row[columnName] = ordinal;
                }
                else if (!columnName.Equals(SchemaHelper.OrdinalPositionKey))
                {
                    // Every other schema attribute is the item's attribute text, converted to that
                    // schema column's type with the reader's culture.
                    row[columnName] = ParameterLookup.ConvertText(item.GetAttr(columnName), dataColumn.DataType, culture);
                }
                else
                {
                    // OrdinalPositionKey is 1-based, so the first column gets 1 while its ordinal
                    // is 0.
                    row[columnName] = ordinal + 1;
                }
            }
            // RowIdAttr is the primary key and holds the output name, so a second row with the
            // same output name makes Rows.Add throw a ConstraintException.
            table.Rows.Add(row);
            ordinal++;
        }

        private DataTable BuildSchemaTable(CellKindMap<string, ItemList<MIRORELItem>> tables, SelectQuery query)
        {
            MIRORELItem column;
            DataTable table = new DataTable();
            // Each schema column name takes the type at the same index in ColumnAttrTypes.
            for (int index = 0; index < SchemaHelper.ColumnAttrNames.Length; index++)
            {
                DataColumn dataColumn = new DataColumn(SchemaHelper.ColumnAttrNames[index], SchemaHelper.ColumnAttrTypes[index]);
                table.Columns.Add(dataColumn);
            }
            // Keying rows by RowIdAttr keeps output names unique within the schema.
            table.PrimaryKey = new DataColumn[] { table.Columns[SchemaHelper.RowIdAttr] };
            // With an explicit column list, each alias is tried as a computed formula, then as a
            // constant token, then as a real table column. The first that matches adds the row,
            // and the loop moves to the next alias.
            if (query.Columns.Count != 1 || !query.Columns[0].name.Equals("*"))
            {
                foreach (string columnKey in columnAliases.Keys)
                {
                    List<string> aliases = columnAliases[columnKey.ToUpper()];
                    foreach (string alias in aliases)
                    {
                        ComputedColumn computed = null;
                        if (connection != null)
                        {
                            computed = connection.GetComputedColumn(alias);
                        }
                        // A formula column takes its type from the formatter's return type and is
                        // marked as neither key nor read-only.
                        if (computed != null)
                        {
                            BaseFormatter formatter = computed.GetFormatter();
                            MIRORELItem formulaItem = SchemaHelper.CreateDescribedColumnItem(query.TableAlias, columnKey, ordinal, formatter.ReturnType, false, false, string.Concat("This column is automatically generated and maps to the formula ", formatter.Name));
                            this.AddColumnRow(alias, columnKey, table, formulaItem);
                            continue;
                        }
                        NameToken token = null;
                        if (connection != null)
                        {
                            token = connection.GetConstantToken(alias);
                        }
                        if (token != null)
                        {
                            // A number constant that parses as int is typed "int", such as 42.
                            // Values such as 4.5, or numbers too large for int, are typed
                            // "double". Boolean tokens become "bool", and any other kind stays
                            // "string".
                            string typeName = "string";
                            if (token.Kind == TokenKind.Number)
                            {
                                int number;
                                if (int.TryParse(token.Text, out number))
                                {
                                    typeName = "int";
                                }
                                else
                                {
                                    typeName = "double";
                                }
                            }
                            else if (token.Kind == TokenKind.Boolean)
                            {
                                typeName = "bool";
                            }
                            MIRORELItem constantItem = SchemaHelper.CreateDescribedColumnItem(query.TableAlias, columnKey, ordinal, typeName, false, false, "This column ia automatically generated and maps to a constant.");
                            this.AddColumnRow(alias, columnKey, table, constantItem);
                            continue;
                        }
                        // With query tables present, every table in the map is searched for a
                        // column whose alias-qualified name equals the key. For example, the key
                        // "P.NAME" matches table "person" aliased "p" that has a column "Name".
                        if (query.Tables != null && query.Tables.Size() >= 1)
                        {
                            foreach (DictionaryEntry entry in tables)
                            {
                                string tableName = (string)entry.Key;
                                string tableAlias = tableName;
                                ItemList<MIRORELItem> tableColumns = (ItemList<MIRORELItem>)entry.Value;
                                // The alias comes from query.Properties entries whose key equals
                                // the table name ignoring case and whose value is non-empty. If
                                // several match, the last wins. If none match, the table name
                                // itself is the qualifier.
                                foreach (DictionaryEntry aliasEntry in query.Properties)
                                {
                                    if (((string)aliasEntry.Key).Equals(tableName, StringComparison.InvariantCultureIgnoreCase) && aliasEntry.Value != null && !((string)aliasEntry.Value).Equals(""))
                                    {
                                        tableAlias = (string)aliasEntry.Value;
                                    }
                                }
                                for (int index = 0; index < tableColumns.Count; index++)
                                {
                                    // Each candidate is wrapped in a new persistent ColumnItem
                                    // built from the table entry before its name is compared.
                                    column = new ColumnItem(ItemCopy.CreateCopy(((ColumnItem)tableColumns[index]).Unwrap(), false));
                                    ((ColumnItem)column).SetPersistent(true);
                                    string baseName = column.GetAttr(SchemaHelper.ColumnNameAttr);
                                    if (string.Compare(string.Concat(tableAlias, ".", baseName), columnKey, true) == 0)
                                    {
                                        // Recording the qualified source lets ReadValue read the
                                        // attribute "p.Name" for this alias. The schema row shows
                                        // the alias as its column name and keeps the real column
                                        // and table as base values. The break only ends the search
                                        // of this table, so the remaining tables are still
                                        // searched.
                                        aliasMap[alias.ToLowerInvariant()] = string.Concat(tableAlias, ".", baseName);
                                        column.SetAttr(SchemaHelper.ColumnNameAttr, alias);
                                        column.SetAttr(SchemaHelper.BaseColumnNameAttr, baseName);
                                        column.SetAttr(SchemaHelper.BaseTableNameAttr, tableName);
                                        this.AddColumnRow(alias, baseName, table, column);
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without query tables, only the list under the lowercased query alias
                            // is searched, matching the column name to the key ignoring case. The
                            // key becomes the row's base name.
                            List<MIRORELItem> columns = tables.Get(query.TableAlias.ToLowerInvariant());
                            for (int index = 0; index < columns.Count; index++)
                            {
                                column = columns[index];
                                if (string.Compare(column.GetAttr(SchemaHelper.ColumnNameAttr), columnKey, true) == 0)
                                {
                                    column = columns[index];
                                    this.AddColumnRow(alias, columnKey, table, column);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // With a wildcard in a join, every column of every table is listed under a unique
                // output name. Two tables that both have "Id" yield "Id" and "Id1", each mapped to
                // its qualified source.
                if (query.Tables != null && query.Tables.Size() >= 1)
                {
                    foreach (DictionaryEntry entry in tables)
                    {
                        string tableName = (string)entry.Key;
                        string tableAlias = tableName;
                        ItemList<MIRORELItem> tableColumns = (ItemList<MIRORELItem>)entry.Value;
                        foreach (DictionaryEntry aliasEntry in query.Properties)
                        {
                            if (((string)aliasEntry.Key).Equals(tableName, StringComparison.InvariantCultureIgnoreCase) && aliasEntry.Value != null && !((string)aliasEntry.Value).Equals(""))
                            {
                                tableAlias = (string)aliasEntry.Value;
                            }
                        }
                        for (int index = 0; index < tableColumns.Count; index++)
                        {
                            column = new ColumnItem(ItemCopy.CreateCopy(((ColumnItem)tableColumns[index]).Unwrap(), false));
                            ((ColumnItem)column).SetPersistent(true);
                            string baseName = column.GetAttr(SchemaHelper.ColumnNameAttr);
                            string uniqueName = this.GetUniqueName(baseName, string.Concat(tableAlias, ".", baseName));
                            column.SetAttr(SchemaHelper.ColumnNameAttr, uniqueName);
                            column.SetAttr(SchemaHelper.BaseColumnNameAttr, baseName);
                            column.SetAttr(SchemaHelper.BaseTableNameAttr, tableName);
                            this.AddColumnRow(uniqueName, baseName, table, column);
                        }
                    }
                }
                else
                {
                    // With a wildcard on a single table, its columns are listed as they are, using
                    // the column's own name as both output and base name.
                    List<MIRORELItem> columns = tables.Get(query.TableAlias.ToLowerInvariant());
                    foreach (MIRORELItem item in columns)
                    {
                        this.AddColumnRow(item.GetAttr(SchemaHelper.ColumnNameAttr), item.GetAttr(SchemaHelper.ColumnNameAttr), table, item);
                    }
                }
            }
            // Each selected column, stripped of any qualifier up to the first dot, is compared in
            // upper case against the base names collected by AddColumnRow. For example, "p.Email"
            // with no Email column throws a 400 error saying column "p.Email" doesn't exist.
            using (ItemEnumerator<QueryColumn> enumerator = query.Columns.GetItemEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    QueryColumn queryColumn = enumerator.Current;
                    string name = (queryColumn.name.IndexOf(".") == -1 ? queryColumn.name : queryColumn.name.Substring(queryColumn.name.IndexOf(".") + 1));
                    if (!columnNames.Contains(name.ToUpper()) && !name.Equals("*"))
                    {
                        throw DataErrors.CreateErrorWithDetail(400, string.Concat("Column \"", queryColumn.name, "\" doesn't exist."));
                    }
                }
            }
            // Resetting ordinal means any later AddColumnRow call numbers from 0 again.
            ordinal = 0;
            return table;
        }
        public override bool HasCurrentRow()
        {
            bool hasRow;
            // True only while position indexes a record of the current batch. It is false before
            // the first ReadNext, past the end, and after Close.
            if (items == null)
            {
                hasRow = false;
            }
            else if (position < 0)
            {
                hasRow = false;
            }
            else if (position >= items.Count)
            {
                hasRow = false;
            }
            else
            {
                hasRow = true;
            }
            return hasRow;
        }

        public override bool ReadNext()
        {
            bool hasRow;
            if (items == null)
            {
                hasRow = false;
            }
            else
            {
                // Position keeps advancing past the end, so repeated calls after the last record
                // keep returning false, and rowCount grows on every call.
                position++;
                rowCount++;
                // When the current batch runs out and PendingBuffer is set, the next batch is loaded and
                // reading restarts at its first record.
                if (position >= items.Count && PendingBuffer != null)
                {
                    items = connection.LoadCachedRecords(this);
                    position = 0;
                }
                // If the newly loaded batch is empty, this returns false at once.
                hasRow = position < items.Count;
            }
            return hasRow;
        }

        public override void Close()
        {
            // Clearing items makes HasCurrentRow and ReadNext return false from now on.
            items = null;
            schemaTable = null;
            position = -1;
        }

        public override object ReadValue(int index)
        {
            object result = null;
            string baseName = "";
            string columnName = "";
            string typeName = "string";
            // index selects a schema row, not a record field. The value is taken from the record
            // at position, so a successful ReadNext must come first.
            DataRow row = schemaTable.Rows[index];
            baseName = row["basecolumnname"] as string;
            columnName = row["columnname"] as string;
            if (string.IsNullOrEmpty(baseName))
            {
                baseName = "";
            }
            if (string.IsNullOrEmpty(columnName))
            {
                columnName = "";
            }
            columnName = columnName.ToLowerInvariant();
            // An alias found in aliasMap is read through its qualified source. For example, the
            // output "n" mapped to "p.Name" reads the attribute "p.Name".
            if (aliasMap.Count > 0 && aliasMap.ContainsKey(columnName))
            {
                baseName = aliasMap[columnName];
            }
            // When ExecutionFlags.ReadByColumnName is set, tables not starting with "sys_" are read
            // by the column name itself rather than the base name.
            if (ExecutionFlags.ReadByColumnName && definition != null && !definition.TableAlias.StartsWith(SchemaHelper.SysPrefix))
            {
                baseName = columnName;
            }
            // A name that isn't a valid attribute name is converted with
            // ColumnParser.ToAttributeName before the lookup.
            if (NameResolver.GetValidAttributeName(baseName) == null)
            {
                baseName = ColumnParser.ToAttributeName(baseName);
            }
            // The CLR type comes from SystemDataTypeAttr when the schema has that column,
            // otherwise from DataTypeAttr. If the stored value is not a Type, the type falls back
            // to string.
            Type type = typeof(string);
            if (row.Table.Columns.Contains(SchemaHelper.SystemDataTypeAttr))
            {
                type = row[SchemaHelper.SystemDataTypeAttr] as Type;
            }
            else if (row.Table.Columns.Contains(SchemaHelper.DataTypeAttr))
            {
                type = row[SchemaHelper.DataTypeAttr] as Type;
            }
            if (type != null)
            {
                typeName = ParameterLookup.GetTypeName(type);
            }
            else
            {
                typeName = "string";
            }
            bool isKey = MIRORELUtils.GetAsBool(row[SchemaHelper.IsKeyAttr].ToString());
            // When connection.re is true and rowCount exceeds connection.rb, a non-key string
            // column returns fixed text instead of the record's value. Key columns and non-string
            // columns are unaffected.
            if (connection != null && connection.re && rowCount > connection.rb && !isKey && typeName.ToLower().Equals("string"))
            {
                result = "N/A-Trial Version";
            }
            else
            {
                MIRORELItem item = items[position];
                object value = null;
                // A joined row from a SQL source carries the output name (SQLite names "p.Name" "Name").
                string text = item.GetAttr(baseName) ?? item.GetAttr(ColumnParser.ToAttributeName((string)row["columnname"]));
                ComputedColumn computed = null;
                if (connection != null)
                {
                    computed = connection.GetComputedColumn(columnName);
                }
                // A computed column is evaluated against the whole record, but with
                // ReadByColumnName set only a SCOPE_IDENTITY formula is evaluated. The result
                // replaces text, so it is still converted by type below.
                if (computed != null && (!ExecutionFlags.ReadByColumnName || computed.GetFormatter().Name.Equals("SCOPE_IDENTITY")))
                {
                    value = text = computed.Evaluate(item);
                }
                NameToken token = null;
                // A constant applies only when no computed value was produced and ReadByColumnName
                // is off.
                if (value == null && !ExecutionFlags.ReadByColumnName && (connection != null && (token = connection.GetConstantToken(columnName)) != null))
                {
                    value = text = token.Text;
                }
                // A column typed "type" yields a CLR Type parsed from the text. Empty text returns
                // typeof(string) at once and skips the scale step.
                if (typeName.Equals("type"))
                {
                    if (string.IsNullOrEmpty(text))
                    {
                        return typeof(string);
                    }
                    value = ParameterLookup.ToClrType(text);
                }
                else
                {
                    value = ParameterLookup.ConvertText(text, typeName, culture);
                }
                // A scale stored as anything other than an int, including DBNull, also counts as
                // 255 and leaves the value unrounded.
                int scale = row["numericscale"] as int? ?? 255;
                // No scale, or 255, means none is set. Otherwise doubles are rounded to 0–15 places
                // and decimals to 0–28, the range Math.Round accepts; a scale of 2 turns 1.005
                // into 1.0 or 1.01 depending on the binary value.
                if (scale != 255)
                {
                    if (value is double)
                    {
                        value = Math.Round((double)value, Math.Min(Math.Max(0, scale), 15));
                    }
                    else if (value is decimal)
                    {
                        value = Math.Round((decimal)value, Math.Min(Math.Max(0, scale), 28));
                    }
                }
                result = value;
            }
            return result;
        }

        public override bool HasRows()
        {
            // Reports on the current batch only, so it stays true after every record of that batch
            // has been read.
            return items.Count > 0;
        }
    }
}
