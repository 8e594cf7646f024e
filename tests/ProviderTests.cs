/*
 * Exercises the provider end to end. Each test builds a throwaway folder with Folder, which writes
 * a minimal one-sheet workbook plus any script files, then opens an ExcelConnection on it, either
 * through Open or with its own connection string. The tests check connection-string parsing, the
 * open and closed states, the disconnect and connect scripts, schema collections built from script
 * headers, command and reader errors, transactions, Config, the factory and the About editor.
 * Every folder gets a new GUID name under the temp path, so the tests share no files.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Drawing.Design;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Data.MelmeTro.Excel;
using Xunit;

namespace MelmeTro.Tests
{
    public class ProviderTests
    {
        /// <summary>
        /// A folder with a one-sheet workbook (a1.xlsx) and the given script files.
        /// </summary>
        private static string Folder(params string[] scripts)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets its own
            // directory name.
            string dir = Path.Combine(Path.GetTempPath(), "provider-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The package holds the parts a reader needs to reach one sheet: content types, the
            // root relationship, the workbook listing the sheet, the workbook's relationship and
            // the sheet itself.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(dir, "a1.xlsx"), ZipArchiveMode.Create))
            {
                // Each part is written as UTF-8 with no byte order mark. Disposing the writer
                // closes the entry's stream before the next entry is created.
                Action<string, string> add = (name, text) => { using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text); };
                const string pkg = "http://schemas.openxmlformats.org/package/2006/", doc = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                add("[Content_Types].xml", "<Types xmlns='" + pkg + "content-types'><Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/><Default Extension='xml' ContentType='application/xml'/><Override PartName='/xl/workbook.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml'/><Override PartName='/xl/worksheets/sheet1.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml'/></Types>");
                add("_rels/.rels", "<Relationships xmlns='" + pkg + "relationships'><Relationship Id='rId1' Type='" + doc + "/officeDocument' Target='xl/workbook.xml'/></Relationships>");
                add("xl/workbook.xml", "<workbook xmlns='" + main + "' xmlns:r='" + doc + "'><sheets><sheet name='Sheet1' sheetId='1' r:id='rId1'/></sheets></workbook>");
                add("xl/_rels/workbook.xml.rels", "<Relationships xmlns='" + pkg + "relationships'><Relationship Id='rId1' Type='" + doc + "/worksheet' Target='worksheets/sheet1.xml'/></Relationships>");
                // The sheet has an inline-string header "Id" in A1 and the number 1 in A2, so a
                // reader finds one column and one data row.
                add("xl/worksheets/sheet1.xml", "<worksheet xmlns='" + main + "'><sheetData><row r='1'><c r='A1' t='inlineStr'><is><t>Id</t></is></c></row><row r='2'><c r='A2'><v>1</v></c></row></sheetData></worksheet>");
            }
            // Arguments are read as name and content pairs. Folder("a.rsd", "x") writes one file,
            // and an odd last argument has no partner, so the i + 1 < Length test skips it.
            for (int i = 0; i + 1 < scripts.Length; i += 2)
                File.WriteAllText(Path.Combine(dir, scripts[i]), scripts[i + 1]);
            return dir;
        }

        private static ExcelConnection Open(string dir)
        {
            // Location is the workbook's own folder, so the scripts Folder wrote are the ones the
            // connection sees.
            ExcelConnection connection = new ExcelConnection("Excel File=" + Path.Combine(dir, "a1.xlsx") + ";Location=" + dir);
            connection.Open();
            return connection;
        }

        [Fact]
        public void ConnectionStringTakesSpacedOrJoinedKeysAndRefusesUnknownOnes()
        {
            // Even an empty connection string reports the Offline default.
            Assert.Equal("Offline=False", new ExcelConnection().ConnectionString);
            ExcelConnection connection = new ExcelConnection("autocache=true;Excel File=a.xlsx");
            // The joined, lower-case key comes back under its spaced name with the value
            // normalised to "True", followed by the other key as given.
            Assert.Equal("Auto Cache=True;Excel File=a.xlsx", connection.ConnectionString);
            // A key the connection does not know is refused at construction.
            Assert.Throws<ArgumentException>(() => new ExcelConnection("Sheet=1"));
        }

        [Fact]
        public void OpenStateAndClose()
        {
            ExcelConnection connection = Open(Folder());
            Assert.Equal(ConnectionState.Open, connection.State);
            // While the connection is open, both a second Open and a change of ConnectionString
            // are refused with the same message.
            Assert.Equal("The connection is already open.", Assert.ThrowsAny<Exception>(() => connection.Open()).Message);
            Assert.Equal("The connection is already open.", Assert.ThrowsAny<Exception>(() => connection.ConnectionString = "").Message);
            connection.Close();
            Assert.Equal(ConnectionState.Closed, connection.State);
            // The connection can be reopened after Close, and Dispose then closes it again.
            connection.Open();
            connection.Dispose();
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        /// <summary>
        /// The disconnect script runs while the connection still has its Location; its failure
        /// goes to the log file (relative to Location) and the connection closes anyway.
        /// </summary>
        [Fact]
        public void CloseRunsTheDisconnectScriptAndLogsItsFailure()
        {
            // The disconnect script has a header and then a call to an operation that does not
            // exist.
            string dir = Folder("sys_disconnect.rsd", "<mirorel:info title=bye></mirorel:info><mirorel:call op=nosuchop/>");
            // No Excel File is given. Open needs only Location here, and the log file name is
            // taken relative to it.
            ExcelConnection connection = new ExcelConnection("Location=" + dir + ";Logfile=log.txt");
            connection.Open();
            connection.Close();
            Assert.Equal(ConnectionState.Closed, connection.State);
            // Only the end of the log is compared, so anything written before the failure does not
            // affect the test.
            Assert.EndsWith("[1] Unknown operation 'nosuchop'." + Environment.NewLine, File.ReadAllText(Path.Combine(dir, "log.txt")));
        }

        /// <summary>
        /// TestConnection opens a closed connection for the provider's connect script, which reads
        /// the workbook that Excel File names, and closes it again.
        /// </summary>
        [Fact]
        public void TestConnectionRunsTheConnectScriptWithTheSettings()
        {
            string dir = Folder();
            ExcelConnection connection = new ExcelConnection("Location=" + dir);
            // This folder holds none of the provider's scripts, so there is no connect script and
            // TestConnection reports that testing is unsupported.
            Assert.Equal("This provider does not support testing connections.", Assert.ThrowsAny<Exception>(() => connection.TestConnection()).Message);
            // The provider's scripts folder sits beside its assembly; pointing Location there
            // supplies the connect script.
            string scripts = Path.Combine(Path.GetDirectoryName(typeof(ExcelConnection).Assembly.Location), "scripts");
            connection = new ExcelConnection("Location=" + scripts + ";Excel File=" + Path.Combine(dir, "nope.xlsx"));
            // A workbook path that does not exist comes back from the connect script as this
            // message.
            Assert.Equal("The file doesn't exist.", Assert.ThrowsAny<Exception>(() => connection.TestConnection()).Message);
            // ConnectionString can be replaced while the connection is closed.
            connection.ConnectionString = "Location=" + scripts + ";Excel File=" + Path.Combine(dir, "a1.xlsx");
            connection.TestConnection();
            // TestConnection leaves the connection closed, the state it found it in.
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void GetSchemaGivesDataSourceInformationAndNeedsAnOpenConnection()
        {
            ExcelConnection connection = new ExcelConnection("Location=" + Folder());
            // GetSchema on a closed connection fails with the same message a command gives.
            Assert.Equal("Cannot execute a command on a closed connection.", Assert.ThrowsAny<Exception>(() => connection.GetSchema()).Message);
            connection.Open();
            // With no collection name, the single row describes the data source; its product name
            // and version equal DataSource and ServerVersion.
            DataRow info = connection.GetSchema().Rows[0];
            Assert.Equal(connection.DataSource, info[DbMetaDataColumnNames.DataSourceProductName]);
            Assert.Equal(connection.ServerVersion, info[DbMetaDataColumnNames.DataSourceProductVersion]);
            // Parameters are written as "@name", and an identifier has one part, with no schema or
            // catalog prefix.
            Assert.Equal("@{0}", info[DbMetaDataColumnNames.ParameterMarkerFormat]);
            Assert.Equal(1, info[DbMetaDataColumnNames.NumberOfIdentifierParts]);
            // A collection name the provider does not list is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => connection.GetSchema("Indexes"));
        }

        /// <summary>
        /// Tables and views come from the headers of the scripts in Location (GET and POST: a table,
        /// GET only: a view), through the command, the engine and the system tables; the
        /// restriction becomes a parameter of the WHERE clause.
        /// </summary>
        [Fact]
        public void GetSchemaListsTheTablesAndViewsOfTheScriptsInLocation()
        {
            // Sheet1 allows GET and POST, so it is a table. Totals allows only GET, so it is a
            // view, with two inputs and one attr.
            string dir = Folder("Sheet1.rsd", "<mirorel:info title='Sheet1' methods='GET,POST,MERGE,DELETE'></mirorel:info>", "Totals.rsd", "<mirorel:info title='Totals' methods='GET'><input name=a/><input name=X/><attr name=Total/></mirorel:info>");
            ExcelConnection connection = Open(dir);
            DataTable tables = connection.GetSchema("Tables");
            Assert.Equal(new[] { "Sheet1:TABLE", "Totals:VIEW" }, Array.ConvertAll(tables.Select(), r => r["TableName"] + ":" + r["Type"]));
            // The restriction "totals" still finds Totals, so the name match ignores case.
            Assert.Equal("Totals", connection.GetSchema("Tables", new[] { "totals" }).Rows[0]["TableName"]);
            // Sheet1 is a table, so a Views request restricted to it returns no rows.
            Assert.Equal(0, connection.GetSchema("Views", new[] { "Sheet1" }).Rows.Count);
            // The test expects seven metadata collections.
            Assert.Equal(7, connection.GetSchema("MetaDataCollections").Rows.Count);
            // An input is a column only where PseudoColumns names it.
            using (ExcelConnection pseudo = new ExcelConnection("Location=" + dir + ";PseudoColumns=Totals=X"))
            {
                pseudo.Open();
                // "Totals=X" names only input X, so input a stays out of the columns, and X comes
                // before the attr Total.
                Assert.Equal(new[] { "X", "Total" }, Array.ConvertAll(pseudo.GetSchema("Columns", new[] { "Totals" }).Select(), r => (string)r["ColumnName"]));
            }
        }

        [Fact]
        public void CommandNeedsAnOpenConnectionAndReaderAReadRow()
        {
            ExcelCommand command = new ExcelCommand("SELECT * FROM sys_tables", null);
            // A command with no connection is refused before anything runs.
            Assert.Equal("You must specify a connection object before executing the command.", Assert.ThrowsAny<Exception>(() => command.ExecuteReader()).Message);
            command.Connection = new ExcelConnection("Location=" + Folder());
            Assert.Equal("Cannot execute a command on a closed connection.", Assert.ThrowsAny<Exception>(() => command.ExecuteScalar()).Message);
            command.Connection.Open();
            // CloseConnection ties the connection to the reader; the state check after the using
            // block shows that disposing the reader closed it.
            using (ExcelDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection))
            {
                // Column names can be read before Read: ordinal 1 of sys_tables is TableName.
                Assert.Equal("TableName", reader.GetName(1));
                Assert.Equal("Cannot access values on result set without calling Read() at least once.", Assert.ThrowsAny<Exception>(() => reader.GetValue(0)).Message);
                // Folder() writes no scripts, so sys_tables has no rows and the first Read returns
                // false.
                Assert.False(reader.Read());
                // Once Read has returned false, reading a value reports the end of the result set
                // rather than the not-yet-read error.
                Assert.Equal("Cannot read past the last record in the result set.", Assert.ThrowsAny<Exception>(() => reader.GetValue(0)).Message);
            }
            Assert.Equal(ConnectionState.Closed, command.Connection.State);
        }

        /// <summary>
        /// Overrides the two hooks the transaction calls, so the test can count them without a
        /// workbook or a Location.
        /// </summary>
        private class CountingConnection : ExcelConnection
        {
            public int Commits, Rollbacks;
            public override void CommitTransaction() { Commits++; }
            public override void RollbackTransaction() { Rollbacks++; }
        }

        [Fact]
        public void TransactionCommitsAndAlwaysRollsBackWhenDisposed()
        {
            CountingConnection connection = new CountingConnection();
            // BeginTransaction works on a connection that was never opened.
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                Assert.Equal(IsolationLevel.ReadCommitted, transaction.IsolationLevel);
                Assert.Same(connection, transaction.Connection);
                transaction.Commit();
                // A Rollback after Commit is still passed on to the connection.
                transaction.Rollback();
            }
            Assert.Equal(1, connection.Commits);
            // Disposing the transaction rolls back once more, so the explicit Rollback and the one
            // from Dispose make two, even after a commit.
            Assert.Equal(2, connection.Rollbacks);
        }

        [Fact]
        public void ConfigGetsAndSetsTimeoutAndFlatProcedureResults()
        {
            ExcelConnection connection = Open(Folder());
            // A bare name reads the setting; the timeout starts at 15.
            Assert.Equal("15", connection.Config("Timeout"));
            // A "name = value" string sets the setting and returns an empty string. Spaces around
            // "=" are accepted, and the new value shows in ConnectionTimeout.
            Assert.Equal("", connection.Config("Timeout = 40"));
            Assert.Equal(40, connection.ConnectionTimeout);
            // Setting names ignore case, and boolean values come back as "True" or "False".
            Assert.Equal("False", connection.Config("flatprocedureresults"));
            connection.Config("FlatProcedureResults=true");
            Assert.Equal("True", connection.Config("FlatProcedureResults"));
        }

        [Fact]
        public void FactoryCreatesEachObject()
        {
            ExcelProviderFactory factory = new ExcelConnection().ProviderFactory;
            // Every connection hands out the same shared factory instance.
            Assert.Same(ExcelProviderFactory.Instance, factory);
            Assert.IsType<ExcelConnection>(factory.CreateConnection());
            Assert.IsType<ExcelCommand>(factory.CreateCommand());
            Assert.IsType<ExcelParameter>(factory.CreateParameter());
            Assert.IsType<ExcelDataAdapter>(factory.CreateDataAdapter());
            Assert.IsType<ExcelConnectionStringBuilder>(factory.CreateConnectionStringBuilder());
        }

        [Fact]
        public void AboutEditorShowsTheProductTextInADialog()
        {
            string shown = null;
            // This is the Windows Forms Timer, whose Tick runs on this thread's message loop. That
            // loop turns only while the modal About dialog is up, so Tick fires inside EditValue.
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += (sender, e) =>
            {
                // OpenForms is copied first, because closing a form removes it from that
                // collection during the loop.
                foreach (Form form in new System.Collections.ArrayList(Application.OpenForms))
                {
                    // The dialog's first control is expected to hold the About text. Each tick
                    // records that text and closes the form, which lets EditValue return.
                    shown = form.Controls[0].Text;
                    form.Close();
                }
            };
            timer.Start();
            string about = new ExcelConnection().About;
            AboutExcelConnectionTypeEditor editor = new AboutExcelConnectionTypeEditor();
            Assert.Equal(UITypeEditorEditStyle.Modal, editor.GetEditStyle(null));
            // EditValue hands back the value it was given, unchanged, once the dialog closes.
            Assert.Equal(about, editor.EditValue(null, null, about));
            timer.Stop();
            Assert.Equal(about, shown);
        }
    }
}
