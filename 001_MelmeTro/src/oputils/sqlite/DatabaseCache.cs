using MelmeTro.Support;

namespace MelmeTro.oputils.sqlite
{
    /// <summary>
    /// Helpers for the SQLite databases of the operations.
    /// </summary>
    public static class DatabaseCache
    {
        /// <summary>
        /// Prepares a new connection; nothing is needed for SQLite.
        /// </summary>
        public static void PY(SqliteDatabase db) { }

        /// <summary>
        /// The INSERT statement for the columns, with the values as parameters @p1..@pn.
        /// </summary>
        public static string Ps(string table, StringList columns)
        {
            string names = "", values = "";
            for (int i = 0; i < columns.Count; i++)
            {
                names += (i > 0 ? "," : "") + "[" + columns[i] + "]";
                values += (i > 0 ? "," : "") + "@p" + (i + 1);
            }
            return "INSERT INTO [" + table + "] (" + names + ") VALUES (" + values + ")";
        }

        public static void PQ(SqliteDatabase db, string sql) { DbHelper.ExecuteRaw(db, sql); }
    }
}
