/*
 * Runs the provider end to end under xUnit. xUnit creates a new class instance for each test, so
 * each test gets its own temporary directory. Connect builds a workbook through the engine's own
 * scripts, then opens a connection with the given extra options. The tests fill and update through
 * adapters, run script files as stored procedures and views, and read schemas, last results and
 * the log file.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.MelmeTro.Excel;
using System.IO;
using System.Linq;
using MelmeTro.Support;
using Xunit;

namespace MelmeTro.Tests
{
    public class AdapterTests
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "adapter-" + Guid.NewGuid().ToString("N"));

        public AdapterTests() { Directory.CreateDirectory(dir); }

        /// <summary>
        /// A connection to a new workbook (sheet People: Name, Qty, rows "name=qty") with the
        /// provider's own scripts.
        /// </summary>
        private ExcelConnection Connect(string options, params string[] rows)
        {
            // Every call uses the same file name, so each test calls Connect at most once.
            string file = Path.Combine(dir, "book.xlsx");
            EngineTests.Run("excelCreate?file=" + file + "&sheet=People&columnnames=Name, Qty");
            foreach (string row in rows)
                EngineTests.Run("excelInsertRow?file=" + file + "&sheet=People&cell#1=Name&value#1=" + row.Split('=')[0] + "&cell#2=Qty&value#2=" + row.Split('=')[1]);
            // The scripts folder is looked up beside the provider's assembly.
            string scripts = Path.Combine(Path.GetDirectoryName(typeof(ExcelConnection).Assembly.Location), "scripts");
            // The options are appended as given, so callers pass them starting with ';'.
            ExcelConnection connection = new ExcelConnection("Excel File=" + file + ";Location=" + scripts + ";AutoDiscoverColumnType=true" + options);
            connection.Open();
            return connection;
        }

        private static string[] Rows(DataTable table)
        {
            // DataTable.Select() with no arguments returns only current rows, so deleted rows are
            // left out; each row becomes its values joined by commas, with a DBNull value as an
            // empty field.
            return table.Select().Select(r => string.Join(",", r.ItemArray)).ToArray();
        }

        [Fact]
        public void AdapterFillsAndUpdatesThroughTheUsersCommands()
        {
            using (ExcelConnection connection = Connect("", "Ann=3", "Bob=5"))
            {
                ExcelDataAdapter adapter = new ExcelDataAdapter("SELECT ID, Name, Qty FROM People", connection);
                DataSet set = new DataSet();
                Assert.Equal(2, adapter.Fill(set, "People"));
                DataTable table = set.Tables["People"];
                // The test expects IDs 2 and 3 for the two rows inserted after the header.
                Assert.Equal(new[] { "2,Ann,3", "3,Bob,5" }, Rows(table));
                // With AutoDiscoverColumnType=true, set in Connect, Qty is expected as double.
                Assert.Equal(typeof(double), table.Columns["Qty"].DataType);
                DataTable schema = adapter.FillSchema(new DataTable(), SchemaType.Source);
                Assert.Equal(new[] { "ID" }, schema.PrimaryKey.Select(c => c.ColumnName));
                adapter.InsertCommand = new ExcelCommand("INSERT INTO People (Name, Qty) VALUES (@Name, @Qty)", connection);
                // SourceColumn names the row column the adapter copies into each parameter when it
                // runs the command for a row.
                adapter.InsertCommand.Parameters.Add(new ExcelParameter { ParameterName = "@Name", SourceColumn = "Name" });
                adapter.InsertCommand.Parameters.Add(new ExcelParameter { ParameterName = "@Qty", SourceColumn = "Qty" });
                adapter.UpdateCommand = new ExcelCommand("UPDATE People SET Qty = @Qty WHERE ID = @ID", connection);
                adapter.UpdateCommand.Parameters.Add(new ExcelParameter { ParameterName = "@Qty", SourceColumn = "Qty" });
                adapter.UpdateCommand.Parameters.Add(new ExcelParameter { ParameterName = "@ID", SourceColumn = "ID" });
                adapter.DeleteCommand = new ExcelCommand("DELETE FROM People WHERE ID = @ID", connection);
                adapter.DeleteCommand.Parameters.Add(new ExcelParameter { ParameterName = "@ID", SourceColumn = "ID" });
                string events = "";
                // RowUpdating records the statement type and RowUpdated the affected count, one
                // pair for each changed row.
                adapter.RowUpdating += (s, e) => events += e.StatementType + " ";
                adapter.RowUpdated += (s, e) => events += e.RecordsAffected + " ";
                // Row 0 is modified, row 1 deleted and a row is added. The adapter takes them in
                // table order, which gives the expected "Update 1 Delete 1 Insert 1".
                table.Rows[0]["Qty"] = 7;
                table.Rows[1].Delete();
                // The ID is left null for the new row; the test only reads Name and Qty back.
                table.Rows.Add(null, "Cy", 1);
                Assert.Equal(3, adapter.Update(set, "People"));
                Assert.Equal("Update 1 Delete 1 Insert 1 ", events);
                DataTable again = new DataTable();
                new ExcelDataAdapter("SELECT Name, Qty FROM People", connection).Fill(again);
                // Bob is gone, Ann has Qty 7, and Cy is appended after her.
                Assert.Equal(new[] { "Ann,7", "Cy,1" }, Rows(again));
            }
        }

        /// <summary>
        /// A live DML always reports one row; a DML on the cache reports what it changed, and a
        /// row the adapter changes that is no longer there fails the update.
        /// </summary>
        [Fact]
        public void AdapterUpdateOfARowGoneFromTheCacheThrows()
        {
            using (ExcelConnection connection = Connect(";AutoCache=true;Cache Location=" + Path.Combine(dir, "cache.db"), "Ann=3", "Bob=5"))
            {
                ExcelDataAdapter adapter = new ExcelDataAdapter("SELECT ID, Name, Qty FROM People", connection);
                DataTable table = new DataTable();
                adapter.Fill(table);
                // The command targets People#Cache, the cached copy of the sheet.
                adapter.UpdateCommand = new ExcelCommand("UPDATE People#Cache SET Qty = @Qty WHERE ID = @ID", connection);
                adapter.UpdateCommand.Parameters.Add(new ExcelParameter { ParameterName = "@Qty", SourceColumn = "Qty" });
                adapter.UpdateCommand.Parameters.Add(new ExcelParameter { ParameterName = "@ID", SourceColumn = "ID" });
                // This deletes ID 2, Ann's row (table row 0), from the cache only, behind the
                // adapter's back.
                Assert.Equal(1, new ExcelCommand("DELETE FROM People#Cache WHERE ID = 2", connection).ExecuteNonQuery());
                table.Rows[1]["Qty"] = 6;
                // Bob's row (ID 3) still exists, so one row is updated. The adapter then accepts
                // the change, so the next Update sends only row 0.
                Assert.Equal(1, adapter.Update(table));
                table.Rows[0]["Qty"] = 4;
                // Ann's ID 2 is gone, so the update reports 0 rows and the adapter throws
                // DBConcurrencyException.
                Assert.Throws<DBConcurrencyException>(() => adapter.Update(table));
            }
        }

        /// <summary>
        /// A stored procedure is the .mirorel script of that name in Location, run with the
        /// command's parameters as its inputs (a given one over the declared default); the
        /// procedures, their parameters and the views (GET-only schema scripts) are listed.
        /// </summary>
        [Fact]
        public void StoredProcedureRunsItsScriptWithTheParameters()
        {
            // The script needs input text and defaults sep to '-', so the expected result is text,
            // sep, text.
            File.WriteAllText(Path.Combine(dir, "Twice.mirorel"), "<mirorel:info title=Twice><input name=text req=true desc='The text.'/><input name=sep def='-'/><attr name=result/></mirorel:info><mirorel:set attr=result value='[text][sep][text]'/><mirorel:push/>");
            // methods=GET makes this script a view named Totals, not a procedure.
            File.WriteAllText(Path.Combine(dir, "Totals.rsd"), "<mirorel:info title=Totals methods=GET><attr name=Total/></mirorel:info><mirorel:set attr=Total value=5/><mirorel:push/>");
            using (ExcelConnection connection = new ExcelConnection("Location=" + dir))
            {
                connection.Open();
                ExcelCommand command = new ExcelCommand("Twice", connection) { CommandType = CommandType.StoredProcedure };
                // Without parameters, the required input fails and the message names the script's
                // full path.
                Assert.Equal("The input 'text' of the operation '" + Path.Combine(dir, "Twice.mirorel") + "' is required.", Assert.ThrowsAny<Exception>(() => command.ExecuteScalar()).Message);
                // One parameter is given with '@' and one without; the test expects both to reach
                // the script inputs.
                command.Parameters.AddWithValue("@text", "ab");
                Assert.Equal("ab-ab", command.ExecuteScalar());
                command.Parameters.AddWithValue("sep", "+");
                // The given sep replaces the default '-'.
                Assert.Equal("ab+ab", command.ExecuteScalar());
                Assert.Equal(new[] { "Twice" }, Rows(connection.GetSchema("Procedures")).Select(r => r.Split(',')[1]));
                // Parameters are listed with '@', in declaration order starting at ordinal 0; a
                // missing description is empty.
                Assert.Equal(new[] { "Twice,@text,string,The text.,IN,0", "Twice,@sep,string,,IN,1" }, connection.GetSchema("ProcedureParameters", new[] { "Twice" }).Select().Select(r => string.Join(",", r["ProcedureName"], r["ParameterName"], r["DataType"], r["Description"], r["Direction"], r["Ordinal"])));
                Assert.Equal(new[] { "Totals" }, connection.GetSchema("Views").Select().Select(r => (string)r["TableName"]));
                // The view's value comes back as the string "5", not a number.
                Assert.Equal("5", new ExcelCommand("SELECT Total FROM Totals", connection).ExecuteScalar());
                // An attribute with several values gives the column tag# (all of them) and tag#n per value.
                File.WriteAllText(Path.Combine(dir, "Tags.mirorel"), "<mirorel:info title=Tags></mirorel:info><mirorel:set attr=tag# value=a/><mirorel:set attr=tag# value=b/><mirorel:push/>");
                using (ExcelDataReader reader = new ExcelCommand("Tags", connection) { CommandType = CommandType.StoredProcedure }.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(new[] { "tag#=a;b;", "tag#1=a", "tag#2=b" }, Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i) + "=" + reader.GetValue(i)));
                }
            }
        }

        /// <summary>
        /// GetLastResult gives the meta item of the last script run: here the channel of the
        /// feed the procedure reads; the outputs it names (info:output) are the reader's columns.
        /// </summary>
        [Fact]
        public void GetLastResultGivesTheMetaItemOfTheLastScriptRun()
        {
            // The channel carries the meta attributes. Its info:output names rss:title as the
            // single output column.
            File.WriteAllText(Path.Combine(dir, "news.rss"), "<rss version='2.0'><channel xmlns:info='urn:info'><title>Daily</title><info:output>rss:title</info:output><item><title>One</title><guid>1</guid></item></channel></rss>");
            File.WriteAllText(Path.Combine(dir, "News.mirorel"), "<mirorel:info title=News></mirorel:info><mirorel:call op='[connection.location]/news.rss'/>");
            using (ExcelConnection connection = new ExcelConnection("Location=" + dir))
            {
                connection.Open();
                // Before any script has run, the last result is an empty table.
                Assert.Equal(0, connection.GetLastResult().Count);
                // The scalar is the first item's title, "One".
                Assert.Equal("One", new ExcelCommand("News", connection) { CommandType = CommandType.StoredProcedure }.ExecuteScalar());
                // The channel title "Daily" is kept under the key rss:title.
                Assert.Equal("Daily", connection.GetLastResult()["rss:title"]);
                using (ExcelDataReader reader = new ExcelCommand("News", connection) { CommandType = CommandType.StoredProcedure }.ExecuteReader())
                    Assert.Equal(1, reader.FieldCount);
            }
        }

        /// <summary>
        /// A message goes to Logfile when its level is at most Verbosity: the cache's connection
        /// messages are level 2, and a run without errors writes nothing at level 1.
        /// </summary>
        [Theory]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void LogfileTakesTheMessagesUpToVerbosity(int verbosity, bool logged)
        {
            // The log lives in this test's own directory, so File.Exists reflects this run only.
            string log = Path.Combine(dir, "log.txt");
            using (ExcelConnection connection = Connect(";AutoCache=true;Cache Location=" + Path.Combine(dir, "cache.db") + ";Logfile=" + log + ";Verbosity=" + verbosity, "Ann=3"))
                new ExcelDataAdapter("SELECT * FROM People", connection).Fill(new DataTable());
            // The file is checked after the using block has disposed the connection.
            Assert.Equal(logged, File.Exists(log));
            if (logged)
                Assert.Contains("[2] Opening connection: ", File.ReadAllText(log));
        }
    }
}
