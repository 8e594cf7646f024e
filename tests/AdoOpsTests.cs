/*
 * Runs the ado operations of the engine against a temporary workbook. The constructor creates a
 * fresh directory and copies the scripts folder from beside the ExcelConnection assembly into it.
 * It then creates book.xlsx with a People sheet holding Ann=3 and Bob=5, writes a hello procedure,
 * and builds a connection string with File set to the workbook and Location set to the directory.
 * Each test goes through Run, which hands the call to EngineTests.Run with that connection placed
 * before any extra inputs. xUnit builds a new instance for each test, so each test gets its own
 * directory and workbook.
 */
using System;
using System.Data.MelmeTro.Excel;
using System.IO;
using System.Linq;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// The ado operations through the engine, on a workbook (sheet People: Name, Qty) with the
    /// provider's own scripts and a few procedures in Location.
    /// </summary>
    public class AdoOpsTests
    {
        /// <summary>
        /// A new GUID for each instance keeps the files of one test apart from the others.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ado-" + Guid.NewGuid().ToString("N"));
        private readonly string connection;

        public AdoOpsTests()
        {
            Directory.CreateDirectory(dir);
            // Location is set to this directory below, so the provider's scripts must sit here
            // along with the procedures the tests write.
            foreach (string script in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(typeof(ExcelConnection).Assembly.Location), "scripts")))
                File.Copy(script, Path.Combine(dir, Path.GetFileName(script)));
            string file = Path.Combine(dir, "book.xlsx");
            // The sheet is created with Name and Qty only, yet GetTableColumns later also reports
            // an ID column as the key.
            EngineTests.Run("excelCreate?file=" + file + "&sheet=People&columnnames=Name, Qty");
            // Each "Name=Qty" pair is split at '=' into the two cell values, so "Ann=3" becomes
            // value#1=Ann and value#2=3.
            foreach (string row in new[] { "Ann=3", "Bob=5" })
                EngineTests.Run("excelInsertRow?file=" + file + "&sheet=People&cell#1=Name&value#1=" + row.Split('=')[0] + "&cell#2=Qty&value#2=" + row.Split('=')[1]);
            // The procedure takes an input who, sets greeting to 'Hello [who]' and pushes one
            // item; with who=Ann the ExecuteSP test expects "Hello Ann".
            File.WriteAllText(Path.Combine(dir, "hello.mirorel"), "<mirorel:info title=hello><input name=who/></mirorel:info><mirorel:set attr=greeting value='Hello [who]'/><mirorel:push/>");
            connection = "Excel File=" + file + ";Location=" + dir + ";AutoDiscoverColumnType=true";
        }

        /// <summary>
        /// The inputs are appended straight after the connection value, so each extra input must
        /// begin with '|', the separator EngineTests.Run splits on.
        /// </summary>
        private MIRORELItem[] Run(string call, string inputs = "")
        {
            return EngineTests.Run(call, "connection=" + connection + inputs);
        }

        [Fact]
        public void SelectGivesTheRowsOfTheSelectWithItsParameters()
        {
            // The @n parameter is passed as the input param:n, and only Bob matches it, so one row
            // comes back.
            Assert.Equal(new[] { "Bob,5" }, Run("adoSelect", "|query=SELECT Name, Qty FROM People WHERE Name = @n|param:n=Bob").Select(i => i.GetAttr("Name") + "," + i.GetAttr("Qty")));
        }

        [Fact]
        public void ExecuteStatementInsertsARowAndReportsIt()
        {
            // The rows attribute gives the count of affected rows, "1" for one insert; the select
            // that follows lists Cy after Ann and Bob.
            Assert.Equal("1", Run("adoExecuteStatement", "|query=INSERT INTO People (Name, Qty) VALUES (@n, 1)|param:n=Cy").Single().GetAttr("rows"));
            Assert.Equal(new[] { "Ann", "Bob", "Cy" }, Run("adoSelect", "|query=SELECT Name FROM People").Select(i => i.GetAttr("Name")));
        }

        [Fact]
        public void ExecuteSPRunsAProcedureOfLocationWithItsParameters()
        {
            Assert.Equal("Hello Ann", Run("adoExecuteSP", "|procedure=hello|param:who=Ann").Single().GetAttr("greeting"));
        }

        [Fact]
        public void TestConnectionGivesTrueOrFalseOrFailsWithTheError()
        {
            Assert.Equal("true", Run("adoTestConnection").Single().GetAttr("result"));
            // A workbook that does not exist makes the test report false, while failwitherror=true
            // turns the same case into an exception that carries the provider's message.
            string failing = "connection=Excel File=" + Path.Combine(dir, "nope.xlsx") + ";Location=" + dir;
            Assert.Equal("false", EngineTests.Run("adoTestConnection", failing).Single().GetAttr("result"));
            Assert.Equal("The file doesn't exist.", Assert.Throws<MIRORELException>(() => EngineTests.Run("adoTestConnection", failing + "|failwitherror=true")).GetMessage());
            // A connection string with no key=value pair also throws when failwitherror is set.
            Assert.Throws<MIRORELException>(() => EngineTests.Run("adoTestConnection", "connection=nokey|failwitherror=true"));
        }

        [Fact]
        public void GetTablesAndGetTableColumnsListTheSheetsAndTheirColumns()
        {
            Assert.Equal(new[] { "People" }, Run("adoGetTables", "|tableorview=TABLES").Select(i => i.GetAttr("TableName")));
            Assert.Equal(new[] { "ID:true", "Name:false", "Qty:false" }, Run("adoGetTableColumns", "|table=People").Select(i => i.GetAttr("columnname") + ":" + i.GetAttr("iskey")));
        }

        [Fact]
        public void GetDeletedGivesTheRowsOfTheGetDeletedProcedure()
        {
            File.WriteAllText(Path.Combine(dir, "getdeleted.mirorel"), "<mirorel:info title=getdeleted><input name=table/></mirorel:info><mirorel:set attr=ID value=2/><mirorel:set attr=Name value='[table] gone'/><mirorel:push/>");
            // The getdeleted procedure is written into Location, and param:table reaches it as its
            // table input, so "[table] gone" becomes "People gone".
            Assert.Equal(new[] { "2,People gone" }, Run("adoGetDeleted", "|param:table=People").Select(i => i.GetAttr("ID") + "," + i.GetAttr("Name")));
        }
    }
}
