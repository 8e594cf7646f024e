using System;
using System.Data;
using MelmeTro.Support;

namespace MelmeTro.oputils.sqlite
{
    /// <summary>
    /// A session on a SQLite database named by its file (":memory:" for a private one in memory),
    /// under the names the operations use.
    /// </summary>
    public class SqliteDatabase : DbSession
    {
        public SqliteDatabase(string name) : base(SqliteDialect.SqliteProvider, "data source=file:" + name) { }

        public void Close() { CloseAll(); }

        public void PrepareStatement(string sql) { PrepareCommand(sql); }

        public void ExecuteReader() { ExecuteQuery(); }

        public bool Next() { return ReadNext(); }

        public int GetColumnCount() { return GetFieldCount(); }

        /// <summary>
        /// The value, or null for NULL.
        /// </summary>
        public object GetValue(int index) { object value = GetReader().GetValue(index); return value == DBNull.Value ? null : value; }

        /// <summary>
        /// Binds the value as the next unnamed parameter (@p1, @p2, ...), typed by its own type.
        /// </summary>
        public void AddParameter(object value) { AddParameter(value == null ? DbType.Object : ParameterLookup.ToDbType(value.GetType()), value); }

        public void ExecuteNonQuery() { Execute(); }
    }
}
