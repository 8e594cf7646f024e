namespace MelmeTro.Support
{
    using System;

    internal class CommandBuilder
    {
        private Statement statement;
        private CacheConnection connection = null;
        private int timeout = 60;
        private int commandType = 1;
        private string target = null;
        private int parameterIndex = 1;
        /// <summary>
        /// Token name for the rows@next value.
        /// </summary>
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

        /// <summary>
        /// Changing the command type drops the current statement, so a statement must be set again
        /// afterwards.
        /// </summary>
        public void SetCommandType(int commandType)
        {
            this.commandType = commandType;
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
        /// Returns a reader for the statement. Bit 8 of flags asks for a single row. On return
        /// result[0] is -1 when a RecordReader is returned, 1 when ExecuteSelect returns an empty
        /// result after caching rows, and otherwise stays 0.
        /// </summary>
        public CommandResult BuildCommand(int flags, ItemList<ColumnSpec> parameters, int[] result)
        {
            // The connection is checked before anything else, because GetTarget and FetchItems
            // both use it.
            this.EnsureConnection();
            this.target = this.GetTarget();
            this.parameterIndex = 1;
            result[0] = 0;
            bool flag = false;
            if ((flags & 8) != 0)
            {
                flag = true;
            }
            MelmeTro.MIRORELItem item = null;
            if (this.statement.Statement == null)
            {
                ItemList<string> list = this.GetColumnNames();
                ItemList<MelmeTro.MIRORELItem> primarys = this.FetchItems(flag, parameters, ref item);
                result[0] = -1;
                return (new RecordReader(this.target, list, primarys, item, this.connection));
            }
            return this.ExecuteSelect(flag, flags, parameters, result);
        }

        private ItemList<MelmeTro.MIRORELItem> FetchItems(bool single, ItemList<ColumnSpec> parameters, ref MelmeTro.MIRORELItem lastItem)
        {
            CacheConnection connection = this.connection;
            connection.ClearCurrentItem();
            ExecutionFlags increment = ExecutionFlags.INCREMENT;
            string name = this.target;
            if (SchemaHelper.IsDeletedName(name))
            {
                name = SchemaHelper.FromCacheName(name);
            }
            string tablename = this.target;
            bool flag = this.commandType == 1;
            bool[] flagArray = new bool[1];
            // For command type 4 the request is sent without INCREMENT when no table item's meta
            // table name matches the target.
            if (this.commandType == 4)
            {
                ItemList<MelmeTro.MIRORELItem> rowsbyTableName = connection.GetMirorelItemsByMethod(FetchMode.Table);
                bool flag2 = true;
                using (ItemEnumerator<MelmeTro.MIRORELItem> enumerator = rowsbyTableName.PR())
                {
                    while (enumerator.MoveNext())
                    {
                        MelmeTro.MIRORELItem item2 = enumerator.Current;
                        string attr = item2.GetAttr(SchemaHelper.MetaTableNameAttr);
                        if ((attr != null) && StringUtil.EqualsIgnoreCase(attr, this.target))
                        {
                            flag2 = false;
                            break;
                        }
                    }
                }
                if (flag2)
                {
                    increment = ExecutionFlags.NONE;
                }
            }

            // The script path is resolved only for incremented requests. Resolving may set
            // flagArray[0], which adds a "Table" value below.
            if (increment != ExecutionFlags.NONE)
            { 
                tablename = connection.ResolveScriptPath(this.target, flag, flagArray);
            }
            StringList mgx = null;
            AttributeMap variable_values = null;
            int param_type = 0;
            if (this.commandType == 4)
            {
                variable_values = this.GetParameterValues(parameters);
            }
            else
            {
                variable_values = new AttributeMap();
                if (this.statement.Statement == null)
                {
                    throw new MelmeTro.MIRORELException(string.Empty, "Invalid statement for the command type specified.");
                }
                if (flagArray[0])
                {
                    variable_values.Put("Table", this.target);
                }
                // param_type is 2, 1 or 3 depending on whether R, Y or A is set, and 0 when none
                // of them is. CollectValues uses it to choose key matching (2) or equality
                // matching (anything else).
                if (this.statement.AsUpdateStatement() != null)
                {
                    param_type = 2;
                }
                else if (this.statement.AsInsertStatement() != null)
                {
                    param_type = 1;
                }
                else if (this.statement.AsDeleteStatement() != null)
                {
                    param_type = 3;
                }
                this.CollectValues(variable_values, this.statement.Statement, parameters, param_type);
                // The statement's parameters go along too, each whole as param:<name>, a DateTime
                // written as the sheet's stored dates.
                for (int k = 0; parameters != null && k < parameters.Size(); k++)
                {
                    object value = parameters.Get(k).Value;
                    variable_values.Put("param:" + parameters.Get(k).Name, value is DateTime ? ExcelOperations.dateFormat.Pi((DateTime)value) : NameValidator.MM(value));
                }
            }

            mgx = connection.ExecuteRequest(tablename, variable_values, param_type, increment);
            // Only a plain request that was incremented and returned rows caches its last row,
            // together with the values used to fetch it.
            if (((mgx.Size() > 0) && (increment != ExecutionFlags.NONE)) && (param_type == 0))
            {
                MelmeTro.MIRORELItem item = (MelmeTro.MIRORELItem)mgx.GetAt(mgx.Size() - 1);
                connection.SetCachedItem(item, variable_values, tablename, connection.PrimaryFilter);
            }
            lastItem = connection.GetLastItem();
            // With the single-row flag, only the first returned row is kept.
            if (((single && (mgx != null)) && (mgx.Size() > 0)) && (mgx.Size() > 1))
            {
                StringList hls = new StringList();
                hls.Add(mgx.GetAt(0));
                mgx = hls;
            }
            return ItemFactory.ToItemList(mgx);
        }

        /// <summary>
        /// Parameters without a name or without a value are skipped.
        /// </summary>
        private AttributeMap GetParameterValues(ItemList<ColumnSpec> parameters)
        {
            AttributeMap hvs = new AttributeMap();
            int index = 0;
            while (index < parameters.Size())
            {
                ColumnSpec pz = parameters.Get(index);
                if ((pz.Name != null) && (pz.Value != null))
                {
                    hvs.Put(pz.Name, NameValidator.MM(pz.Value));
                }
                index++;
            }
           return hvs;
        }

        private void CollectValues(AttributeMap values, TableSpec table, ItemList<ColumnSpec> parameters, int kind)
        {
            ItemList<MelmeTro.MIRORELItem> ys = this.connection.GetItems(table.TableAlias);
            // Constant column values are collected only when param_type is not 0.
            if ((table.Columns != null) && (kind != 0))
            {
                ItemEnumerator<Column> enumerator = table.Columns.PR();
                try
                { 
                    while (enumerator.MoveNext())
                    {
                        Column ms = enumerator.Current;
                        // Only constant columns that have text give a value.
                        if ((ms.token.Text != null) && (ms.kind == ValueFlag.Constant))
                        {
                            this.AddValue(values, ms.name, ms.token, parameters, ys);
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
                        this.CollectKeyValues(values, table.Where, parameters, ys);
                        break;

                    default:
                        this.CollectEqualities(values, table.Where, parameters, ys);
                        break;
                }
            }
        }

        /// <summary>
        /// Only "=" comparisons whose right side is not the null token give values. Any other
        /// expression must be a BinaryExpression, and both of its sides are searched.
        /// </summary>
        private void CollectEqualities(AttributeMap values, Expression expression, ItemList<ColumnSpec> parameters, ItemList<MelmeTro.MIRORELItem> columns)
        {
            if (expression is ComparisonExpression)
            {
                ComparisonExpression mr = (ComparisonExpression)expression;
                if (mr.Operator.Equals("=") && ((mr.Right != NameToken.NullToken)))
                {
                    this.AddValue(values, mr.Left.Text, mr.Right, parameters, columns);
                    return;
                }
            }
            else
            {
                BinaryExpression mv = (BinaryExpression)expression;
                this.CollectEqualities(values, mv.Left, parameters, columns);
                this.CollectEqualities(values, mv.Right, parameters, columns);
            }
        }

        /// <summary>
        /// Collects values only from comparisons on columns marked as keys in the table's column
        /// items.
        /// </summary>
        private void CollectKeyValues(AttributeMap values, Expression expression, ItemList<ColumnSpec> parameters, ItemList<MelmeTro.MIRORELItem> columns)
        {
            ItemList<ComparisonExpression> ms = new ItemList<ComparisonExpression>();
            ItemList<string> fields = new ItemList<string>();
            MelmeTro.MIRORELItem item;
            ItemEnumerator<MelmeTro.MIRORELItem> enumerator = columns.PR();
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
            this.FindKeyComparisons(expression, fields, ms);
            // A change must name at least one key column in its condition, or no row could be
            // addressed.
            if (ms.Size() == 0)
            {
                throw new MelmeTro.MIRORELException(string.Empty, "The Primary Key must be specified to make changes.");
            }
            this.AddComparisonValues(values, ms, parameters, columns);
        }


        /// <summary>
        /// Collects at most one key comparison. The right branch is searched before the left, and
        /// the search stops at the first comparison whose column is a key.
        /// </summary>
        private ComparisonExpression FindKeyComparisons(Expression expression, ItemList<string> keys, ItemList<ComparisonExpression> found)
        {
            if (expression is ComparisonExpression)
            {
                ComparisonExpression mr = (ComparisonExpression)expression;
                if (ParameterLookup.ContainsIgnoreCase(mr.Left.Text, keys))
                {
                    found.Add(mr);
                    return mr;
                }
                return null;
            }
            BinaryExpression mv = (BinaryExpression)expression;
            // A binary node with no children adds nothing.
            if ((mv.Right == null) && (mv.Left == null))
            {
                return null;
            }
            ComparisonExpression mr2 = this.FindKeyComparisons(mv.Right, keys, found);
            if (mr2 != null)
            {
                return mr2;
            }
            return this.FindKeyComparisons(mv.Left, keys, found);
        }

        private void AddComparisonValues(AttributeMap values, ItemList<ComparisonExpression> comparisons, ItemList<ColumnSpec> parameters, ItemList<MelmeTro.MIRORELItem> columns)
        {
            ComparisonExpression mr;
            ItemEnumerator<ComparisonExpression> enumerator = comparisons.PR();
            try
            {

                while (enumerator.MoveNext())
                {
                    mr = enumerator.Current;
                    this.AddValue(values, mr.Left.Text, mr.Right, parameters, columns);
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

        private void AddValue(AttributeMap values, string column, NameToken token, ItemList<ColumnSpec> parameters, ItemList<MelmeTro.MIRORELItem> columns)
        {
            if (token.IsPlaceholder())
            {
                ColumnSpec pz = null;
                if (token.Equals(NameToken.Unknown))
                {
                    ItemList<ColumnSpec> pzs = parameters;
                    int pw;
                    // Each unnamed placeholder takes the next positional parameter, starting at
                    // index 1. The order in which values are collected therefore decides which
                    // parameter goes to which column.
                    this.parameterIndex = (pw = this.parameterIndex) + 1;
                    pz = pzs.Get(pw);
                }
                else
                {
                    pz = this.FindParameter(parameters, token.Text);
                }
                // When a placeholder value is already stored for the column, the first one is
                // kept.
                if ((pz != null) && !values.ContainsKey(column))
                {
                    this.PutValue(values, column, NameValidator.MM(pz.Value));
                }
            }
            else if (token.Kind != ValueKind.NameConstant)
            {
                token.Text = this.NormalizeNumber(columns, column, token.Text);
                this.PutValue(values, column, token.Text);
            }
        }

        /// <summary>
        /// Rewrites value through NameValidator when the column's system data type is "double" or
        /// "decimal". Text that does not parse is returned unchanged.
        /// </summary>
        private string NormalizeNumber(ItemList<MelmeTro.MIRORELItem> columns, string column, string value)
        {
            string str = this.GetColumnAttribute(columns, column, SchemaHelper.SystemDataTypeAttr);
            string str2 = value;
            if ("double".Equals(str))
            {
                try
                {
                    double num = double.Parse(str2);
                    str2 = NameValidator.MW(num);
                }
                catch (Exception)
                {
                }
                return str2;
            }
            if ("decimal".Equals(str))
            {
                try
                {
                    decimal num2 = decimal.Parse(str2);
                    str2 = NameValidator.MM(num2);
                }
                catch (Exception)
                {
                }
            }
            return str2;
        }

        /// <summary>
        /// Returns null when no column matches or when reading the items throws.
        /// </summary>
        private string GetColumnAttribute(ItemList<MelmeTro.MIRORELItem> columns, string column, string attribute)
        {
            try
            {
                using (ItemEnumerator<MelmeTro.MIRORELItem> enumerator = columns.PR())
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

        private void PutValue(AttributeMap values, string column, string value)
        {
            // A "#" suffix is removed before storing, so "Name#2" and "Name" fill the same entry.
            string str = StripSuffix(column);
            // When a column is given twice, its single string becomes a list of strings. For
            // example, "a" followed by "b" ends up as ["a", "b"].
            if (values.ContainsKey(str))
            {
                object obj2 = values.Get(str);
                if (obj2 is ItemList<string>)
                {
                    ((ItemList<string>)obj2).Add(value);
                }
                else
                {
                    string str2 = (string)obj2;
                    values.Remove(str);
                    ItemList<string> list = new ItemList<string>();
                    list.Add(str2);
                    list.Add(value);
                    values.Put(str, list);
                }
            }
            else
            {
                values.Put(str, value);
            }
        }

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
        /// Handles statements that have a select part by building a MappedDataReader over the
        /// fetched or cached rows. Any other statement fetches rows, stores them in the query cache
        /// under the target and returns an empty result.
        /// </summary>
        private CommandResult ExecuteSelect(bool single, int mode, ItemList<ColumnSpec> parameters, int[] result)
        {
            MelmeTro.MIRORELItem item = null;
            if (this.statement.AsSelectStatement() != null)
            {
                ItemList<MelmeTro.MIRORELItem> rowsbyTableName = new ItemList<MelmeTro.MIRORELItem>();
                ItemList<MelmeTro.MIRORELItem> rows0 = new ItemList<MelmeTro.MIRORELItem>();
                LookupMap<string, ItemList<MelmeTro.MIRORELItem>> variables = new LookupMap<string, ItemList<MelmeTro.MIRORELItem>>();
                if ((this.target != null) && (this.target.Length > 0))
                {
                    rowsbyTableName = this.connection.GetItemsByMode(this.target, 0);
                    // Row sets are keyed by lower-cased name, so the reader finds the target and
                    // each binding regardless of case.
                    variables.Put(this.target.ToLower(), rowsbyTableName);
                    if (this.statement.AsSelectStatement().Tables.Size() > 0)
                    {
                        ItemEnumerator<Binding> enumerator = this.statement.AsSelectStatement().Tables.PR();
                        try
                        {
                        
                            while (enumerator.MoveNext())
                            {
                                Binding mt = enumerator.Current;
                                variables.Put(mt.Name.ToLower(), this.connection.GetItemsByMode(mt.Name, 0));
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
                    rows0 = this.connection.GetQueryCacheItems() ?? new ItemList<MelmeTro.MIRORELItem>();
                }
                else if ((mode != 2) || (rowsbyTableName.Size() == 0))
                {
                    // When the select's P flag is set, rows come from the query cache for the
                    // target instead of a new fetch.
                    if (this.statement.AsSelectStatement().IsGrouped)
                    {
                        rows0 = this.connection.GetQueryCache(this.target);
                    }
                    else
                    {
                        rows0 = this.FetchItems(single, parameters, ref item);
                    }
                }
                CommandResult da = new MappedDataReader(rows0, variables, this.statement.AsSelectStatement(), this.connection, item);
                da.PendingBuffer = this.connection.currentBuffer;
                return da;
            }
            ItemList<MelmeTro.MIRORELItem> rows = this.FetchItems(single, parameters, ref item);
            // qc is given the target before the query cache for that target is replaced.
            if (this.connection.queryCache != null)
            {
                this.connection.queryCache.Invalidate(this.target);
            }
            this.connection.SetQueryCacheItems(this.target, rows);
            result[0] = 1;
            return new EmptyResult();
        }

        /// <summary>
        /// Command type 1 lists the selected column names, or nothing when there is no select part.
        /// Every other type uses "*".
        /// </summary>
        private ItemList<string> GetColumnNames()
        {
            ItemList<string> list = new ItemList<string>();
            if (this.commandType == 1)
            {
                SelectQuery flVar = this.statement.AsSelectStatement();
                if (flVar != null)
                {
                    ItemEnumerator<Column> enumerator = flVar.Columns.PR();
                    try
                    {
                       
                        while (enumerator.MoveNext())
                        {
                            Column mq = enumerator.Current;
                            list.Add(mq.name);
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
        /// Command type 1 takes the table name from P; other types take it from s().
        /// </summary>
        private string GetTarget()
        {
            if (this.commandType == 1)
            {
                return this.statement.Statement.TableAlias;
            }
            return this.statement.GetStoredText();
        }

        /// <summary>
        /// A missing connection and an uninitialized connection raise different errors.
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
    internal sealed class ItemLookup
    {
        /// <summary>
        /// Row items grouped by name and by key.
        /// </summary>
        public LookupMap<string, ItemList<MelmeTro.MIRORELItem>> ItemsByName = new LookupMap<string, ItemList<MelmeTro.MIRORELItem>>();
        public LookupMap<string, ItemList<MelmeTro.MIRORELItem>> ItemsByKey = new LookupMap<string, ItemList<MelmeTro.MIRORELItem>>();
    }
}
