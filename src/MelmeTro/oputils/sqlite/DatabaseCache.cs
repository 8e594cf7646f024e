using System;
using MelmeTro.Support;

namespace MelmeTro.oputils.sqlite
{
    /// <summary>
    /// The SQLite databases of the operations (Sql, the Excel queries): one in memory per call, or
    /// per name (the caller keeps a named one), with a TEXT table per feed.
    /// </summary>
    public static class DatabaseCache
    {
        public static SqliteDatabase CreateDatabase(string name) { return new SqliteDatabase(":memory:"); }

        public static void CloseDatabase(SqliteDatabase db)
        {
            if (db != null)
                db.Close();
        }

        public static void EnsureOpen(SqliteDatabase db)
        {
            if (db.IsClosed())
                db.Open();
        }

        public static void CreateTable(SqliteDatabase db, StringList columns, string table)
        {
            string sql = "CREATE TABLE " + Quote(table) + " (";
            for (int i = 0; i < columns.Count; i++)
                sql += (i > 0 ? ", " : "") + Quote((string)columns[i]) + " TEXT";
            DbHelper.ExecuteRaw(db, sql + ")");
        }

        /// <summary>
        /// INSERT INTO table (columns) VALUES (@p1, @p2, ...).
        /// </summary>
        public static string BuildInsert(string table, StringList columns)
        {
            string names = "", values = "";
            for (int i = 0; i < columns.Count; i++)
            {
                names += (i > 0 ? ", " : "") + Quote((string)columns[i]);
                values += (i > 0 ? ", " : "") + "@p" + (i + 1);
            }
            return "INSERT INTO " + Quote(table) + " (" + names + ") VALUES (" + values + ")";
        }

        private static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }
    }

    public static class TableBuilder
    {
        /// <summary>
        /// The columns of a feed's table: the attribute names of its first item.
        /// </summary>
        public static StringList GetColumnNames(FeedResponse item, bool unused) { return item.GetAttrNames("*"); }

        /// <summary>
        /// Binds the item's values of the columns, several values joined by separator.
        /// </summary>
        public static void BindValues(SqliteDatabase db, FeedResponse item, StringList columns, string separator)
        {
            foreach (string column in columns)
            {
                ObjectList values = item.GetValues(column, false);
                db.AddParameter(DbSession.StringType, values == null ? null : string.Join(separator, values.ToArray()));
            }
        }
    }
}
