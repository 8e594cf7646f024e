/*
 * Turns a parsed statement or a stored-procedure name into a request against a CacheConnection,
 * and wraps the rows that come back in a result object. BuildCommand checks the connection and
 * works out the target. If the statement has no parsed body, it fetches into a RecordReader.
 * Otherwise it goes through ExecuteSelect, which builds a MappedDataReader for a SELECT, or runs
 * the request and refreshes the connection's query cache for anything else. FetchItems gathers the
 * values sent with each request: procedure parameters as they are, or, for a statement, column
 * constants and values picked from the WHERE clause, with positional placeholders taken in turn
 * through the shared parameterIndex counter. A connection, and a statement set after any
 * SetCommandType, must be in place before BuildCommand.
 */
namespace MelmeTro.Support
{
    using System;
    using System.Data;

    /// <summary>
    /// Holds the settings for one command between calls. BuildCommand reads all of them, so they
    /// must be set first.
    /// </summary>
    internal class CommandBuilder
    {
        /// <summary>
        /// Parsed statement the command runs. SetCommandType clears it, so SetStatement has to come
        /// after any change of command type.
        /// </summary>
        private Statement statement;
        private CacheConnection connection = null;
        private int timeout = 60;
        /// <summary>
        /// Stored as the int value of System.Data.CommandType. Text selects the parsed statement's
        /// alias as the target, and StoredProcedure selects parameter-based values.
        /// </summary>
        private int commandType = (int)CommandType.Text;
        private string target = null;
        /// <summary>
        /// Next position read for an unnamed placeholder. BuildCommand resets it to 1, and AddValue
        /// advances it by one per placeholder it consumes.
        /// </summary>
        private int parameterIndex = 1;
        public static string RowsNextToken = "rows@next";

        public CommandBuilder()
        {
        }

        public void SetStatement(Statement statement)
        {
            this.statement = statement;
        }

        public int GetCommandType()
        {
            return this.commandType;
        }

        public void SetCommandType(int commandType)
        {
            this.commandType = commandType;
            // Dropping the statement keeps one parsed for another command type from being reused
            // with this one.
            this.statement = null;
        }

        public int GetTimeout()
        {
            return this.timeout;
        }

        public void SetTimeout(int timeout)
        {
            this.timeout = timeout;
        }

        public void SetConnection(CacheConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// result[0] reports the outcome: -1 for the RecordReader path, 1 when a non-SELECT
        /// statement was run, and 0 for a SELECT. Flag bit 8 asks for at most one row. For example,
        /// flags 9 sets single, while flags 2 leaves it unset but is also compared as a whole value
        /// in ExecuteSelect.
        /// </summary>
        public CommandResult BuildCommand(int flags, ItemList<ColumnSpec> parameters, int[] result)
        {
            this.EnsureConnection();
            // The target is computed once per build and stored on the instance, because
            // FetchItems, ExecuteSelect and the cache calls all read this.target.
            this.target = this.GetTarget();
            this.parameterIndex = 1;
            result[0] = 0;
            bool single = false;
            if ((flags & 8) != 0)
            {
                single = true;
            }
            MelmeTro.MIRORELItem item = null;
            // With no parsed body, only StoredProcedure gets through FetchItems. Any other command
            // type reaches its null-statement check and throws.
            if (this.statement.Statement == null)
            {
                ItemList<string> columnNames = this.GetColumnNames();
                ItemList<MelmeTro.MIRORELItem> rows = this.FetchItems(single, parameters, ref item);
                result[0] = -1;
                // The reader gets the target, the column names, the fetched rows and the
                // connection's last item.
                return (new RecordReader(this.target, columnNames, rows, item, this.connection));
            }
            return this.ExecuteSelect(single, flags, parameters, result);
        }

        /// <summary>
        /// Builds the value map for the request, sends it to connection.ExecuteRequest, and returns
        /// the rows as items. lastItem is set to the connection's last item after the request.
        /// </summary>
        private ItemList<MelmeTro.MIRORELItem> FetchItems(bool single, ItemList<ColumnSpec> parameters, ref MelmeTro.MIRORELItem lastItem)
        {
            CacheConnection connection = this.connection;
            // Clears the connection's current item before the request, so GetLastItem afterwards
            // reflects this call.
            connection.ClearCurrentItem();
            ExecutionFlags increment = ExecutionFlags.INCREMENT;
            string name = this.target;
            if (SchemaHelper.IsDeletedName(name))
            {
                name = SchemaHelper.FromCacheName(name);
            }
            string scriptPath = this.target;
            // For a text command, the script path is resolved for the statement. For other types,
            // it is resolved for a name.
            bool isTextCommand = this.commandType == (int)CommandType.Text;
            // A one-element array serves as an output slot that ResolveScriptPath can set. It
            // stays false when no path is resolved.
            bool[] usesDataScript = new bool[1];
            // A procedure whose name matches no table's meta table-name attribute (compared
            // case-insensitively) is sent with ExecutionFlags.NONE. Its target is then used as the
            // script path unchanged.
            if (this.commandType == (int)CommandType.StoredProcedure)
            {
                ItemList<MelmeTro.MIRORELItem> tables = connection.GetMirorelItemsByMethod(FetchMode.Table);
                bool notListed = true;
                using (ItemEnumerator<MelmeTro.MIRORELItem> enumerator = tables.GetItemEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        MelmeTro.MIRORELItem table = enumerator.Current;
                        string tableName = table.GetAttr(SchemaHelper.MetaTableNameAttr);
                        if ((tableName != null) && StringUtil.EqualsIgnoreCase(tableName, this.target))
                        {
                            notListed = false;
                            break;
                        }
                    }
                }
                if (notListed)
                {
                    increment = ExecutionFlags.NONE;
                }
            }

            if (increment != ExecutionFlags.NONE)
            { 
                scriptPath = connection.ResolveScriptPath(this.target, isTextCommand, usesDataScript);
            }
            StringList rows = null;
            AttributeMap values = null;
            int method = 0;
            if (this.commandType == (int)CommandType.StoredProcedure)
            {
                values = this.GetParameterValues(parameters);
            }
            else
            {
                values = new AttributeMap();
                if (this.statement.Statement == null)
                {
                    throw new MelmeTro.MIRORELException(string.Empty, "Invalid statement for the command type specified.");
                }
                // When the resolved script works on data, the target table name goes along under
                // the key "Table".
                if (usesDataScript[0])
                {
                    values.Put("Table", this.target);
                }
                // method is 2, 1 or 3 for an UPDATE, INSERT or DELETE statement, and 0 for any
                // other. CollectValues uses it to choose key matching (2) or equality
                // matching (anything else).
                if (this.statement.AsUpdateStatement() != null)
                {
                    method = 2;
                }
                else if (this.statement.AsInsertStatement() != null)
                {
                    method = 1;
                }
                else if (this.statement.AsDeleteStatement() != null)
                {
                    method = 3;
                }
                this.CollectValues(values, this.statement.Statement, parameters, method);
                // The statement's parameters go along too, each whole as param:<name>, a DateTime
                // written as the sheet's stored dates.
                for (int k = 0; parameters != null && k < parameters.Size(); k++)
                {
                    object value = parameters.Get(k).Value;
                    values.Put("param:" + parameters.Get(k).Name, value is DateTime ? ExcelOperations.dateFormat.Format((DateTime)value) : NameValidator.FormatObject(value));
                }
            }

            // method tells ExecuteRequest which kind of write, if any, the request carries.
            rows = connection.ExecuteRequest(scriptPath, values, method, increment);
            // Only a non-empty read (method 0) run with increment gets its last row cached,
            // together with the values and script path that produced it.
            if (((rows.Size() > 0) && (increment != ExecutionFlags.NONE)) && (method == 0))
            {
                MelmeTro.MIRORELItem item = (MelmeTro.MIRORELItem)rows.GetAt(rows.Size() - 1);
                connection.SetCachedItem(item, values, scriptPath, connection.PrimaryFilter);
            }
            lastItem = connection.GetLastItem();
            // With single set and two or more rows, only the first row is kept. For example, three
            // rows become a list holding row 0.
            if (((single && (rows != null)) && (rows.Size() > 0)) && (rows.Size() > 1))
            {
                StringList firstRow = new StringList();
                firstRow.Add(rows.GetAt(0));
                rows = firstRow;
            }
            return ItemFactory.ToItemList(rows);
        }

        /// <summary>
        /// Copies each named parameter into the map as formatted text. A parameter whose name or
        /// value is null is skipped.
        /// </summary>
        private AttributeMap GetParameterValues(ItemList<ColumnSpec> parameters)
        {
            AttributeMap values = new AttributeMap();
            int index = 0;
            while (index < parameters.Size())
            {
                ColumnSpec parameter = parameters.Get(index);
                if ((parameter.Name != null) && (parameter.Value != null))
                {
                    values.Put(parameter.Name, NameValidator.FormatObject(parameter.Value));
                }
                index++;
            }
           return values;
        }

        /// <summary>
        /// columns holds the schema items for the statement's table alias. They are used to find
        /// key columns and data types. Constants in the column list are collected only for INSERT,
        /// UPDATE or DELETE (kind not 0). The WHERE clause is read for every kind.
        /// </summary>
        private void CollectValues(AttributeMap values, TableSpec table, ItemList<ColumnSpec> parameters, int kind)
        {
            ItemList<MelmeTro.MIRORELItem> columns = this.connection.GetItems(table.TableAlias);
            if ((table.Columns != null) && (kind != 0))
            {
                ItemEnumerator<Column> enumerator = table.Columns.GetItemEnumerator();
                try
                { 
                    while (enumerator.MoveNext())
                    {
                        Column column = enumerator.Current;
                        // Only constant columns with token text add a value. Other column kinds
                        // are passed over.
                        if ((column.token.Text != null) && (column.kind == ValueFlag.Constant))
                        {
                            this.AddValue(values, column.name, column.token, parameters, columns);
                        }
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        ((IDisposable)enumerator).Dispose();
                    }
                }
            }
            if (table.Where != null)
            {
                switch (kind)
                {
                    case 2:
                        this.CollectKeyValues(values, table.Where, parameters, columns);
                        break;

                    default:
                        this.CollectEqualities(values, table.Where, parameters, columns);
                        break;
                }
            }
        }

        /// <summary>
        /// Walks the WHERE tree, taking each '=' comparison whose right side is not the null token
        /// as a column/value pair. A comparison with any other operator adds nothing, and both
        /// sides of a logical node are walked, left first.
        /// </summary>
        private void CollectEqualities(AttributeMap values, Expression expression, ItemList<ColumnSpec> parameters, ItemList<MelmeTro.MIRORELItem> columns)
        {
            if (expression is ComparisonExpression)
            {
                ComparisonExpression comparison = (ComparisonExpression)expression;
                if (comparison.Operator.Equals("=") && ((comparison.Right != NameToken.NullToken)))
                {
                    this.AddValue(values, comparison.Left.Text, comparison.Right, parameters, columns);
                    return;
                }
            }
            else
            {
                BinaryExpression logical = (BinaryExpression)expression;
                this.CollectEqualities(values, logical.Left, parameters, columns);
                this.CollectEqualities(values, logical.Right, parameters, columns);
            }
        }

        /// <summary>
        /// Collects the names of the table's key columns, then looks in the WHERE clause for a
        /// comparison on one of them. Without one, the change is refused with an exception.
        /// </summary>
        private void CollectKeyValues(AttributeMap values, Expression expression, ItemList<ColumnSpec> parameters, ItemList<MelmeTro.MIRORELItem> columns)
        {
            ItemList<ComparisonExpression> comparisons = new ItemList<ComparisonExpression>();
            ItemList<string> fields = new ItemList<string>();
            MelmeTro.MIRORELItem item;
            ItemEnumerator<MelmeTro.MIRORELItem> enumerator = columns.GetItemEnumerator();
            try
            {

                while (enumerator.MoveNext())
                {
                    item = enumerator.Current;
                    if (SchemaHelper.IsKey(item))
                    {
                        fields.Add(SchemaHelper.GetColumnName(item));
                    }
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    ((IDisposable)enumerator).Dispose();
                }
            }
            this.FindKeyComparisons(expression, fields, comparisons);
            if (comparisons.Size() == 0)
            {
                throw new MelmeTro.MIRORELException(string.Empty, "The Primary Key must be specified to make changes.");
            }
            this.AddComparisonValues(values, comparisons, parameters, columns);
        }


        /// <summary>
        /// Matches a comparison whose left side names a key, ignoring case. It searches the right
        /// branch before the left and stops at the first hit, so found gains at most one comparison
        /// per call. A logical node with both sides null yields nothing.
        /// </summary>
        private ComparisonExpression FindKeyComparisons(Expression expression, ItemList<string> keys, ItemList<ComparisonExpression> found)
        {
            if (expression is ComparisonExpression)
            {
                ComparisonExpression comparison = (ComparisonExpression)expression;
                if (ParameterLookup.ContainsIgnoreCase(comparison.Left.Text, keys))
                {
                    found.Add(comparison);
                    return comparison;
                }
                return null;
            }
            BinaryExpression logical = (BinaryExpression)expression;
            if ((logical.Right == null) && (logical.Left == null))
            {
                return null;
            }
            ComparisonExpression match = this.FindKeyComparisons(logical.Right, keys, found);
            if (match != null)
            {
                return match;
            }
            return this.FindKeyComparisons(logical.Left, keys, found);
        }

        /// <summary>
        /// Adds the value of each collected key comparison under its column's name.
        /// </summary>
        private void AddComparisonValues(AttributeMap values, ItemList<ComparisonExpression> comparisons, ItemList<ColumnSpec> parameters, ItemList<MelmeTro.MIRORELItem> columns)
        {
            ComparisonExpression comparison;
            ItemEnumerator<ComparisonExpression> enumerator = comparisons.GetItemEnumerator();
            try
            {

                while (enumerator.MoveNext())
                {
                    comparison = enumerator.Current;
                    this.AddValue(values, comparison.Left.Text, comparison.Right, parameters, columns);
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    ((IDisposable)enumerator).Dispose();
                }
            }
        }

        /// <summary>
        /// Placeholders take their value from the parameters. A positional one takes the next
        /// parameter by index, and a named one is looked up by name. A placeholder value is only
        /// added if the column has no entry yet. Literal tokens other than name constants are
        /// normalized to the column's type and then added, which may turn an existing entry into a
        /// list.
        /// </summary>
        private void AddValue(AttributeMap values, string column, NameToken token, ItemList<ColumnSpec> parameters, ItemList<MelmeTro.MIRORELItem> columns)
        {
            if (token.IsPlaceholder())
            {
                ColumnSpec parameter = null;
                if (token.Equals(NameToken.Unknown))
                {
                    ItemList<ColumnSpec> positional = parameters;
                    int position;
                    // Post-increment: the first positional placeholder reads parameter 1 and
                    // leaves the counter at 2, the next reads 2, and so on.
                    this.parameterIndex = (position = this.parameterIndex) + 1;
                    parameter = positional.Get(position);
                }
                else
                {
                    parameter = this.FindParameter(parameters, token.Text);
                }
                if ((parameter != null) && !values.ContainsKey(column))
                {
                    this.PutValue(values, column, NameValidator.FormatObject(parameter.Value));
                }
            }
            else if (token.Kind != ValueKind.NameConstant)
            {
                // The normalized text is written back into the token, so the parsed statement
                // keeps the reformatted literal.
                token.Text = this.NormalizeNumber(columns, column, token.Text);
                this.PutValue(values, column, token.Text);
            }
        }

        /// <summary>
        /// Reformats a literal only for columns typed "double" or "decimal". Text that fails to
        /// parse, or any other type, comes back unchanged. For example, "abc" for a double column
        /// stays "abc". double.Parse and decimal.Parse use the current culture.
        /// </summary>
        private string NormalizeNumber(ItemList<MelmeTro.MIRORELItem> columns, string column, string value)
        {
            string dataType = this.GetColumnAttribute(columns, column, SchemaHelper.SystemDataTypeAttr);
            string result = value;
            if ("double".Equals(dataType))
            {
                try
                {
                    double doubleValue = double.Parse(result);
                    result = NameValidator.FormatDouble(doubleValue);
                }
                catch (Exception)
                {
                }
                return result;
            }
            if ("decimal".Equals(dataType))
            {
                try
                {
                    decimal decimalValue = decimal.Parse(result);
                    result = NameValidator.FormatObject(decimalValue);
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the attribute of the first column whose name matches, ignoring case. It returns
        /// null when no column matches or when enumeration throws.
        /// </summary>
        private string GetColumnAttribute(ItemList<MelmeTro.MIRORELItem> columns, string column, string attribute)
        {
            try
            {
                using (ItemEnumerator<MelmeTro.MIRORELItem> enumerator = columns.GetItemEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        MelmeTro.MIRORELItem item = enumerator.Current;
                        string attr = item.GetAttr(SchemaHelper.ColumnNameAttr);
                        if (StringUtil.EqualsIgnoreCase(column,attr))
                        {
                            return item.GetAttr(attribute);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// A repeated key turns its single string into a list of both values, and later values are
        /// appended. For example, putting "a" then "b" under "id#1" and "id#2" leaves id = ["a",
        /// "b"].
        /// </summary>
        private void PutValue(AttributeMap values, string column, string value)
        {
            string key = StripSuffix(column);
            if (values.ContainsKey(key))
            {
                object existing = values.Get(key);
                if (existing is ItemList<string>)
                {
                    ((ItemList<string>)existing).Add(value);
                }
                else
                {
                    string first = (string)existing;
                    values.Remove(key);
                    ItemList<string> list = new ItemList<string>();
                    list.Add(first);
                    list.Add(value);
                    values.Put(key, list);
                }
            }
            else
            {
                values.Put(key, value);
            }
        }

        /// <summary>
        /// Cuts the name at its first '#': "price#2" becomes "price". A name without '#' is
        /// returned as it is.
        /// </summary>
        private string StripSuffix(string name)
        {
            if (name.Contains("#"))
            {
                return name.Substring(0, name.IndexOf('#'));
            }
            return name;
        }

        private ColumnSpec FindParameter(ItemList<ColumnSpec> parameters, string name)
        {
            return ParameterLookup.Find(parameters, name);
        }

        /// <summary>
        /// mode is the caller's flags value as a whole. A SELECT builds a MappedDataReader over the
        /// selected rows and over every table it names. Any other statement is executed and its
        /// rows replace the query cache for the target.
        /// </summary>
        private CommandResult ExecuteSelect(bool single, int mode, ItemList<ColumnSpec> parameters, int[] result)
        {
            MelmeTro.MIRORELItem item = null;
            if (this.statement.AsSelectStatement() != null)
            {
                ItemList<MelmeTro.MIRORELItem> targetRows = new ItemList<MelmeTro.MIRORELItem>();
                ItemList<MelmeTro.MIRORELItem> selectedRows = new ItemList<MelmeTro.MIRORELItem>();
                LookupMap<string, ItemList<MelmeTro.MIRORELItem>> tables = new LookupMap<string, ItemList<MelmeTro.MIRORELItem>>();
                // The target's rows and those of every bound table are loaded with mode 0 and
                // keyed by lower-cased name, so the reader can resolve names in any case.
                if ((this.target != null) && (this.target.Length > 0))
                {
                    targetRows = this.connection.GetItemsByMode(this.target, 0);
                    tables.Put(this.target.ToLower(), targetRows);
                    if (this.statement.AsSelectStatement().Tables.Size() > 0)
                    {
                        ItemEnumerator<Binding> enumerator = this.statement.AsSelectStatement().Tables.GetItemEnumerator();
                        try
                        {
                        
                            while (enumerator.MoveNext())
                            {
                                Binding binding = enumerator.Current;
                                tables.Put(binding.Name.ToLower(), this.connection.GetItemsByMode(binding.Name, 0));
                            }
                        }
                        finally
                        {
                            if (enumerator != null)
                            {
                                ((IDisposable)enumerator).Dispose();
                            }
                        }
                    }
                }
                // A lone SCOPE_IDENTITY call with an empty or no target reads the connection's query
                // cache items instead of fetching; before any, it has no rows.
                if ((string.IsNullOrEmpty(this.target) && (this.statement.AsSelectStatement().Columns.Size() == 1)) && ((this.statement.AsSelectStatement().Columns.Get(0) is IdentityFunction) && this.statement.AsSelectStatement().Columns.Get(0).name.ToUpper().Equals("SCOPE_IDENTITY")))
                {
                    selectedRows = this.connection.GetQueryCacheItems() ?? new ItemList<MelmeTro.MIRORELItem>();
                }
                else if ((mode != 2) || (targetRows.Size() == 0))
                {
                    // When the select's IsGrouped flag is set, rows come from the query cache for the
                    // target instead of a new fetch.
                    if (this.statement.AsSelectStatement().IsGrouped)
                    {
                        selectedRows = this.connection.GetQueryCache(this.target);
                    }
                    else
                    {
                        selectedRows = this.FetchItems(single, parameters, ref item);
                    }
                }
                CommandResult reader = new MappedDataReader(selectedRows, tables, this.statement.AsSelectStatement(), this.connection, item);
                // The connection's current buffer is handed to the reader as its pending buffer.
                reader.PendingBuffer = this.connection.currentBuffer;
                return reader;
            }
            ItemList<MelmeTro.MIRORELItem> rows = this.FetchItems(single, parameters, ref item);
            // queryCache is given the target before the query cache for that target is replaced.
            if (this.connection.queryCache != null)
            {
                this.connection.queryCache.Invalidate(this.target);
            }
            this.connection.SetQueryCacheItems(this.target, rows);
            // The SELECT path leaves result[0] at the 0 that BuildCommand set.
            result[0] = 1;
            return new EmptyResult();
        }

        /// <summary>
        /// A text SELECT gives its column names in order, and a text statement of any other kind
        /// gives an empty list. Every other command type gives the single name "*".
        /// </summary>
        private ItemList<string> GetColumnNames()
        {
            ItemList<string> list = new ItemList<string>();
            if (this.commandType == (int)CommandType.Text)
            {
                SelectQuery select = this.statement.AsSelectStatement();
                if (select != null)
                {
                    ItemEnumerator<Column> enumerator = select.Columns.GetItemEnumerator();
                    try
                    {
                       
                        while (enumerator.MoveNext())
                        {
                            Column column = enumerator.Current;
                            list.Add(column.name);
                        }
                    }
                    finally
                    {
                        if (enumerator != null)
                        {
                            ((IDisposable)enumerator).Dispose();
                        }
                    }
                }
                return list;
            }
            list.Add("*");
            return list;
        }

        /// <summary>
        /// Command type 1 takes the table name from the statement's TableAlias; other types take it
        /// from its stored text.
        /// </summary>
        private string GetTarget()
        {
            if (this.commandType == (int)CommandType.Text)
            {
                return this.statement.Statement.TableAlias;
            }
            return this.statement.GetStoredText();
        }

        /// <summary>
        /// A missing connection and an uninitialized one raise different DataErrors codes, checked
        /// in that order, before any statement is read.
        /// </summary>
        private void EnsureConnection()
        {
            if (this.connection == null)
            {
                throw DataErrors.CreateError(240);
            }
            if (!this.connection.IsInitialized())
            {
                throw DataErrors.CreateError(0xc9);
            }
        }
    }
    /// <summary>
    /// Carries two public maps from a string to item lists, one named for names and one for keys,
    /// created empty with each instance.
    /// </summary>
    internal sealed class ItemLookup
    {
        public LookupMap<string, ItemList<MelmeTro.MIRORELItem>> ItemsByName = new LookupMap<string, ItemList<MelmeTro.MIRORELItem>>();
        public LookupMap<string, ItemList<MelmeTro.MIRORELItem>> ItemsByKey = new LookupMap<string, ItemList<MelmeTro.MIRORELItem>>();
    }
}
