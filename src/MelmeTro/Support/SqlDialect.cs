/*
 * Describes each database provider's SQL differences: column type names, identifier quoting,
 * parameter prefix, support for named parameters, and value coercion. It also creates a
 * DbConnection for the provider and lists its tables. GetDialect finds a dialect in a shared
 * static registry keyed by the upper-cased provider name. The registry is seeded with the SQL
 * Server, SQLite, MySQL and Oracle dialects, and other names fall back to a SchemaDialect that is
 * added to the registry on first use.
 */
using System;
using System.Data;

namespace MelmeTro.Support
{
	internal abstract class SqlDialect
	{
		/// <summary>
		/// Keys are upper-cased provider names, so lookups through GetDialect ignore case.
		/// </summary>
		public static LookupMap<String, SqlDialect> Dialects;

        static SqlDialect()
        {
            Dialects = new LookupMap<string, SqlDialect>();
            Dialects.Put(SqlServerDialect.SqlServerProvider.ToUpper(), new SqlServerDialect());
            Dialects.Put(SqliteDialect.SqliteProvider.ToUpper(), new SqliteDialect());
            Dialects.Put(MySqlDialect.MySqlProvider.ToUpper(), new MySqlDialect());
            Dialects.Put(OracleDialect.OracleProvider.ToUpper(), new OracleDialect());
        }

		public abstract String ProviderName();

		public abstract String TinyIntType();

		public abstract String IntType();

		public abstract String BigIntType();

		public abstract String FloatType();

		public abstract String DecimalType();

		public abstract String TimeType();

		public abstract String DateTimeType();

        public abstract String GetStringType(int length);

        /// <summary>
        /// The base quote is a double quote; the SQL Server and SQLite dialects use "[", and MySQL
        /// uses a backtick.
        /// </summary>
        public virtual string IdentifierQuote()
        {
			return "\"";
        }

		/// <summary>
		/// Tries three sources in turn, and each later one runs only if no connection exists yet.
		/// SQLite gets its adapter class, then a DbProviderFactories factory is tried by provider
		/// name, then the provider string is loaded as a type name and instantiated. Exceptions
		/// from the last two steps are swallowed, and a single exception is thrown only if all
		/// three fail.
		/// </summary>
		public virtual System.Data.Common.DbConnection CreateConnection(string connectionString)
		{
			string provider = this.ProviderName();
			System.Data.Common.DbConnection connection = null;

            // The comparison ignores case.
            bool check = !(String.Compare(provider, SqliteDialect.SqliteProvider, true) == 0);
            if (!check)
            {
                connection = new SqliteConnectionAdapter(); //special sqlite connection
            }

			check = !(connection == null);
			if (!check)
			{
				try
				{
					System.Data.Common.DbProviderFactory factory = System.Data.Common.DbProviderFactories.GetFactory(provider);
                    check = !(factory == null);
                    if (check)
					{
						connection = factory.CreateConnection();
					}
				}
				catch (System.Exception)
				{
				}
            }

			check = !(connection == null);
			if (!check)
			{
				try
				{
					System.Type type = System.Type.GetType(provider);
                    check = !(type == null);
					if (check)
					{
						object instance = System.Activator.CreateInstance(type);
                        // An instance that is not a DbConnection is discarded, which leaves
                        // connection null.
                        check = instance is System.Data.Common.DbConnection;
                        if (check)
						{
							connection = (System.Data.Common.DbConnection)instance;
						}
					}
                }
				catch (System.Exception)
				{
				}
			}

            check = !(connection == null);
			if (!check)
			{
				throw new System.Exception("Unable to establish a connection using provider: [" + provider + "]");
			}

			// The connection string is set only after a connection object exists; the connection
			// is not opened here.
			connection.ConnectionString = connectionString;
			return connection;
		}

		public virtual Boolean SupportsNamedParameters()
		{
			return false;
		}

		public virtual object CoerceValue(object value, DbType type)
		{
			return value;
		}

		public virtual String ParameterPrefix()
		{
			return "@";
		}

		/// <summary>
		/// This is the column read from the TABLES schema in GetTableNames; SqliteDialect changes
		/// it to "name".
		/// </summary>
		protected internal String TableNameColumn = "TABLE_NAME";
		public static SqlDialect GetDialect(String providerName)
		{
            SchemaDialect schemaDialect;

            SqlDialect dialect;

            // Unknown providers get a new SchemaDialect that is cached, so later calls with the
            // same name in any case return that same instance.
            bool missing = !Dialects.ContainsKey(providerName.ToUpper());
            if (!missing)
            {
                dialect = Dialects.Get(providerName.ToUpper());
            }
            else
            {
                schemaDialect = new SchemaDialect(providerName);
                Dialects.Put(providerName.ToUpper(), schemaDialect);
                dialect = schemaDialect;
            }
            return dialect;
		}
			
        public virtual string[] GetTableNames(System.Data.Common.DbConnection connection)
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            System.Data.DataTable tables = connection.GetSchema("TABLES");
            String column = this.TableNameColumn;

            System.Data.DataRow row;
            string[] result;

            // If the schema table lacks the name column, an empty array is returned.
            bool skip = !tables.Columns.Contains(column);
            if (!skip)
            {
                System.Collections.IEnumerator rows = tables.Rows.GetEnumerator();
                try
                {
                    while (rows.MoveNext())
                    {
                        row = (System.Data.DataRow)rows.Current;
                        names.Add(row[column].ToString());
                    }
                }
                finally
                {
                    System.IDisposable disposable = rows as System.IDisposable;
                    skip = disposable == null;
                    if (!skip)
                    {
                        disposable.Dispose();
                    }
                }
            }
            result = names.ToArray();
            return result;
        }
	}

	internal sealed class SqlServerDialect : SqlDialect
	{
		/// <summary>
		/// These bounds are what CoerceValue accepts for date values; a date outside them is turned
		/// into null.
		/// </summary>
		public static DateTime MaxDate = new DateTime(9999, 12, 31, 23, 59, 59, 0);
        public static DateTime MinDate = new DateTime(1753, 1, 1, 12, 0, 0, 0);

        public static String SqlServerProvider = "System.Data.SqlClient";

        public SqlServerDialect()
        {
        }

        public override String DateTimeType()
        {
			return "datetime2";
        }

		public override String FloatType()
		{
			return "float";
		}

		public override String BigIntType()
		{
			return "bigint";
		}

		public override String DecimalType()
		{
			return "decimal";
		}

		public override String TimeType()
		{
			return "time";
		}

		public override String IntType()
		{
			return "int";
		}

		public override String TinyIntType()
		{
			return "tinyint";
		}

		public override String GetStringType(int length)
		{
			string type;
            // For example, length 4000 gives "nvarchar(4000)" and 4001 gives "nvarchar(max)".
            bool fits = length <= 4000;
			if (!fits)
			{
				type = "nvarchar(max)";
			}
			else {
				type = "nvarchar(" + length + ")";
			}
			return type;
		}

		public override String ProviderName()
		{
			return SqlServerProvider;
		}

		public override string IdentifierQuote()
		{
			return "[";
		}

		public override Object CoerceValue(Object value, System.Data.DbType type)
		{
			object result = value;

			DbType dbType = type;

			switch (dbType)
			{
				case System.Data.DbType.Date:
				case System.Data.DbType.DateTime:
                case System.Data.DbType.DateTime2:
                case System.Data.DbType.DateTimeOffset:
					// Only DateTime instances are checked; other values, including DateTimeOffset
					// objects, pass through unchanged even for date types.
					bool outOfRange = value is System.DateTime;
					if (outOfRange)
					{
						DateTime date = (DateTime)value;
						// For example, a date in the year 1700 is below MinDate and is coerced to
						// null.
						outOfRange = date > MaxDate || date < MinDate;
						if (outOfRange)
						{
							result = null;
						}
					}
                    break;
			}
			return result;
		}
	}

    internal sealed class MySqlDialect : SqlDialect
    {
        public static String MySqlProvider = "MySql.Data.MySqlClient";

        public MySqlDialect()
        {
        }
        public override String ProviderName()
        {
            return MySqlProvider;
        }

        public override String DateTimeType()
        {
			return "datetime";
        }

		public override String TimeType()
		{
			return "time";
		}

        public override String FloatType()
        {
			return "double";
        }

        public override String DecimalType()
        {
			return "decimal";
        }

        public override String BigIntType()
        {
			return "bigint";
        }

        public override String IntType()
        {
			return "int";
        }

        public override String TinyIntType()
        {
			return "tinyint";
        }

        public override String GetStringType(int length)
        {
			string type;
            // For example, length 255 gives "varchar(255)" and 256 gives "longtext".
            bool fits = length <= 255;
			if (!fits)
			{
				type = "longtext";
			}
			else {
				type = "varchar(" + length + ")";
			}
			return type;
        }

		public override String IdentifierQuote()
        {
			return "`";
        }
    }

	/// <summary>
	/// Of the four built-in dialects, this is the only one that uses ":" as its parameter prefix
	/// and reports support for named parameters.
	/// </summary>
	internal sealed class OracleDialect : SqlDialect
	{
		public static String OracleProvider = "Oracle.DataAccess.Client";

        public override String DateTimeType()
		{
			return "DATE";
		}

		public override String TimeType()
		{
			return "DATE";
		}

		public override String FloatType()
		{
			return "Number";
		}

		public override String DecimalType()
		{
			return "decimal";
		}

		public override String BigIntType()
		{
			return "Number";
		}

		public override String IntType()
		{
			return "Number";
		}

		public override String TinyIntType()
		{
			return "Number";
		}

		public override String GetStringType(int length)
		{
			string type;
            // For example, lengths up to 4000 map to VARCHAR2(length), and anything longer maps to
            // CLOB.
            bool fits = length <= 4000;
			if (!fits)
			{
				type = "CLOB";
			}
			else {
				type = "VARCHAR2(" + length + ")";
			}
			return type;
		}

		public override String ParameterPrefix()
		{
			return ":";
		}

		public override Boolean SupportsNamedParameters()
		{
			return true;
		}

        public override String ProviderName()
        {
			return OracleProvider;
        }
    }

    internal sealed class SqliteDialect : SqlDialect
    {
        public static String SqliteProvider = "Community.CsharpSqlite.SQLiteClient.SqliteConnection";

        public SqliteDialect()
        {
            // SQLite's table schema exposes table names in a column called "name".
            TableNameColumn = "name";
        }

        public override String ProviderName()
        {
            return SqliteProvider;
        }

        public override object CoerceValue(object value, DbType type)
        {
            object result;
            bool present = !(value == null);
            if (!present)
            {
                result = null;
            }
            else
            {
                // Only values bound as DbType.Time are converted to their ToString text; all other
                // values are returned as given.
                present = !(type == System.Data.DbType.Time);
                if (!present)
                {
                    result = value.ToString();
                }
                else
                {
                    result = value;
                }
            }
            return result;
        }

        public override String TimeType()
        {
			return "datetime";
		}

        public override String DateTimeType()
        {
			return "datetime";
        }

        public override String FloatType()
        {
			return "double";
        }

        public override String DecimalType()
        {
			return "decimal";
        }

        public override String BigIntType()
        {
			return "bigint";
        }

        public override String IntType()
        {
			return "integer";
        }

        public override String TinyIntType()
        {
			return "tinyint";
        }

        public override String GetStringType(int length)
        {
			// There is no length threshold here; every length maps directly to nvarchar(length).
			return "nvarchar(" + length + ")";
        }

		public override String IdentifierQuote()
        {
			return "[";
        }
    }
}
