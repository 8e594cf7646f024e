using System;
using System.Data.MelmeTro.Excel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// A database server of the tests' own (mariadbd, Debian's mariadb-server): installed into a
    /// temporary folder, listening on the loopback address at a free port, stopped by its process
    /// id when the tests end.
    /// </summary>
    public sealed class MariaDbServer : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mariadb-" + Guid.NewGuid().ToString("N"));
        private readonly Process server;
        internal readonly string Connection;

        public MariaDbServer()
        {
            string options = "--no-defaults --user=" + Environment.UserName + " --datadir=" + Path.Combine(dir, "data");
            Directory.CreateDirectory(dir);
            Start("mariadb-install-db " + options + " --auth-root-authentication-method=normal --skip-test-db").WaitForExit();
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = Start("mariadbd " + options + " --bind-address=127.0.0.1 --port=" + port + " --socket=" + dir + "/mariadb.sock --pid-file=" + dir + "/mariadb.pid");
            Connection = "Server=127.0.0.1;Port=" + port + ";User Id=root;SslMode=None";
            // The server answers once it has started.
            for (int i = 0; ; i++)
                try { Read("CREATE DATABASE cache"); break; }
                catch (MySqlException) when (i < 300 && !server.HasExited) { Thread.Sleep(100); }
            Connection += ";Database=cache";
        }

        /// <summary>
        /// Runs a command whose output goes to server.log in the folder; exec keeps its process id
        /// (mariadbd is in /usr/sbin, which a user's PATH may lack).
        /// </summary>
        private Process Start(string command)
        {
            return Process.Start("sh", "-c \"PATH=$PATH:/usr/sbin exec " + command + " >>" + dir + "/server.log 2>&1\"");
        }

        /// <summary>
        /// The rows of a query, each as its values joined by ','.
        /// </summary>
        internal string[] Read(string sql)
        {
            using (MySqlConnection connection = new MySqlConnection(Connection))
            {
                connection.Open();
                using (MySqlDataReader reader = new MySqlCommand(sql, connection).ExecuteReader())
                    return Enumerable.Range(0, int.MaxValue).TakeWhile(_ => reader.Read()).Select(_ => string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i)))).ToArray();
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    [CollectionDefinition("MariaDB")]
    public class MariaDbCollection : ICollectionFixture<MariaDbServer>
    {
    }

    /// <summary>
    /// The cache in that server's database through the MySql.Data provider (registered in
    /// App.config), set by Other=CacheProvider=..;CacheConnection=.. on the workbook of CacheTests.
    /// </summary>
    [Collection("MariaDB")]
    public class MariaDbCacheTests
    {
        private readonly MariaDbServer server;
        private readonly CacheTests sheet = new CacheTests();
        private readonly string other;

        public MariaDbCacheTests(MariaDbServer server)
        {
            this.server = server;
            server.Read("DROP DATABASE cache; CREATE DATABASE cache");
            other = "Other=\"CacheProvider=MySql.Data.MySqlClient;CacheConnection='" + server.Connection + "'\"";
        }

        /// <summary>
        /// The rows a SELECT reads go to the cache table in the server; offline, a SELECT is
        /// answered from that table.
        /// </summary>
        [Fact]
        public void AutoCacheFillsTheTableThatOfflineReads()
        {
            using (ExcelConnection connection = sheet.Connect("Auto Cache=true;" + other))
                Assert.Equal(3, CacheTests.Select(connection, "SELECT * FROM People").Length);
            Assert.Equal(new[] { "2,Ann,3", "3,Bob,5", "4,Cy,1" }, server.Read("SELECT * FROM People ORDER BY ID"));
            server.Read("UPDATE People SET Qty = 9 WHERE Name = 'Cy'");
            using (ExcelConnection connection = sheet.Connect("Offline=true;" + other))
                Assert.Equal(new[] { "Cy,9", "Bob,5" }, CacheTests.Select(connection, "SELECT Name, Qty FROM People WHERE Qty > 4 ORDER BY Qty DESC"));
        }

        /// <summary>
        /// A provider named by its connection type takes its identifier quote from its
        /// GetSchema: backquotes for MariaDB.
        /// </summary>
        [Fact]
        public void CacheProviderByTypeNameQuotesAsTheServerDoes()
        {
            using (ExcelConnection connection = sheet.Connect(other.Replace("MySql.Data.MySqlClient;", "MySql.Data.MySqlClient.MySqlConnection, MySql.Data;")))
                Assert.Equal(3, CacheTests.Execute(connection, "CACHE People"));
            Assert.Equal(new[] { "2,Ann,3", "3,Bob,5", "4,Cy,1" }, server.Read("SELECT * FROM People ORDER BY ID"));
        }

        /// <summary>
        /// CACHE copies the rows its WHERE selects into the cache table, merged by key or, with
        /// TRUNCATE, in place of the rows there.
        /// </summary>
        [Fact]
        public void CacheCopiesTheSelectedRowsIntoTheTable()
        {
            using (ExcelConnection connection = sheet.Connect(other))
            {
                Assert.Equal(1, CacheTests.Execute(connection, "CACHE People WHERE Qty > 4"));
                Assert.Equal(new[] { "3,Bob,5" }, server.Read("SELECT * FROM People"));
                Assert.Equal(2, CacheTests.Execute(connection, "CACHE People WITH TRUNCATE WHERE Qty < 4"));
            }
            Assert.Equal(new[] { "2,Ann,3", "4,Cy,1" }, server.Read("SELECT * FROM People ORDER BY ID"));
        }

        /// <summary>
        /// A #Cache table is the table in the server: it is read and changed there.
        /// </summary>
        [Fact]
        public void CacheTableIsReadAndChangedThere()
        {
            using (ExcelConnection connection = sheet.Connect(other))
            {
                CacheTests.Execute(connection, "CACHE People");
                Assert.Equal(new[] { "Bob,5" }, CacheTests.Select(connection, "SELECT Name, Qty FROM [People#Cache] WHERE Qty > 4"));
                Assert.Equal(1, CacheTests.Execute(connection, "UPDATE [People#Cache] SET Qty = 7 WHERE Name = 'Ann'"));
            }
            Assert.Equal(new[] { "Ann,7" }, server.Read("SELECT Name, Qty FROM People WHERE Qty > 6"));
        }
    }
}
