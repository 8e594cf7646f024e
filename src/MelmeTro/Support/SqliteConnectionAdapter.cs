using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace MelmeTro.Support
{
    /// <summary>
    /// The cache's SQLite connection: Microsoft.Data.Sqlite over the system's libsqlite3. It takes
    /// "data source=file:&lt;path&gt;" (a '\' in the path is read as '/') or
    /// "data source=file::memory:", pools nothing, waits 1 s on a locked file, and lists the tables in the "name" column of
    /// GetSchema("TABLES").
    /// </summary>
    internal sealed class SqliteConnectionAdapter : SqliteConnection
    {
        static SqliteConnectionAdapter()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        public override string ConnectionString
        {
            get { return base.ConnectionString; }
            set
            {
                SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(value);
                builder.DataSource = builder.DataSource.Replace('\\', '/');
                builder.Pooling = false;
                // A locked file fails after 1 s, not 30: a session opened while another reads the
                // file (its PRAGMA auto_vacuum write) gives up and goes on.
                builder.DefaultTimeout = 1;
                base.ConnectionString = builder.ToString();
            }
        }

        public override DataTable GetSchema(string collectionName)
        {
            if (!string.Equals(collectionName, "TABLES", StringComparison.OrdinalIgnoreCase))
                return base.GetSchema(collectionName);
            DataTable tables = new DataTable("TABLES");
            tables.Columns.Add("name", typeof(string));
            using (SqliteCommand command = CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        tables.Rows.Add(reader.GetString(0));
            }
            return tables;
        }
    }
}
