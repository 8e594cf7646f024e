/*
 * Keeps cached data in database tables through one DbSession, whose connection is opened and
 * closed by the counted Acquire/Release pair. Row writes follow a fixed order: BeginChangeSet
 * picks the target table and opens a transaction, then Insert, Upsert and ClearTable write to it,
 * then EndChangeSet commits or rolls back. A separate path describes tables and procedures:
 * CreateSystemTables drops and rebuilds the asys_* metadata tables, and SaveTable and
 * SaveProcedures fill them. Every statement is built as text with identifiers quoted by the
 * session and values passed as parameters named with the session's prefix.
 */
using System;
using System.Data;
using System.Text;

namespace MelmeTro.Support
{
	/// <summary>
	/// The cached data is stored through a single connection. All cache operations will be
	/// performed using the provided connection.
	/// </summary>
	class CacheDriver
	{        
        /// <summary>
        /// Optional sink for messages; Log does nothing while this is null.
        /// </summary>
        public CacheLogger Logger;
        /// <summary>
        /// Set by BeginChangeSet and cleared by EndChangeSet; it makes a second BeginChangeSet
        /// throw until the first set is ended.
        /// </summary>
        private bool inChangeSet;
        private string connectionName;
        private DbSession session;
        /// <summary>
        /// Table that Insert, Update and ClearTable write to. It is null outside a change set, and
        /// EnsureChangeSet throws while it is null or empty.
        /// </summary>
        private string currentTable = null;
        private ItemList<MIRORELItem> currentColumns = null;
        /// <summary>
        /// Number of Acquire calls not yet released. It restarts from zero whenever Acquire has to
        /// open the connection.
        /// </summary>
        private int acquireCount = 0;
        /// <summary>
        /// While this is true, Release neither logs nor decrements the count, so the connection
        /// stays open.
        /// </summary>
        private bool keepOpen = false;
        private int batchSize = 5000;
        public bool ReuseConnection = true;
        private LookupMap<string, ItemList<string>> tableColumns = new LookupMap<string, ItemList<string>>();

        public CacheDriver(string driver, string connection)
        {
            // Built before the null checks and used only in log messages; for example, driver "d"
            // and connection "c" give "d[c]".
            connectionName = driver + "[" + connection + "]";

            if (driver == null || driver.Length <= 0)
            {
                throw new Exception("The CacheDriver must be provided.");
            }

            if (connection == null || connection.Length <= 0)
            {
                throw new Exception("The CacheConnection must be provided.");
            }

            // The session is created closed; nothing can run until Acquire opens it.
            this.session = new DbSession(driver, connection);
        }

        /// <summary>
        /// Only one change set may be open at a time; the table is created from the column list if
        /// it does not yet exist, and the changes then run in one transaction.
        /// </summary>
        public void BeginChangeSet(string table, ItemList<MIRORELItem> columns)
        {
            if (inChangeSet)
            {
                throw new Exception("Cannot begin a new changeset before completing the previous one.");
            }

            this.currentTable = table;
            this.currentColumns = columns;
            // This Acquire is held for the whole change set and is released in EndChangeSet.
            // Because of it, the nested Acquire/Release pairs in TableExists and CreateTable never
            // drop the count to zero, so the connection stays open.
            this.Acquire();
            this.EnsureTable(table, columns);
            // The transaction starts after EnsureTable, so any CREATE TABLE runs before it and is
            // not rolled back by EndChangeSet(false).
            session.BeginTransaction();
            inChangeSet = true;
        }

        public void EndChangeSet(bool commit)
        {
            try
            {
                // The current table is cleared before commit or rollback, so writes are refused
                // even if the commit throws.
                this.currentTable = null;
                this.currentColumns = null;
                if (inChangeSet)
                {
                    if (commit)
                    {
                        session.CommitTransaction();
                    }
                    else
                    {
                        session.RollbackTransaction();
                    }
                }
            }
            finally
            {
                inChangeSet = false;
                this.Release();
            }
        }

        public void Acquire()
        {
            // A closed session is opened and the count reset, so this call leaves the count at 1
            // no matter what it held before a close.
            if (session.IsClosed())
            {
                session.Open();
                this.Log(NameValidator.Format("Opening connection: {0}.", new string[] { connectionName }), 2);
                acquireCount = 0;
            }

            acquireCount++;
        }

        public void Release()
        {
            if (!session.IsClosed())
            {
                if (!keepOpen)
                {
                    this.Log(NameValidator.Format("Releasing connection: {0}.", new string[] { connectionName }), 2);
                    // The count is decremented in place and the connection closes when it reaches
                    // zero or below. For example, BeginChangeSet makes 1, TableExists goes 2 and
                    // back to 1, and EndChangeSet takes it to 0 and closes.
                    if ((acquireCount = acquireCount - 1) <= 0)
                    {
                        session.CloseAll();
                    }
                }
            }
        }

        public void Close()
        {
            // Closes the session whatever the count is, and resets the count so the next Acquire
            // starts fresh.
            if (session != null && !session.IsClosed())
            {
                this.Log(NameValidator.Format("Closing connection: {0}.", new string[] { connectionName }), 2);
                acquireCount = 0;
                session.CloseAll();
            }
        }

        public IDataReader ExecuteReader(string command, CommandBehavior behavior, ItemList<ColumnSpec> parameters)
        {
            // Each ColumnSpec becomes a typed, named parameter; the reader returned is the
            // session's result after the query has run.
            return this.RunReader(command, behavior, this.ToQueryParameters(parameters));
        }

        private IDataReader RunReader(string command, CommandBehavior behavior, ItemList<QueryParameter> parameters)
        {
            this.PrepareReader(command, behavior, parameters);
            return session.GetReader();
        }

        public int ExecuteNonQuery(string command, ItemList<ColumnSpec> parameters)
        {
            return this.RunNonQuery(command, this.ToQueryParameters(parameters));
        }

        /// <summary>
        /// A statement's text, whose names the parser writes as [name], with the names quoted as
        /// this cache's engine quotes them; string literals stay as they are.
        /// </summary>
        public string QuoteNames(string command)
        {
            // The first alternative matches a whole single-quoted literal, backslash escapes
            // included, and returns it unchanged, because group 1 is set only by the bracket
            // alternative. In "SELECT [a] FROM t WHERE x='[b]'", only [a] is rewritten by
            // session.QuoteIdentifier.
            return System.Text.RegularExpressions.Regex.Replace(command, @"'(?:[^'\\]|\\.)*'|\[([^\]]*)\]", m => m.Groups[1].Success ? session.QuoteIdentifier(m.Groups[1].Value) : m.Value);
        }

        private ItemList<QueryParameter> ToQueryParameters(ItemList<ColumnSpec> specs)
        {
            ItemList<QueryParameter> result = new ItemList<QueryParameter>();

            // Each spec's type name is mapped first to a System.Type and then to a DbType, and the
            // spec's name is kept on the parameter.
            foreach (ColumnSpec spec in specs)
            {
                QueryParameter parameter = new QueryParameter(GetDbType(spec.DataType), spec.Value);
                parameter.SetName(spec.Name);
                result.Add(parameter);
            }

            return result;
        }

        private DbType GetDbType(string typeName)
        {
            Type type = ParameterLookup.ToSystemType(typeName);
            return ParameterLookup.ToDbType(type);
        }

        private int RunNonQuery(string command, ItemList<QueryParameter> parameters)
        {
            // This method never opens the connection itself, so callers must have called Acquire
            // (directly or through a change set) or it throws. The result is the affected-row
            // count the session reports.
            if (session.IsClosed())
            {
                throw new Exception("Connection must be acquired first");
            }

            session.PrepareCommand(command);

            foreach (QueryParameter parameter in parameters)
            {
                session.AddQueryParameter(parameter);
            }

            session.Execute();

            return session.GetRecordsAffected();
        }

        private void PrepareReader(string command, CommandBehavior behavior, ItemList<QueryParameter> parameters)
        {
            if (session.IsClosed())
            {
                throw new Exception("Connection must be acquired first");
            }

            session.PrepareCommand(command);
            // Behavior and parameters are set on the prepared command before ExecuteQuery; the log
            // entry is written only after execution succeeds.
            session.SetCommandBehavior(behavior);

            foreach (QueryParameter parameter in parameters)
            {
                session.AddQueryParameter(parameter);
            }

            session.ExecuteQuery();
            this.Log(NameValidator.Format("Executing reader for command: {0}.", new string[] { command }), 2);
        }

        private void EnsureTable(string table, ItemList<MIRORELItem> columns)
        {
            // Existence is checked by name only; an existing table is used as it is, even if its
            // columns differ from the list given.
            if (!this.TableExists(table))
            {
                this.CreateTable(table, columns);
            }
        }

        public bool TableExists(string table)
        {
            this.Acquire();

            try
            {
                string[] tables = session.GetTableNames();

                // Names are compared case-insensitively, so "Orders" matches an existing "orders".
                for (int i = 0; i < tables.Length; i++)
                {
                    if (StringUtil.EqualsIgnoreCase(tables[i], table))
                    {
                        return true;
                    }
                }
            }
            finally
            {
                // The finally block releases the Acquire even when the method returns true from
                // inside the loop.
                this.Release();
            }

            return false;
        }

        private void CreateTable(string table, ItemList<MIRORELItem> columns)
        {
            this.Acquire();

            StringBuilder sql = new StringBuilder();
            StringBuilder keys = new StringBuilder();

            // Builds "CREATE TABLE t (c1 type1, c2 type2, PRIMARY KEY (k1, k2))", with each
            // column's engine type name taken from the session.
            sql.Append("CREATE TABLE ").Append(session.QuoteIdentifier(table)).Append(" (");

            try
            {
                for (int i = 0; i < columns.Size(); i++)
                {
                    MIRORELItem column = columns.Get(i);

                    if (i > 0)
                    {
                        sql.Append(", ");
                    }

                    string name = column.GetAttr(SchemaHelper.ColumnNameAttr);
                    string dataType = column.GetAttr(SchemaHelper.DataTypeAttr);
                    string size = column.GetAttr(SchemaHelper.ColumnSizeAttr);
                    bool isKey = ParameterLookup.ToBoolean(column.GetAttr(SchemaHelper.IsKeyAttr));
                    // The size attribute must parse as an int; int.Parse throws on null or
                    // non-numeric text, and the table is then not created.
                    string typeName = session.GetDataTypeName(dataType, int.Parse(size));
                    sql.Append(session.QuoteIdentifier(name)).Append(" ").Append(typeName);

                    if (isKey)
                    {
                        if (keys.Length > 0)
                        {
                            keys.Append(", ");
                        }

                        keys.Append(session.QuoteIdentifier(name));
                    }
                }

                // When no column is flagged as a key, the unquoted name Id is used as the primary
                // key, so the column list is expected to contain an Id column.
                if (keys.Length == 0)
                {
                    keys.Append("Id");
                }

                sql.Append(", PRIMARY KEY (").Append(keys).Append("))");

                this.RunNonQuery(sql.ToString(), new ItemList<QueryParameter>());
            }
            finally
            {
                this.Release();
            }
        }

        public void ClearTable()
        {
            // Deletes every row of the current table inside the change-set transaction, so
            // EndChangeSet(false) undoes it.
            this.EnsureChangeSet();

            string format = "DELETE FROM {0}";
            string command = NameValidator.Format(format, new string[] { session.QuoteIdentifier(currentTable) });
            this.RunNonQuery(command, new ItemList<QueryParameter>());
        }

        private void EnsureChangeSet()
        {
            // The check looks at currentTable rather than inChangeSet, and both are cleared
            // together in EndChangeSet.
            if (NameValidator.IsNullOrEmpty(currentTable))
            {
                throw new Exception("Can only modify cache while in a change set is active");
            }
        }

        public void Insert(SchemaTable row)
        {
            this.EnsureChangeSet();

            ItemList<QueryParameter> parameters = new ItemList<QueryParameter>();
            StringBuilder sql = this.BuildInsert(row, parameters);
            this.RunNonQuery(sql.ToString(), parameters);
        }

        private StringBuilder BuildInsert(SchemaTable row, ItemList<QueryParameter> parameters)
        {
            // Column positions are 1-based, and expression columns are left out of both lists.
            // Placeholders are numbered by column position, not by output order: schema rows
            // [expr, a, b] give "INSERT INTO t (a, b) VALUES (Pp2, Pp3)", where P is the session
            // prefix.
            int count = this.GetColumnCount(row);
            StringBuilder sql = new StringBuilder();
            string prefix = session.GetParameterPrefix();
            sql.Append("INSERT INTO ").Append(session.QuoteIdentifier(currentTable)).Append(" (");

            bool first = true;
            for (int i = 1; i <= count; i++)
            {
                if (this.IsExpression(row, i))
                {
                    continue;
                }

                if (!first)
                {
                    sql.Append(", ");
                }

                sql.Append(session.QuoteIdentifier(this.GetColumnName(row, i)));
                first = false;
            }

            sql.Append(") VALUES (");

            first = true;
            for (int i = 1; i <= count; i++)
            {
                if (this.IsExpression(row, i))
                {
                    continue;
                }

                if (!first)
                {
                    sql.Append(", ");
                }

                sql.Append(prefix + "p" + i);
                // Parameters are added unnamed and in the same order as the placeholders, so
                // values bind by position.
                parameters.Add(new QueryParameter(this.GetColumnDbType(row, i), this.GetValue(row, i)));
                first = false;
            }

            sql.Append(")");

            return sql;
        }

        /// <summary>
        /// Returns the number of rows updated. For a row with only key columns it runs a SELECT
        /// instead and returns 1 if a matching row exists, otherwise 0.
        /// </summary>
        private int Update(SchemaTable row)
        {
            this.EnsureChangeSet();

            ItemList<QueryParameter> parameters = new ItemList<QueryParameter>();
            bool[] isSelect = new bool[1];
            StringBuilder sql = this.BuildUpdate(row, parameters, isSelect);
            int result;

            if (isSelect[0])
            {
                this.PrepareReader(sql.ToString(), CommandBehavior.Default, parameters);

                // Only the first record is read, and only to test whether a row with the given key
                // exists.
                if (session.ReadNext())
                {
                    result = 1;
                }
                else
                {
                    result = 0;
                }
            }
            else
            {
                result = this.RunNonQuery(sql.ToString(), parameters);
            }

            return result;
        }

        private StringBuilder BuildUpdate(SchemaTable row, ItemList<QueryParameter> parameters, bool[] isSelect)
        {
            StringBuilder sql = new StringBuilder();
            isSelect[0] = false;
            string prefix = session.GetParameterPrefix();
            // Unlike BuildInsert, placeholders here are numbered one after another across SET and
            // WHERE. Schema [id (key), name, qty] gives "UPDATE t SET name = Pp1, qty = Pp2 WHERE
            // id = Pp3", with parameters added in the order name, qty, id.
            int index = 1;
            sql.Append("UPDATE ").Append(session.QuoteIdentifier(currentTable)).Append(" SET ");
            bool first = true;
            ItemList<int> keyColumns = new ItemList<int>();
            int count = this.GetColumnCount(row);

            for (int i = 1; i <= count; i++)
            {
                // Expression columns are never written, and key columns are held back for the
                // WHERE clause.
                if (this.IsExpression(row, i))
                {
                    continue;
                }

                if (this.IsKeyColumn(row, i))
                {
                    keyColumns.Add(i);
                    continue;
                }

                if (!first)
                {
                    sql.Append(", ");
                }

                sql.Append(session.QuoteIdentifier(this.GetColumnName(row, i))).Append(" = ").Append(prefix).Append("p").Append(index++);
                parameters.Add(new QueryParameter(this.GetColumnDbType(row, i), this.GetValue(row, i)));
                first = false;
            }

            // Every update matches rows by key, so a row whose schema has no key column throws
            // here, before any SQL runs.
            if (keyColumns.Size() <= 0)
            {
                throw new Exception("The primary keys are needed to update the cached rows.");
            }

            // If first is still true, no SET clause was written, which is only valid SQL as a
            // SELECT. The index was never advanced, so the key placeholders still start at p1 and
            // match the empty parameter list.
            if (first)
            {
                isSelect[0] = true;

                sql.Length = 0;
                sql.Append("SELECT * FROM ");
                sql.Append(session.QuoteIdentifier(currentTable));
            }

            first = true;
            sql.Append(" WHERE ");

            for (int i = 0; i < keyColumns.Size(); i++)
            {
                if (!first)
                {
                    sql.Append(" AND ");
                }

                int column = keyColumns.Get(i);
                sql.Append(session.QuoteIdentifier(this.GetColumnName(row, column))).Append(" = ").Append(prefix).Append("p").Append(index++);
                parameters.Add(new QueryParameter(this.GetColumnDbType(row, column), this.GetValue(row, column)));
                first = false;
            }

            return sql;
        }

        public string GetCatalogName()
        {
            return session.GetProviderName();
        }

        private bool IsExpression(SchemaTable row, int column)
        {
            // Callers pass 1-based positions and schema rows are 0-based, so the position is
            // decremented first; the same applies to the other schema accessors.
            column--;

            DataRow schemaRow = row.GetSchemaTable().Rows[column];
            // Each flag is read from the row's schema table; a DBNull cell makes the bool cast
            // throw InvalidCastException.
            return (bool)schemaRow["IsExpression"];
        }

        private object GetValue(SchemaTable row, int column)
        {
            column--;

            return row.GetValue(column);
        }

        private string GetColumnName(SchemaTable row, int column)
        {
            column--;

            DataRow schemaRow = row.GetSchemaTable().Rows[column];
            return (string)schemaRow["ColumnName"];
        }

        private int GetColumnCount(SchemaTable row)
        {
            return row.GetSchemaTable().Rows.Count;
        }

        private bool IsKeyColumn(SchemaTable row, int column)
        {
            column--;

            DataRow schemaRow = row.GetSchemaTable().Rows[column];
            return (bool)schemaRow["IsKey"];
        }

        private DbType GetColumnDbType(SchemaTable row, int column)
        {
            column--;

            DataRow schemaRow = row.GetSchemaTable().Rows[column];
            // The DataType cell holds a System.Type, which is mapped to the DbType used for the
            // parameter.
            Type type = (Type)schemaRow["DataType"];
            return ParameterLookup.ToDbType(type);
        }

        public void Upsert(SchemaTable row)
        {
            this.EnsureChangeSet();

            // The update is tried first, and the row is inserted only when no existing row matched
            // its key; this relies on the key columns that BuildUpdate requires.
            if (this.Update(row) <= 0)
            {
                this.Insert(row);
            }
        }

        public bool HasUserTables()
        {
            try
            {
                this.Acquire();

                string[] tables = session.GetTableNames();
                int count = 0;

                for (int i = 0; i < tables.Length; i++)
                {
                    // Both asys_tables and asys_tablecolumns start with this lower-cased prefix,
                    // so a count of two or more means the metadata tables exist. Any error is
                    // swallowed and the method returns false.
                    if (tables[i].ToLower().StartsWith("asys_table"))
                    {
                        count++;
                    }
                }

                if (count >= 2)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                this.Release();
            }

            return false;
        }

        public void CreateSystemTables()
        {
            // Each of the six metadata tables is dropped if present and recreated empty, so
            // existing metadata is discarded.
            this.Acquire();
            try
            {
                this.CreateTablesTable();
                this.CreateTableColumnsTable();
                this.CreateProceduresTable();
                this.CreateProcedureParametersTable();
                this.CreateConstraintsTable();
                this.CreateConstraintColumnsTable();
            }
            finally
            {
                this.Release();
            }
        }

        private void CreateSystemTable(string table, string[] columns, string key)
        {
            this.Acquire();

            try
            {
                ItemList<QueryParameter> parameters = new ItemList<QueryParameter>();
                StringBuilder sql;

                // TableExists takes its own Acquire and Release, and the outer Acquire keeps the
                // connection open across both calls.
                if (this.TableExists(table))
                {
                    this.RunNonQuery("DROP TABLE " + session.QuoteIdentifier(table), parameters);
                }

                sql = new StringBuilder("CREATE TABLE ");
                sql.Append(session.QuoteIdentifier(table)).Append(" (");
                // Columns are given as name/type pairs, so the array length must be even. For
                // example, {"Id", T, "TableName", T} gives "Id T, TableName T".
                for (int i = 0; i < columns.Length; i += 2)
                {
                    if (i > 0)
                    {
                        sql.Append(", ");
                    }

                    sql.Append(session.QuoteIdentifier(columns[i])).Append(" ").Append(columns[i + 1]);
                }

                // The primary key is always the single named column, quoted like the column names.
                sql.Append(", PRIMARY KEY (").Append(session.QuoteIdentifier(key)).Append("))");
                this.Log("Running command: " + sql, 2);
                this.RunNonQuery(sql.ToString(), parameters);
                this.Log("Command completed successfully: " + sql, 2);
            }
            finally
            {
                this.Release();
            }
        }

        private void CreateConstraintColumnsTable()
        {
            // Type names come from the session by generic type and size, so each engine gets its
            // own spelling of a 200-character string.
            string text = session.GetDataTypeName("string", 200);
            string[] columns = new string[6];

            columns[0] = "Id";
            columns[1] = text;
            columns[2] = "ConstraintId";
            columns[3] = text;
            columns[4] = "ColumnId";
            columns[5] = text;
            // The key is ColumnId, not Id, so each ColumnId value can appear only once in this
            // table.
            this.CreateSystemTable("asys_constraintcolumns", columns, "ColumnId");
        }

        private void CreateConstraintsTable()
        {
            string text = session.GetDataTypeName("string", 200);
            string shortText = session.GetDataTypeName("string", 40);
            string[] columns = new string[8];

            columns[0] = "Id";
            columns[1] = text;
            columns[2] = "TableName";
            columns[3] = text;
            columns[4] = "ConstraintName";
            columns[5] = text;
            columns[6] = "ConstraintType";
            columns[7] = shortText;
            this.CreateSystemTable("asys_constraints", columns, "Id");
        }

        private void CreateProcedureParametersTable()
        {
            string text = session.GetDataTypeName("string", 200);
            string shortText = session.GetDataTypeName("string", 10);
            // A size of 0 is passed for the int type.
            string number = session.GetDataTypeName("int", 0);
            string[] columns = new string[14];

            columns[0] = "Id";
            columns[1] = text;
            columns[2] = "ProcedureName";
            columns[3] = text;
            columns[4] = "ParameterName";
            columns[5] = text;
            columns[6] = "Ordinal";
            columns[7] = number;
            columns[8] = "Direction";
            columns[9] = shortText;
            columns[10] = "DataType";
            columns[11] = text;
            columns[12] = "Scale";
            columns[13] = number;
            this.CreateSystemTable("asys_procedureparameters", columns, "Id");
        }

        private void CreateProceduresTable()
        {
            string text = session.GetDataTypeName("string", 200);
            string[] columns = new string[6];

            columns[0] = "Id";
            columns[1] = text;
            columns[2] = "ProcedureName";
            columns[3] = text;
            columns[4] = "ProcedureType";
            columns[5] = text;
            this.CreateSystemTable("asys_procedures", columns, "Id");
        }

        private void CreateTableColumnsTable()
        {
            string text = session.GetDataTypeName("string", 200);
            string number = session.GetDataTypeName("int", 0);
            string[] columns = new string[18];

            columns[0] = "Id";
            columns[1] = text;
            columns[2] = "TableName";
            columns[3] = text;
            columns[4] = "ColumnName";
            columns[5] = text;
            columns[6] = "Ordinal";
            columns[7] = number;
            columns[8] = "IsNullable";
            columns[9] = number;
            columns[10] = "DataType";
            columns[11] = text;
            columns[12] = "IsDbGenerated";
            columns[13] = number;
            columns[14] = "IsOwnedByDB";
            columns[15] = number;
            columns[16] = "Scale";
            columns[17] = number;
            this.CreateSystemTable("asys_tablecolumns", columns, "Id");
        }

        private void CreateTablesTable()
        {
            string text = session.GetDataTypeName("string", 200);
            string[] columns = new string[10];

            columns[0] = "Id";
            columns[1] = text;
            columns[2] = "TableName";
            columns[3] = text;
            columns[4] = "TableType";
            columns[5] = text;
            columns[6] = "CatalogName";
            columns[7] = text;
            columns[8] = "SchemaName";
            columns[9] = text;
            this.CreateSystemTable("asys_tables", columns, "Id");
        }

        /// <summary>
        /// Writes one asys_tables row, then one asys_tablecolumns row per column, then the key
        /// constraint rows. The system tables must already exist, which CreateSystemTables ensures.
        /// </summary>
        public void SaveTable(string table, bool isView, ItemList<MIRORELItem> columns)
        {
            try
            {
                this.Acquire();
                this.SaveTableEntry(table, isView ? "VIEW" : "TABLE");

                foreach (MIRORELItem column in columns)
                {
                    this.SaveColumn(table, column);
                }

                this.SaveConstraints(table, columns);
            }
            finally
            {
                this.Release();
            }
        }

        private string ParameterName(string name)
        {
            // Placeholder names depend on the engine, so each one is the session prefix plus the
            // given name.
            string prefix = session.GetParameterPrefix();
            return prefix + name;
        }

        private void SaveConstraints(string table, ItemList<MIRORELItem> columns)
        {
            this.Acquire();

            try
            {
                ItemList<MIRORELItem> keys = new ItemList<MIRORELItem>();

                foreach (MIRORELItem column in columns)
                {
                    if (SchemaHelper.IsKey(column))
                    {
                        keys.Add(column);
                    }
                }

                if (keys.Size() > 0)
                {
                    // The constraint id and name are both "pk_" plus the table name; for example,
                    // table "orders" gives "pk_orders", and the constraint type is fixed text.
                    string sql = "INSERT INTO asys_constraints VALUES (" + this.ParameterName("p1") + "," + this.ParameterName("p2") + "," + this.ParameterName("p3") + ",'PRIMARY KEY')";
                    ItemList<QueryParameter> parameters = new ItemList<QueryParameter>();
                    string constraintId = "pk_" + table;
                    parameters.Add(new QueryParameter(DbSession.StringType, constraintId));
                    parameters.Add(new QueryParameter(DbSession.StringType, table));
                    parameters.Add(new QueryParameter(DbSession.StringType, constraintId));
                    this.RunNonQuery(sql, parameters);

                    // The same list is cleared and refilled for each key column, adding one
                    // asys_constraintcolumns row per key.
                    foreach (MIRORELItem key in keys)
                    {
                        parameters.Clear();
                        sql = "INSERT INTO asys_constraintcolumns VALUES (" + this.ParameterName("p1") + "," + this.ParameterName("p2") + "," + this.ParameterName("p3") + ")";
                        parameters.Add(new QueryParameter(DbSession.StringType, constraintId));
                        parameters.Add(new QueryParameter(DbSession.StringType, constraintId));
                        parameters.Add(new QueryParameter(DbSession.StringType, SchemaHelper.GetRowId(key)));
                        this.RunNonQuery(sql, parameters);
                    }
                }
            }
            finally
            {
                this.Release();
            }
        }

        private void SaveColumn(string table, MIRORELItem column)
        {
            this.Acquire();

            try
            {
                // The VALUES list is positional. The nine parameters fill the nine
                // asys_tablecolumns columns in the order CreateTableColumnsTable declares them, so
                // the Add calls below must follow that order.
                string sql = "INSERT INTO asys_tablecolumns VALUES (" + this.ParameterName("p1") + "," + this.ParameterName("p2") + "," + this.ParameterName("p3") + "," + this.ParameterName("p4") + "," + this.ParameterName("p5") + "," + this.ParameterName("p6") + "," + this.ParameterName("p7") + "," + this.ParameterName("p8") + "," + this.ParameterName("p9") + ")";
                ItemList<QueryParameter> parameters = new ItemList<QueryParameter>();
                parameters.Add(new QueryParameter(DbSession.StringType, SchemaHelper.GetRowId(column)));
                parameters.Add(new QueryParameter(DbSession.StringType, table));
                parameters.Add(new QueryParameter(DbSession.StringType, SchemaHelper.GetColumnName(column)));
                parameters.Add(new QueryParameter(DbSession.Int32Type, SchemaHelper.GetOrdinal(column)));
                parameters.Add(new QueryParameter(DbSession.Int32Type, SchemaHelper.IsNullable(column)));
                parameters.Add(new QueryParameter(DbSession.StringType, SchemaHelper.GetSystemDataType(column)));
                parameters.Add(new QueryParameter(DbSession.Int32Type, SchemaHelper.IsDbGenerated(column)));
                parameters.Add(new QueryParameter(DbSession.Int32Type, SchemaHelper.IsEditableKey(column)));
                parameters.Add(new QueryParameter(DbSession.Int32Type, SchemaHelper.GetFixedLength(column)));
                this.RunNonQuery(sql, parameters);
            }
            finally
            {
                this.Release();
            }
        }

        private void SaveTableEntry(string table, string tableType)
        {
            this.Acquire();

            try
            {
                // The table name fills both the Id and TableName columns; the last two values are
                // fixed text for the catalog and schema columns.
                string sql = "INSERT INTO asys_tables VALUES (" + this.ParameterName("p1") + "," + this.ParameterName("p2") + "," + this.ParameterName("p3") + "," + this.ParameterName("p4") + "," + this.ParameterName("p5") + ")";
                ItemList<QueryParameter> parameters = new ItemList<QueryParameter>();
                parameters.Add(new QueryParameter(DbSession.StringType, table));
                parameters.Add(new QueryParameter(DbSession.StringType, table));
                parameters.Add(new QueryParameter(DbSession.StringType, tableType));
                parameters.Add(new QueryParameter(DbSession.StringType, "RSSBus"));
                parameters.Add(new QueryParameter(DbSession.StringType, "Excel"));
                this.RunNonQuery(sql, parameters);
            }
            finally
            {
                this.Release();
            }
        }

        /// <summary>
        /// Writes the asys_procedures row first, then one asys_procedureparameters row per
        /// parameter item.
        /// </summary>
        public void SaveProcedures(string procedure, ItemList<MIRORELItem> procedureParameters)
        {
            this.Acquire();

            try
            {
                this.SaveProcedureEntry(procedure, "PROCEDURE");

                foreach (MIRORELItem parameter in procedureParameters)
                {
                    this.SaveProcedureParameter(procedure, parameter);
                }
            }
            finally
            {
                this.Release();
            }
        }

        private void SaveProcedureParameter(string procedure, MIRORELItem parameter)
        {
            this.Acquire();

            try
            {
                // Seven positional values fill the seven columns of asys_procedureparameters;
                // every value comes from an attribute of the parameter item.
                string sql = "INSERT INTO asys_procedureparameters VALUES (" + this.ParameterName("p1") + "," + this.ParameterName("p2") + "," + this.ParameterName("p3") + "," + this.ParameterName("p4") + "," + this.ParameterName("p5") + "," + this.ParameterName("p6") + "," + this.ParameterName("p7") + ")";
                ItemList<QueryParameter> parameters = new ItemList<QueryParameter>();
                parameters.Add(new QueryParameter(DbSession.StringType, parameter.GetAttr(SchemaHelper.MetaParameterIdAttr)));
                parameters.Add(new QueryParameter(DbSession.StringType, parameter.GetAttr(SchemaHelper.ParameterProcedureNameAttr)));
                parameters.Add(new QueryParameter(DbSession.StringType, parameter.GetAttr(SchemaHelper.ParameterNameAttr)));
                parameters.Add(new QueryParameter(DbSession.Int32Type, parameter.GetAttr(SchemaHelper.ParameterOrdinalAttr)));
                parameters.Add(new QueryParameter(DbSession.StringType, parameter.GetAttr(SchemaHelper.ParameterDirectionAttr)));
                parameters.Add(new QueryParameter(DbSession.StringType, parameter.GetAttr(SchemaHelper.ParameterDataTypeAttr)));
                parameters.Add(new QueryParameter(DbSession.Int32Type, parameter.GetAttr(SchemaHelper.ParameterScaleAttr)));
                this.RunNonQuery(sql, parameters);
            }
            finally
            {
                this.Release();
            }
        }

        private void SaveProcedureEntry(string procedure, string procedureType)
        {
            this.Acquire();

            try
            {
                // The procedure name fills both the Id and ProcedureName columns, so saving the
                // same procedure twice repeats the key.
                string sql = "INSERT INTO asys_procedures VALUES (" + this.ParameterName("p1") + "," + this.ParameterName("p2") + "," + this.ParameterName("p3") + ")";
                ItemList<QueryParameter> parameters = new ItemList<QueryParameter>();
                parameters.Add(new QueryParameter(DbSession.StringType, procedure));
                parameters.Add(new QueryParameter(DbSession.StringType, procedure));
                parameters.Add(new QueryParameter(DbSession.StringType, procedureType));
                this.RunNonQuery(sql, parameters);
            }
            finally
            {
                this.Release();
            }
        }

        protected internal void Log(string message, int level)
        {
            // Messages are dropped silently while no Logger is assigned; every call in this class
            // passes level 2.
            if (Logger != null)
            {
                Logger.Log(message, level);
            }
        }

    }
}
