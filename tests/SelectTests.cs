using System;
using System.Data.MelmeTro.Excel;
using System.IO;
using System.Linq;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// SELECT through ExcelConnection on a workbook (sheet People: Name, Qty, Dept) with the
    /// provider's own scripts.
    /// </summary>
    public class SelectTests
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "select-" + Guid.NewGuid().ToString("N") + ".xlsx");

        public SelectTests()
        {
            EngineTests.Run("excelCreate?file=" + file + "&sheet=People&columnnames=Name, Qty, Dept");
            foreach (string row in new[] { "Ann,3,A", "Bob,5,B", "Cy,1,A", "Di,4,B" })
            {
                string[] v = row.Split(',');
                EngineTests.Run("excelInsertRow?file=" + file + "&sheet=People&cell#1=Name&value#1=" + v[0] + "&cell#2=Qty&value#2=" + v[1] + "&cell#3=Dept&value#3=" + v[2]);
            }
        }

        private string[] Select(string sql, params object[] parameters)
        {
            string scripts = Path.Combine(Path.GetDirectoryName(typeof(ExcelConnection).Assembly.Location), "scripts");
            using (ExcelConnection connection = new ExcelConnection("Excel File=" + file + ";Location=" + scripts + ";AutoDiscoverColumnType=true"))
            {
                connection.Open();
                ExcelCommand command = new ExcelCommand(sql, connection);
                for (int i = 0; i + 1 < parameters.Length; i += 2)
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
                using (ExcelDataReader reader = command.ExecuteReader())
                    return Enumerable.Range(0, int.MaxValue).TakeWhile(_ => reader.Read()).Select(_ => string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i) + "=" + reader.GetValue(i)))).ToArray();
            }
        }

        /// <summary>
        /// Functions, EXPR and constants in the select list are computed per row under their alias
        /// or flat name; a function of a column left out of the list still reads it.
        /// </summary>
        [Fact]
        public void FunctionsInTheSelectListAreComputedPerRow()
        {
            Assert.Equal(new[] { "Name=Ann,U=ANN,LEN_Name=3,EXPR_Qty=7,K=x", "Name=Bob,U=BOB,LEN_Name=3,EXPR_Qty=11,K=x", "Name=Di,U=DI,LEN_Name=2,EXPR_Qty=9,K=x" },
                Select("SELECT Name, UPPER(Name) AS U, LEN(Name), EXPR(Qty * 2 + 1), 'x' AS K FROM People WHERE Qty > @min ORDER BY Name", "@min", 2));
            Assert.Equal(new[] { "LOWER_Dept=a", "LOWER_Dept=b" }, Select("SELECT TOP 2 LOWER(Dept) FROM People"));
        }

        /// <summary>
        /// A schema script reads the select list as [query.SelectColumns], an aggregate of a
        /// function written whole.
        /// </summary>
        [Fact]
        public void SelectColumnsWritesAFunctionInAnAggregate()
        {
            string dir = Directory.CreateDirectory(file + ".scripts").FullName;
            File.WriteAllText(Path.Combine(dir, "Cols.rsd"), "<mirorel:info title=Cols methods=GET><attr name=Cols/></mirorel:info><mirorel:set attr=Cols value='[query.SelectColumns]'/><mirorel:push/>");
            using (ExcelConnection connection = new ExcelConnection("Location=" + dir))
            {
                connection.Open();
                Assert.Equal("Cols,SUM(LEN(Cols))", new ExcelCommand("SELECT Cols, SUM(LEN(Cols)) FROM Cols", connection).ExecuteScalar());
            }
        }

        /// <summary>
        /// GROUP BY and its aggregates are computed by the sheet's SQL source, each read under the
        /// column's alias or flat name.
        /// </summary>
        [Fact]
        public void GroupByComputesAggregates()
        {
            Assert.Equal(new[] { "Dept=A,COUNT_=2,Total=4,AVG_Qty=2,MIN_Qty=1,MAX_Qty=3", "Dept=B,COUNT_=2,Total=9,AVG_Qty=4.5,MIN_Qty=4,MAX_Qty=5" },
                Select("SELECT Dept, COUNT(*), SUM(Qty) AS Total, AVG(Qty), MIN(Qty), MAX(Qty) FROM People GROUP BY Dept"));
            Assert.Equal(new[] { "Dept=B,SUM_Qty=9" }, Select("SELECT Dept, SUM(Qty) FROM People WHERE Qty > 1 GROUP BY Dept LIMIT 1, 1"));
        }

        /// <summary>
        /// TOP and LIMIT cut the rows after WHERE and ORDER BY; LIMIT skips its offset first. A
        /// number right before the closing ";" is read as that number.
        /// </summary>
        [Fact]
        public void TopAndLimitWithOffset()
        {
            Assert.Equal(new[] { "Name=Bob", "Name=Di" }, Select("SELECT TOP 2 Name FROM People ORDER BY Qty DESC"));
            Assert.Equal(new[] { "Name=Bob", "Name=Cy" }, Select("SELECT Name FROM People LIMIT 1, 2"));
            Assert.Equal(new[] { "Name=Ann", "Name=Bob" }, Select("SELECT Name FROM People LIMIT 2;"));
        }

        /// <summary>
        /// Aggregates without GROUP BY give one row, computed by the sheet's SQL source with the
        /// select's parameters bound, as with GROUP BY.
        /// </summary>
        [Fact]
        public void AggregatesWithoutGroupByAndParameters()
        {
            Assert.Equal(new[] { "COUNT_=4" }, Select("SELECT COUNT(*) FROM People"));
            Assert.Equal(new[] { "Total=12" }, Select("SELECT SUM(Qty) AS Total FROM People WHERE Qty > @min AND Name <> @n", "@min", 1, "@n", "Zed"));
        }

        [Fact]
        public void AParameterValueWithACommaBindsWhole()
        {
            EngineTests.Run("excelInsertRow?file=" + file + "&sheet=People&cell#1=Name&value#1=Cog, Ltd&cell#2=Qty&value#2=2&cell#3=Dept&value#3=C");
            Assert.Equal(new[] { "Dept=C,N=1" }, Select("SELECT Dept, COUNT(*) AS N FROM People WHERE Name = @n AND Qty > @min GROUP BY Dept", "@n", "Cog, Ltd", "@min", 1));
        }

        [Fact]
        public void DistinctGivesEachValueOnce()
        {
            Assert.Equal(new[] { "Dept=A", "Dept=B" }, Select("SELECT DISTINCT Dept FROM People"));
        }

        /// <summary>
        /// A column that a schema script declares int64 reads a 64-bit value.
        /// </summary>
        [Fact]
        public void AnInt64ColumnReadsA64BitValue()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "select-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(dir, "Big.rsd"), "<mirorel:info title=Big methods=GET><attr name=N datatype=int64/></mirorel:info><mirorel:set attr=N value=5000000000/><mirorel:push/>");
            using (ExcelConnection connection = new ExcelConnection("Location=" + dir))
            {
                connection.Open();
                Assert.Equal(5000000000L, new ExcelCommand("SELECT N FROM Big", connection).ExecuteScalar());
            }
        }
        /// <summary>
        /// A join of two sheets of the workbook runs in SQLite over both, with its parameters.
        /// </summary>
        [Fact]
        public void JoinOfTwoSheets()
        {
            var book = new MelmeTro.ExcelOps.calc.Workbook(); book.Open(file); book.EnsureSheetCount(2); book.GetSheet(1).SetName("Depts");
            book.GetSheet(1).ParseSheetXml("<worksheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><sheetData>" + string.Concat(new[] { "Code,Title", "A,Sales", "B,Stock" }.Select((r, i) =>
                "<row r='" + (i + 1) + "'>" + string.Concat(r.Split(',').Select((v, j) => "<c r='" + (char)('A' + j) + (i + 1) + "' t='inlineStr'><is><t>" + v + "</t></is></c>")) + "</row>")) + "</sheetData></worksheet>");
            book.SaveFile();
            Assert.Equal(new[] { "Name=Ann,Title=Sales", "Name=Bob,Title=Stock", "Name=Di,Title=Stock" },
                Select("SELECT p.Name, d.Title FROM People p JOIN Depts d ON p.Dept = d.Code WHERE p.Qty > @min ORDER BY p.Name", "@min", 2));
        }
    }
}
