using System;

namespace MelmeTro.Support {

    /// <summary>
    /// Shortcuts for common operations on a database session.
    /// </summary>
    internal class DbHelper {
        private DbHelper() {
        }

        /// <summary>
        /// Creates a session for the given provider and connection string.
        /// </summary>
        public static DbSession CreateSession(string driver, string connectionString) {
            return new DbSession(driver, connectionString);
        }

        /// <summary>
        /// Determines whether a table with the given name exists, opening the session if needed.
        /// </summary>
        public static bool TableExists(DbSession session, string table) {
            // Opens the session first, since GetTableNames throws on a session that was never
            // opened.
            if (session.IsClosed()) {
                session.Open();
            }
            string[] tables = session.GetTableNames();
            foreach (string name in tables) {
                if (StringUtil.EqualsIgnoreCase(name, table)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a SELECT statement for all columns of the table with an optional WHERE clause.
        /// </summary>
        public static string BuildSelect(DbSession session, string table, string where) {
            string sql = "SELECT * FROM " + session.QuoteIdentifier(table);
            // The WHERE text is appended verbatim, so it must already be valid SQL for the target
            // database.
            if (!(where == null || where.Equals(""))) {
                sql = sql + " WHERE " + where;
            }
            return sql;
        }

        /// <summary>
        /// Drops the table if it exists, opening the session if needed.
        /// </summary>
        public static void DropTable(DbSession session, string table) {
            if (session.IsClosed()) {
                session.Open();
            }
            // TableExists is checked first so dropping a missing table is a no-op instead of a
            // database error.
            if (TableExists(session, table)) {
                string sql = "DROP TABLE " + session.QuoteIdentifier(table);
                session.PrepareCommand(sql);
                session.Execute();
            }
        }

        /// <summary>
        /// Executes the statement as it is, opening the session if needed.
        /// </summary>
        public static void ExecuteRaw(DbSession session, string sql) {
            if (session.IsClosed()) {
                session.Open();
            }
            session.PrepareCommand(sql);
            session.Execute();
        }

        /// <summary>
        /// Executes the statement with the given values bound as string parameters in order.
        /// </summary>
        public static void ExecuteWithParameters(DbSession session, string sql, StringList values) {
            if (session.IsClosed()) {
                session.Open();
            }
            session.PrepareCommand(sql);
            // Every value is bound as a string parameter in list order, numbered from 1 by Exec.
            for (int i = 0; i < values.Size(); i++) {
                session.AddParameter(DbSession.StringType, values.GetAt(i));
            }
            session.Execute();
        }
    }
}
