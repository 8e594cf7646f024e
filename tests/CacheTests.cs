using System;
using System.Diagnostics;
using System.Data.MelmeTro.Excel;
using System.IO;
using System.Linq;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// The cache jobs through ExcelConnection on a workbook (sheet People: Name, Qty) with the
    /// provider's own scripts.
    /// </summary>
    public class CacheTests
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "cache-" + Guid.NewGuid().ToString("N"));
        private readonly string file;

        public CacheTests()
        {
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, "book.xlsx");
            EngineTests.Run("excelCreate?file=" + file + "&sheet=People&columnnames=Name, Qty");
            foreach (string row in new[] { "Ann=3", "Bob=5", "Cy=1" })
                Insert(row);
        }

        private void Insert(string row)
        {
            EngineTests.Run("excelInsertRow?file=" + file + "&sheet=People&cell#1=Name&value#1=" + row.Split('=')[0] + "&cell#2=Qty&value#2=" + row.Split('=')[1]);
        }

        /// <summary>
        /// An open connection to the workbook; the scripts are those beside the library unless
        /// Location is given.
        /// </summary>
        internal ExcelConnection Connect(string options)
        {
            string scripts = Path.Combine(Path.GetDirectoryName(typeof(ExcelConnection).Assembly.Location), "scripts");
            ExcelConnection connection = new ExcelConnection("Excel File=" + file + ";AutoDiscoverColumnType=true;" + (options.StartsWith("Location=") ? "" : "Location=" + scripts + ";") + options);
            connection.Open();
            return connection;
        }

        internal static string[] Select(ExcelConnection connection, string sql)
        {
            using (ExcelDataReader reader = new ExcelCommand(sql, connection).ExecuteReader())
                return Enumerable.Range(0, int.MaxValue).TakeWhile(_ => reader.Read()).Select(_ => string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i)))).ToArray();
        }

        internal static int Execute(ExcelConnection connection, string sql)
        {
            return new ExcelCommand(sql, connection).ExecuteNonQuery();
        }

        /// <summary>
        /// Rows go to the cache as the reader reads them, into cache.db in Location when no
        /// CacheLocation is given; a select of some of the columns cannot be cached.
        /// </summary>
        [Fact]
        public void AutoCacheWritesTheRowsReadToTheDefaultCacheFile()
        {
            foreach (string script in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(typeof(ExcelConnection).Assembly.Location), "scripts")))
                File.Copy(script, Path.Combine(dir, Path.GetFileName(script)));
            using (ExcelConnection connection = Connect("Location=" + dir + ";Auto Cache=true"))
            {
                using (ExcelDataReader reader = new ExcelCommand("SELECT * FROM People", connection).ExecuteReader())
                    Assert.True(reader.Read());
                Assert.True(File.Exists(Path.Combine(dir, "cache.db")));
                Assert.Equal(new[] { "2,Ann,3" }, Select(connection, "SELECT * FROM [People#Cache]"));
                Select(connection, "SELECT * FROM People WHERE Qty > 2");
                Assert.Equal(new[] { "2,Ann,3", "3,Bob,5" }, Select(connection, "SELECT * FROM [People#Cache]"));
                Assert.EndsWith("Unable to cache partial columns.", Assert.ThrowsAny<Exception>(() => Select(connection, "SELECT Name FROM People")).Message);
            }
        }
        /// <summary>
        /// CACHE copies the rows its WHERE selects and counts them; without TRUNCATE it merges by
        /// key, with TRUNCATE it replaces the cached table; a row that cannot be read fails the copy,
        /// which leaves the cached table as it was.
        /// </summary>
        [Fact]
        public void CacheStatementCopiesTheSheetIntoTheCache()
        {
            using (ExcelConnection connection = Connect("Cache Location=" + Path.Combine(dir, "c.db")))
            {
                Assert.Equal(1, Execute(connection, "CACHE People WHERE Qty > 4"));
                Assert.Equal(2, Execute(connection, "CACHE People WHERE Qty < 4"));
                Assert.Equal(new[] { "2,Ann,3", "3,Bob,5", "4,Cy,1" }, Select(connection, "SELECT * FROM [People#Cache] ORDER BY ID"));
                Assert.Equal(1, Execute(connection, "CACHE People WITH TRUNCATE WHERE Name = 'Cy'"));
                Assert.Equal(new[] { "4,Cy,1" }, Select(connection, "SELECT * FROM [People#Cache]"));
                Insert("Di=many");
                Assert.Equal("Input string was not in a correct format.", Assert.ThrowsAny<Exception>(() => Execute(connection, "CACHE People WITH TRUNCATE")).Message);
                Assert.Equal(new[] { "4,Cy,1" }, Select(connection, "SELECT * FROM [People#Cache]"));
            }
        }

        /// <summary>
        /// A #Cache table is the cached copy: it is read and changed without the sheet (parameter
        /// values as they are given), and a table never cached is an error.
        /// </summary>
        [Fact]
        public void CacheTablesAreTheCachedCopy()
        {
            using (ExcelConnection connection = Connect("Cache Location=" + Path.Combine(dir, "c.db")))
            {
                Assert.Contains("The table People does not exist in the Cache.", Assert.ThrowsAny<Exception>(() => Select(connection, "SELECT * FROM [People#Cache]")).Message);
                Execute(connection, "CACHE People");
                Assert.Equal(1, Execute(connection, "UPDATE [People#Cache] SET Qty = 7 WHERE Name = 'Ann'"));
                Assert.Equal(new[] { "Ann,7" }, Select(connection, "SELECT Name, Qty FROM [People#Cache] WHERE Qty > 6"));
                // A column of no table keeps the size SQLite gives it.
                using (ExcelDataReader reader = new ExcelCommand("SELECT COUNT(*) AS N FROM [People#Cache]", connection).ExecuteReader())
                    Assert.Equal(-1, reader.GetSchemaTable().Rows[0]["ColumnSize"]);
                Assert.Equal(new[] { "Ann,3" }, Select(connection, "SELECT Name, Qty FROM People WHERE Name = 'Ann'"));
                ExcelCommand update = new ExcelCommand("UPDATE [People#Cache] SET Name = @at, Qty = @qty WHERE ID = 3", connection);
                update.Parameters.AddWithValue("@at", new DateTime(2020, 1, 2, 3, 4, 5, 678));
                update.Parameters.AddWithValue("@qty", 1234567890123456d);
                Assert.Equal(1, update.ExecuteNonQuery());
                Assert.Equal(new[] { "2020-01-02 03:04:05.678" }, Select(connection, "SELECT Name FROM [People#Cache] WHERE Qty = 1234567890123456"));
            }
        }

        /// <summary>
        /// Offline, selects and the table's columns come from the cache (the workbook is gone);
        /// writes are refused and CACHE does nothing; with QueryPassthrough the SQL goes to the
        /// cache as it is.
        /// </summary>
        [Fact]
        public void OfflineAnswersFromTheCacheWithoutTheWorkbook()
        {
            string cache = "Cache Location=" + Path.Combine(dir, "c.db");
            using (ExcelConnection connection = Connect(cache))
                Execute(connection, "CACHE People");
            File.Delete(file);
            using (ExcelConnection connection = Connect(cache + ";Offline=true"))
            {
                // The column lookup while the cache is being read gives up on the locked file at once.
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Equal(new[] { "Bob" }, Select(connection, "MEMORYQUERY People 'SELECT Name FROM People WHERE Qty > 4'"));
                Assert.InRange(watch.Elapsed.TotalSeconds, 0, 10);
                Assert.Equal(new[] { "Bob", "Ann" }, Select(connection, "SELECT Name FROM People WHERE Qty > 2 ORDER BY Qty DESC"));
                Assert.Equal(new[] { "ID:True", "Name:False", "Qty:False" }, connection.GetSchema("Columns", new[] { "People" }).Select().Select(r => r["ColumnName"] + ":" + r["IsKey"]));
                Assert.Equal("The specified command cannot be executed when offline.", Assert.ThrowsAny<Exception>(() => Execute(connection, "INSERT INTO People (Name, Qty) VALUES ('Di', 4)")).Message);
                Assert.Equal(0, Execute(connection, "CACHE People"));
            }
            using (ExcelConnection connection = Connect(cache + ";Offline=true;Other=QueryPassthrough=true"))
                Assert.Equal(new[] { "Bob,10" }, Select(connection, "SELECT Name, Qty * 2 FROM People WHERE Qty > 4"));
        }

        /// <summary>
        /// QueryCache=n keeps a SELECT * for n seconds (a row added to the workbook meanwhile is not
        /// seen); a write through the connection drops it.
        /// </summary>
        [Fact]
        public void QueryCacheAnswersRepeatedSelectsUntilAWrite()
        {
            using (ExcelConnection connection = Connect("Other=QueryCache=60"))
            {
                Assert.Equal(3, Select(connection, "SELECT * FROM People").Length);
                Insert("Di=4");
                Assert.Equal(3, Select(connection, "SELECT * FROM People").Length);
                Execute(connection, "UPDATE People SET Qty = 6 WHERE ID = 2");
                Assert.Equal(new[] { "2,Ann,6", "3,Bob,5", "4,Cy,1", "5,Di,4" }, Select(connection, "SELECT * FROM People"));
            }
        }

        /// <summary>
        /// The metadata tables list each key column of a table's primary key.
        /// </summary>
        [Fact]
        public void MetaQueryListsEveryKeyColumn()
        {
            foreach (string script in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(typeof(ExcelConnection).Assembly.Location), "scripts")))
                File.Copy(script, Path.Combine(dir, Path.GetFileName(script)));
            File.WriteAllText(Path.Combine(dir, "Pairs.rsd"), "<mirorel:info title=Pairs methods='GET,POST'><attr name=A iskey=true/><attr name=B iskey=true/><attr name=V/></mirorel:info>");
            using (ExcelConnection connection = Connect("Location=" + dir + ";Cache Location=" + Path.Combine(dir, "c.db")))
                Assert.Equal(new[] { "pk_Pairs,[Pairs][A]", "pk_Pairs,[Pairs][B]", "pk_People,[People][ID]" }, Select(connection, "METAQUERY 'SELECT ConstraintId, ColumnId FROM asys_constraintcolumns ORDER BY ColumnId'"));
        }

        /// <summary>
        /// METAQUERY runs on the metadata tables the scripts fill; LOADMEMORYQUERY loads a
        /// select's rows into the cache, which MEMORYQUERY then queries.
        /// </summary>
        [Fact]
        public void MetaMemoryAndLoadMemoryQueries()
        {
            using (ExcelConnection connection = Connect("Cache Location=" + Path.Combine(dir, "c.db")))
            {
                Assert.Equal(new[] { "People,ID,int", "People,Name,string", "People,Qty,double" }, Select(connection, "METAQUERY 'SELECT TableName, ColumnName, DataType FROM asys_tablecolumns ORDER BY Ordinal'"));
                Execute(connection, "LOADMEMORYQUERY 'SELECT * FROM People WHERE Qty > 2'");
                Assert.Equal(new[] { "Bob,5" }, Select(connection, "MEMORYQUERY People 'SELECT Name, Qty FROM People WHERE Qty > 4'"));
                Assert.Equal(new[] { "2" }, Select(connection, "MEMORYQUERY People 'SELECT COUNT(*) FROM People'"));
            }
        }
    }
}
