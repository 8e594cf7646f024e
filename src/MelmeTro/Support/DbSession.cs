using System;
using System.Data;
using System.Data.Common;

namespace MelmeTro.Support {

    /// <summary>
    /// Database session for actual manipulation of db data structures.
    /// </summary>
    public class DbSession {
        /// <summary>
        /// Mutable static aliases for the DbType values bound by callers such as DbHelper;
        /// reassigning one changes the type every later session binds.
        /// </summary>
        public static DbType StringType = DbType.String;
        public static DbType Int32Type = DbType.Int32;
        public static DbType DoubleType = DbType.Double;
        public static DbType Int64Type = DbType.Int64;
        public static DbType DateTimeType = DbType.DateTime;
        public static DbType DecimalType = DbType.Decimal;
        public static DbType TimeType = DbType.Time;

        /// <summary>
        /// Null until Open succeeds; IsClosed treats null as closed, and CloseAll sets it back to
        /// null.
        /// </summary>
        private DbConnection connection;
        private DbDataReader reader;
        /// <summary>
        /// Pending parameters for the next Exec; cleared by PrepareCommand and again after every
        /// Exec, so values never carry over to another statement.
        /// </summary>
        private ItemList<QueryParameter> parameters = new ItemList<QueryParameter>();
        private int rowsAffected;
        private DbCommand cmd;
        private string connectionString;
        private string providerName;
        private SqlDialect dialect;
        private CommandBehavior readerBehavior = CommandBehavior.Default;
        private DbTransaction transaction = null;

        /// <summary>
        /// Provider used by Open when the session was built with a null or empty provider name.
        /// </summary>
        private static string defaultProvider = SqliteDialect.SqliteProvider;


        /// <summary>
        /// Construct an object for the given provider name. An empty provider name
        /// falls back to the SQLite provider when the session is opened.
        /// </summary>
        /// <param name="driver">Name of the provider to use</param>
        /// <param name="connectionString">Connection string to use when connecting to db</param>
        public DbSession(String driver, String connectionString) {
            // Only the connection string is checked here; the provider name may be null or empty
            // and is resolved in Open.
            if (connectionString == null) {
                throw new InvalidOperationException("Connection string can not be null.");
            }
            this.connectionString = connectionString;
            this.providerName = driver;
        }

        /// <summary>
        /// Returns the friendly name of the target driver
        /// </summary>
        /// <returns>String The name of the driver.</returns>
        public String GetProviderName() {
            return this.providerName;
        }

        /// <summary>
        /// Determines if the connection state is closed or not yet open.
        /// </summary>
        /// <returns>bool True / False OPEN / CLOSED</returns>
        public bool IsClosed() {
            if (connection == null)
                return true;
            else
                return connection.State == ConnectionState.Closed;
        }

        /// <summary>
        /// Connects to the database with the provider specified in the constructor.
        /// </summary>
        public void Open() {
            // Opening twice is a no-op, so helpers can call Open whenever IsClosed reports true.
            if (!this.IsClosed()) return;

            if (this.providerName == null || this.providerName.Length == 0) {
                // Overwrites dbname, so GetProviderName reports the SQLite provider afterwards and
                // ApplySqlitePragmas recognises the session as SQLite.
                this.providerName = defaultProvider;
            }

            this.dialect = SqlDialect.GetDialect(this.providerName);
            this.connection = dialect.CreateConnection(this.connectionString);

            // Dialects may hand back a connection that is already open, as SchemaDialect does;
            // opening it again would throw.
            if (this.connection.State == ConnectionState.Closed) {
                this.connection.Open();
            }

            this.ApplySqlitePragmas();
        }

        /// <summary>
        /// Specialized pragma for SQLite connections with no recovery,
        /// just very quick insert time.
        /// </summary>
        private void ApplySqlitePragmas() {
            if (! SqliteDialect.SqliteProvider.ToLower().Equals(this.GetProviderName().ToLower())) {
                return;
            }
            try {
                this.Prepare("PRAGMA journal_mode = MEMORY;");
                this.Prepare("PRAGMA synchronous = OFF;");
                this.Prepare("PRAGMA auto_vacuum = 1;");
                this.Prepare("PRAGMA count_changes = 0;");
            }
            catch(Exception) {

            }
        }

        /// <summary>
        /// Helper function.. shortcut method to streamline common function and execute
        /// to accomplish a prepare statement. 
        /// </summary>
        /// <param name="sql">String of the SQL</param>
        private void Prepare(String sql) {
            this.PrepareCommand(sql);
            this.Execute();
        }

        /// <summary>
        /// Begins a transaction on the open connection; the commands prepared after it run in it
        /// until CommitTransaction or RollbackTransaction.
        /// </summary>
        public void BeginTransaction() {
            transaction = connection.BeginTransaction();
        }

        /// <summary>
        /// Call this to commit a transaction for immediate repsonse and finalization
        /// no need to call close.
        /// </summary>
        public void CommitTransaction() {
            // With no transaction in progress, commit and rollback silently do nothing.
            if (transaction != null) {
                transaction.Commit();
                transaction = null;
            }
        }

        /// <summary>
        /// Call this function to roll back the active connection
        /// no need to call close. 
        /// </summary>
        public void RollbackTransaction() {
            if (transaction != null) {
                transaction.Rollback();
                transaction = null;
            }
        }

        /// <summary>
        /// Determines the command type to use when running the next execute or open reader command.
        /// The default behavior is set to CommandBehavior.Default
        /// </summary>
        /// <param name="behavior">CommandBehavior of the next stmt execution</param>
        public void SetCommandBehavior(CommandBehavior behavior) {
            this.readerBehavior = behavior;
        }

        /// <summary>
        /// Close effectively releases the database connection and all associated resources
        /// </summary>
        public void CloseAll() {
            // Each resource is released in its own try so one failure does not stop the rest from
            // closing; the caught exceptions are kept in locals and not rethrown.
            Exception eReader = null;
            Exception eCmd = null;
            Exception eConnection = null;
            Exception eTransaction = null;

            try {
                if (reader != null) {
                    reader.Close();
                    reader = null;
                }
            } catch (Exception e) {
                eReader = e;
            }

            try {
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            } catch (Exception e) {
                eCmd = e;
            }

            try {
                if (connection != null) {
                    connection.Close();
                    connection.Dispose();
                    connection = null;
                }
            } catch (Exception e) {
                eConnection = e;
            }
            try {
                // The transaction is disposed after its connection has already been closed.
                if (transaction != null) {
                    transaction.Dispose();
                    transaction = null;
                }
            } catch (Exception e) {
                eTransaction = e;
            }
        }

        /// <summary>
        /// Compiles the given SQL insert or retrieve command
        /// </summary>
        /// <param name="stmt">String of the SQL statement to compile</param>
        public void PrepareCommand(String stmt) {
            // Throws when the session is not open, before any state is touched.
            this.CleanupPrior();
            if (reader != null) {
                try { reader.Close(); } catch (Exception) { }
            }
            if (cmd != null) {
                try { cmd.Dispose(); } catch (Exception) { }
            }
            // Preparing a statement drops any parameters added earlier and resets the row count
            // and reader behaviour, so parameters and SetCommandBehavior must follow
            // PrepareCommand.
            parameters.Clear();
            rowsAffected = -1;
            readerBehavior = CommandBehavior.Default;

            // The previous reader and command were closed above but not nulled; they are replaced
            // here.
            cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = stmt;
        }

        /// <summary>
        /// Executes an insert / update / create / delete SQL statement
        /// </summary>
        public void Execute() {
            this.Exec(false);
        }

        /// <summary>
        /// Executes a Query which can possibly return rows for application iteration and parsing
        /// </summary>
        public void ExecuteQuery() {
            this.Exec(true);
        }

        /// <summary>
        /// Binds the given data to the current SQL as the next unnamed parameter
        /// </summary>
        /// <param name="type">DbType The type of the value we're passing</param>
        /// <param name="value">Object Value to insert</param> 
        public void AddParameter(DbType type, object value) {
            parameters.Add(new QueryParameter(type, value));
        }

        /// <summary>
        /// Add a custom parameter class to the list
        /// </summary>
        /// <param name="param">QueryParameter to add</param>
        public void AddQueryParameter(QueryParameter param) {
            parameters.Add(param);
        }

        /// <summary>
        /// Returns the data reader during or after a Query execution
        /// </summary>
        /// <returns>IDataReader</returns>
        public IDataReader GetReader() {
            this.ThrowNoResults();
            return reader;
        }

        private void Exec(bool resultSet) {
            if (cmd == null) {
                throw new InvalidOperationException("No prepared statement to execute.");
            }

            // Every parameter name is built from the dialect prefix, e.g. prefix "@" gives "@p1",
            // "@p2" for unnamed parameters.
            String parameterPrefix = this.GetParameterPrefix();

            // Clears parameters left on this command by an earlier Exec, so executing the same
            // prepared command twice does not duplicate them.
            cmd.Parameters.Clear();

            // An open reader is closed before executing, since many providers allow only one open
            // reader per connection.
            if (reader != null) {
                reader.Close();
                reader = null;
            }

            rowsAffected = -1;
            DbParameter parameter;
            object value;
            // Unnamed parameters are numbered from 1 in the order they were added; named ones do
            // not consume a number.
            int nextNumber = 1;
            for (int i = 0; i < parameters.Size(); i++) {
                QueryParameter queryParameter = parameters.Get(i);
                value = dialect.CoerceValue(queryParameter.GetValue(), queryParameter.GetDbType());
                parameter = cmd.CreateParameter();
                if (queryParameter.HasName()) {
                    parameter.ParameterName = parameterPrefix + queryParameter.GetName();
                } else {
                    parameter.ParameterName = parameterPrefix + "p" + (nextNumber++);
                }
                parameter.DbType = queryParameter.GetDbType();
                // A null value is bound as DBNull because ADO.NET providers reject a plain null
                // parameter value.
                parameter.Value = (value == null ? (object)DBNull.Value : value);

                cmd.Parameters.Add(parameter);
            }

            if (resultSet) {
                // reader_behavior is reset to Default by PrepareCommand, so SetCommandBehavior
                // applies only to the statement prepared before it.
                reader = cmd.ExecuteReader(readerBehavior);
            } else {
                rowsAffected = cmd.ExecuteNonQuery();
            }
            
            // Parameters are consumed by one execution; a repeated Execute binds none unless they
            // are added again.
            parameters.Clear();
        }

        /// <summary>
        /// Returns the number of fields from the current result
        /// </summary>
        /// <returns>int Number of fields in Result</returns>
        public int GetFieldCount() {
            this.ThrowNoResults();
            return reader.FieldCount;
        }

        /// <summary>
        /// Returns the next step iterator (boolean) if there is a new result set
        /// in the Query result output.
        /// </summary>
        /// <returns>bool Yes or no if no more data to walk</returns>
        public bool ReadNext() {
            this.ThrowNoResults();
            return reader.Read();
        }

        /// <summary>
        /// Returns the column name of the current result row field (index)
        /// </summary>
        /// <param name="index">Index of the column in the result to determine the name. The left most field is 0</param>
        /// <returns>string Name of the column name</returns>
        public string GetColumnName(int index) {
            this.ThrowNoResults();
            return this.reader.GetName(index);
        }

        /// <summary>
        /// Returns the total number of affected SQL rows after an Execute() command
        /// </summary>
        /// <returns>int Number of rows affected.</returns>
        public int GetRecordsAffected() {
            // Stays -1 after PrepareCommand and after ExecuteQuery; only Execute sets a real
            // count.
            return rowsAffected;
        }

        /// <summary>
        /// Returns the string value of the given column in the current row of the result.
        /// </summary>
        /// <param name="index">int Index of the column in the result. Left most = 0</param>
        /// <returns>String, or null for NULL</returns>
        public String GetString(int index) {
            this.ThrowNoResults();
            return this.reader.IsDBNull(index) ? null : this.reader.GetString(index);
        }

        /// <summary>
        /// This function quotes a string value (KEY) using the identifier quote
        /// of the open DB connection.
        /// </summary>
        /// <param name="identifier">The key to quote (table name, column name, etc)</param>
        /// <returns>String The quoted version of the key on the database.</returns>
        public String QuoteIdentifier(String identifier) {
            // Null and empty names are returned unchanged, without quotes.
            if (identifier == null || identifier.Length <= 0) return identifier;
            String quote = this.dialect.IdentifierQuote();
            // When the dialect supports named parameters, plain names of letters, digits and
            // underscores are left unquoted, e.g. "Sales_2020" stays bare while "Sales 2020" is
            // quoted.
            if (this.dialect.SupportsNamedParameters() && !this.NeedsQuoting(identifier)) return identifier;
            // Embedded closing characters are doubled, e.g. a]b becomes [a]]b] and a"b becomes
            // "a""b".
            if (quote.Contains("[")) {
                return "[" + identifier.Replace("]", "]]") + "]";
            }
            else if (quote.Contains("`")) {
                return "`" + identifier.Replace("`", "``") + "`";
            }
            else {
                return "\"" + identifier.Replace("\"", "\"\"") + "\"";
            }
        }

        /// <summary>
        /// True when the name contains any character other than a letter, digit or underscore.
        /// </summary>
        private bool NeedsQuoting(String str) {
            int i = 0;
            while (i < str.Length) {
                if (!(char.IsLetterOrDigit(str[i]) || str[i] == '_')) return true;
                i++;
            }
            return false;
        }

        /// <summary>
        /// Returns the string (String) definition of the SQL Column Definition for a given
        /// type name; unknown types map to the string column type.
        /// </summary>
        /// <param name="type">The string name of the type for example int64, int32… or other value types</param>
        /// <param name="max">The requested size of a string column</param>
        /// <returns>String The definition for the given type on the database.</returns>
        public String GetDataTypeName(String type, int max) {
            // A null or empty type name is treated as "string".
            if (type == null || type.Length <= 0) {
                type = "string";
            }
            Type clrType = ParameterLookup.ToClrType(type);

            // Booleans are stored in the small integer column, matching QueryParameter converting
            // them to 1 or 0.
            if (clrType == typeof(byte) || clrType == typeof(bool)) {
                return dialect.TinyIntType();
            }

            if (clrType == typeof(int)) {
                return dialect.IntType();
            }

            if (clrType == typeof(long)) {
                return dialect.BigIntType();
            }

            if (clrType == typeof(double)) {
                return dialect.FloatType();
            }

            if (clrType == typeof(DateTime)) {
                return dialect.DateTimeType();
            }

            if (clrType == typeof(decimal)) {
                return dialect.DecimalType();
            }

            if (clrType == typeof(TimeSpan)) {
                return dialect.TimeType();
            }
            // String columns are never narrower than 2000: max 50 gives size 2000 and max 4000
            // gives 4000.
            return dialect.GetStringType(Math.Max(2000, max));
        }

        /// <summary>
        /// Fetch a list of table names from the database.
        /// </summary>
        /// <returns>String[] The table names.</returns>
        public String[] GetTableNames() {
            // Throws when the session has not been opened.
            this.CleanupPrior();

            return this.dialect.GetTableNames(connection);
        }

        /// <summary>
        /// Checks the status and object hook @ connection during request to 
        /// ensure it is not NULL or assigned.
        /// </summary>
        private void CleanupPrior() {
            if (connection == null)
                throw new InvalidOperationException("You cannot operate on a JavaDb before opening it.");
        }

        /// <summary>
        /// checks the status and ensures reader object isn't null
        /// </summary>
        private void ThrowNoResults() {
            if (reader == null)
                throw new InvalidOperationException("No result set is currently available.");
        }

        /// <summary>
        /// Returns the character which is used for depecting data parameters.
        /// Examples =
        /// SELECT blah FROM x WHERE id = @variable
        /// SELECT blah FROM x WHERE id = ?
        /// </summary>
        /// <returns>String The parameter prefix.</returns>
        public String GetParameterPrefix() {
            return dialect.ParameterPrefix();
        }
    }


    /**
    * This class encapsulates a datum to bind as a parameter of the
    * current database command.
    */
    public class QueryParameter {
        private DbType type;
        private object value;
        private String name;

        /**
         * Constructs a parameter with the given type and data.
         * @param type DbType defining the field type
         * @param value the value, converted to the given type where possible.
         */
        public QueryParameter(DbType type, object value) {
            this.type = type;
            this.value = this.CastInputParameter(type, value);
        }


        /// <summary>
        /// Conversion goes through ToString and Parse, so it uses the current culture; when parsing
        /// fails the exception is swallowed and the value is kept unconverted. A Double or DateTime
        /// value already of that type is kept as it is, with all its digits and fractions of a
        /// second.
        /// </summary>
        private object CastInputParameter(DbType type, object value) {
            if (value == null) return null;

            try {
                switch (type) {
                    case DbType.UInt16:
                    case DbType.UInt32:
                        // UInt16 and UInt32 return the parsed value directly, so a value above
                        // uint range falls back to the original object.
                        return uint.Parse(value.ToString());
                    case DbType.UInt64:
                        value = ulong.Parse(value.ToString());
                        break;
                    case DbType.Boolean:
                        // Booleans become 1 or 0 after parsing their text, e.g. "True" gives 1;
                        // the DbType stays Boolean.
                        value = bool.Parse(value.ToString()) ? 1 : 0;
                        break;
                    case DbType.Byte:
                    case DbType.Int16:
                    case DbType.Int32:
                    case DbType.SByte:
                        // A bool given for a Byte, Int16, Int32 or SByte parameter becomes 1 or 0
                        // instead of failing to parse.
                        if (value is Boolean)
                            value = (Boolean)value ? 1 : 0;
                        else
                            value = Int32.Parse(value.ToString());
                        break;
                    case DbType.Int64:
                        value = Int64.Parse(value.ToString());
                        break;
                    case DbType.Single:
                        value = float.Parse(value.ToString());
                        break;
                    case DbType.Double:
                        value = value is Double ? value : Double.Parse(value.ToString());
                        break;
                    case DbType.Decimal:
                        value = decimal.Parse(value.ToString());
                        break;
                    case DbType.DateTime:
                        value = value is DateTime ? value : DateTime.Parse(value.ToString());
                        break;
                    case DbType.Time:
                        value = TimeSpan.Parse(value.ToString());
                        break;
                }
            }
            catch (Exception) {
                
            }
            return value;
        }

        /**
         * Returns the datatype
         * @return DbType datatype
         */
        public DbType GetDbType() {
            return this.type;
        }

        /**
         * Returns the object of the actual data value assigned.
         * @return Object The value assigned.
         */
        public object GetValue() {
            return this.value;
        }

        /**
         * returns the embedded binding name of the parameter
         * @return string the name assigned.
         */
        public String GetName() {
            return this.name;
        }

        /**
         * Sets the embedded name of the bound parameter
         * @param string String name assigned to the parameter during compile
         */
        public void SetName(String name) {
            this.name = name;
        }

        /// <summary>
        /// Returns true if a name is assigned
        /// </summary>
        /// <returns>bool True if the parameter has a name</returns>
        public bool HasName() {
            // An empty name counts as no name, so the parameter is numbered automatically in Exec.
            return this.name != null && this.name.Length > 0;
        }
    }
}
