/*
 * Drives the workbook operations (excelCreate, excelInsertRow, excelQueryRows and the rest)
 * through EngineTests.Run, and the provider through Connect and Select, against files in a
 * per-instance temp folder. Book has the engine itself build a fresh workbook with a People sheet.
 * Package writes a package by hand, with shared strings, styles, a defined name and prefixed
 * elements, so files from elsewhere are read as well. Rows flattens returned items into
 * comma-joined strings of the requested attributes, the form every assertion compares. Row IDs are
 * sheet row numbers, so the first record under the header is ID 2.
 */
using System;
using System.Data;
using System.Data.MelmeTro.Excel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MelmeTro.Support;
using Xunit;

namespace MelmeTro.Tests
{
    public class WorkbookTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "workbook-" + Guid.NewGuid().ToString("N"));

        public WorkbookTests() { Directory.CreateDirectory(dir); }

        private static MIRORELItem[] Run(string call) { return EngineTests.Run(call); }

        private static string[] Rows(MIRORELItem[] items, params string[] names)
        {
            // Each item becomes one string of the named attributes in the order given; for
            // example, names "ID" and "Name" on Ann's row give "2,Ann". string.Join writes a null
            // attribute as an empty field.
            return items.Select(i => string.Join(",", names.Select(n => i.GetAttr(n)))).ToArray();
        }

        /// <summary>
        /// A new workbook (sheet People: Name, Qty) with the rows "name=qty" appended by InsertRow.
        /// </summary>
        private string Book(params string[] rows)
        {
            // Every call writes the same book.xlsx, and overwrite=true replaces the one before.
            string file = Path.Combine(dir, "book.xlsx");
            Run("excelCreate?file=" + file + "&sheet=People&columnnames=Name, Qty&overwrite=true");
            // Each row is split at "=", so "Ann=3" gives Name Ann and Qty 3.
            foreach (string row in rows)
                Run("excelInsertRow?file=" + file + "&sheet=People&cell#1=Name&value#1=" + row.Split('=')[0] + "&cell#2=Qty&value#2=" + row.Split('=')[1]);
            return file;
        }

        /// <summary>
        /// A package written by hand, as another program writes it: shared strings, a date style,
        /// prefixed elements, no dimension, an inline string with an entity.
        /// </summary>
        private string Package(string sheetData)
        {
            string file = Path.Combine(dir, "hand.xlsx");
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                // Unlike the provider tests' Folder, every part here starts with a UTF-8 byte
                // order mark.
                Action<string, string> add = (name, text) => { using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(true))) w.Write(text); };
                const string pkg = "http://schemas.openxmlformats.org/package/2006/", doc = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                // There are no Override entries, only the two defaults.
                add("[Content_Types].xml", "<Types xmlns='" + pkg + "content-types'><Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/><Default Extension='xml' ContentType='application/xml'/></Types>");
                // The root relationship uses an absolute target, and the workbook part is named
                // book.xml rather than workbook.xml, so a reader has to follow the relationships.
                add("_rels/.rels", "<Relationships xmlns='" + pkg + "relationships'><Relationship Id='rId1' Type='" + doc + "/officeDocument' Target='/xl/book.xml'/></Relationships>");
                // The only sheet is Data, with sheetId 3 and relationship s1; the defined name
                // Area covers A1:C3 of it.
                add("xl/book.xml", "<workbook xmlns='" + main + "' xmlns:r='" + doc + "'><sheets><sheet name='Data' sheetId='3' r:id='s1'/></sheets><definedNames><definedName name='Area'>Data!$A$1:$C$3</definedName></definedNames></workbook>");
                // The styles target climbs out with "../xl/", which still resolves to
                // xl/styles.xml.
                add("xl/_rels/book.xml.rels", "<Relationships xmlns='" + pkg + "relationships'><Relationship Id='s1' Type='" + doc + "/worksheet' Target='sheets/data.xml'/><Relationship Id='s2' Type='" + doc + "/sharedStrings' Target='strings.xml'/><Relationship Id='s3' Type='" + doc + "/styles' Target='../xl/styles.xml'/></Relationships>");
                // Shared string 1 is rich text in two runs, "Da" and "y", plus a phonetic rPh run.
                // The tests expect it to read as "Day", so the rPh text is left out.
                add("xl/strings.xml", "<sst xmlns='" + main + "'><si><t>Name</t></si><si><r><t>Da</t></r><r><t>y</t></r><rPh><t>x</t></rPh></si><si><t>Ok</t></si></sst>");
                // Style index 1 uses built-in format 14, a date; index 2 uses the custom date
                // format 164; index 3 uses built-in number format 2.
                add("xl/styles.xml", "<styleSheet xmlns='" + main + "'><numFmts><numFmt numFmtId='164' formatCode='[$-409]d-mmm-yy;@'/></numFmts><cellXfs><xf numFmtId='0'/><xf numFmtId='14' applyNumberFormat='1'/><xf numFmtId='164'/><xf numFmtId='2'/></cellXfs></styleSheet>");
                // Elements carry the x: prefix instead of a default namespace.
                add("xl/sheets/data.xml", "<x:worksheet xmlns:x='" + main + "'><x:sheetData>" + sheetData + "</x:sheetData></x:worksheet>");
            }
            return file;
        }

        [Fact]
        public void CreateInsertAndListColumnsAndRows()
        {
            string file = Book("Ann=3", "Bob=5", "Cy=1");
            // Types are discovered by default: Qty comes out as double here, and as string when
            // discovery is turned off below.
            Assert.Equal(new[] { "Id,int", "Name,string", "Qty,double" }, Rows(Run("excelListRows?file=" + file + "&sheet=People"), "ColumnName", "DataType"));
            Assert.Equal(new[] { "2,Ann,3", "3,Bob,5", "4,Cy,1" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=People"), "ID", "Name", "Qty"));
            // An ID inserts before that record.
            Run("excelInsertRow?file=" + file + "&sheet=People&ID=3&cell#1=Name&value#1=Al&cell#2=Qty&value#2=4");
            // Al took ID 3, so Bob and Cy each moved down one row.
            Assert.Equal(new[] { "Ann", "Al", "Bob", "Cy" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=People"), "Name"));
            // With headerlocation=none the first row is data, so columns are named by letter, and
            // without discovery both are strings.
            Assert.Equal(new[] { "Id,int", "A,string", "B,string" }, Rows(Run("excelListRows?file=" + file + "&sheet=People&headerlocation=none&autodiscovercolumntype=false"), "ColumnName", "DataType"));
        }

        [Fact]
        public void ARangeWhoseFirstRowIsEmptyTakesTheHeaderNamesOrTheColumnLetters()
        {
            // Row 2 is absent. A1 is shared string 0 (Name), and row 3 holds shared string 2 (Ok)
            // and the number 3.
            string file = Package("<x:row r='1'><x:c r='A1' t='s'><x:v>0</x:v></x:c></x:row><x:row r='3'><x:c r='A3' t='s'><x:v>2</x:v></x:c><x:c r='B3'><x:v>3</x:v></x:c></x:row>");
            // The range A2:B3 starts on the empty row, so names come from headernames: Who covers
            // the first column and the second falls back to its letter, B.
            Assert.Equal(new[] { "Id", "Who", "B" }, Rows(Run("excelListRows?file=" + file + "&sheet=Data#A2:B3&headernames=Who"), "ColumnName"));
        }

        [Fact]
        public void CreateFromAFeedWritesItsItemsUnderTheirNamesOrTheMappedOnes()
        {
            string feed = Path.Combine(dir, "a.rss"), file = Path.Combine(dir, "feed.xlsx"), mapped = Path.Combine(dir, "mapped.xlsx");
            File.WriteAllText(feed, "<rss version='2.0'><channel><title>A</title><item><title>Apple</title><guid>1</guid></item><item><title>Bean</title><guid>2</guid></item></channel></rss>");
            Run("excelCreate?file=" + file + "&sheet=News&feed=" + feed);
            // Item elements become columns named with their prefix joined on, so title becomes
            // rsstitle and guid becomes rssguid; IDs start at 2, as with inserted rows.
            Assert.Equal(new[] { "2,Apple,1", "3,Bean,2" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=News"), "ID", "rsstitle", "rssguid"));
            // map:Title=rss:title writes only the title element, under the column name Title.
            Run("excelCreate?file=" + mapped + "&sheet=News&feed=" + feed + "&map:Title=rss:title");
            Assert.Equal(new[] { "Id", "Title" }, Rows(Run("excelListRows?file=" + mapped + "&sheet=News"), "ColumnName"));
            Assert.Equal(new[] { "Apple", "Bean" }, Rows(Run("excelQueryRows?file=" + mapped + "&sheet=News"), "Title"));
        }

        [Fact]
        public void DbCrudCreatesTheSheetsTableWithTheMappedAndTheOtherColumns()
        {
            MIRORELContext context = new ProfileRequest(EngineTests.Root, null).GetContext();
            context.GetInputItem().SetAttr("map:Title", "name");
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:"))
            {
                // With the columns Name and Qty and the input mapping Title to name, Create is
                // expected to make a table in which the mapped name Title takes Name's place.
                new MelmeTro.ExcelOps.DbCrud(context, connection, new[] { "Name", "Qty" }, new[] { "map:Title" }, "?", "APPEND").Create("My News");
                var command = connection.CreateCommand();
                // SQLite accepts square brackets around an identifier, so the space in "My News"
                // needs no other escaping.
                command.CommandText = "SELECT * FROM [My News]";
                using (var reader = command.ExecuteReader())
                    Assert.Equal(new[] { "Title", "Qty" }, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));
            }
        }

        [Fact]
        public void QueryRowsRunsCriteriaOrderAndLimitAsSql()
        {
            string file = Book("Ann=3", "Bob=5", "Cy=1", "Di=4");
            // The criteria keep Ann 3, Bob 5 and Di 4. Descending order gives Bob, Di, Ann, and
            // limit 2 drops Ann, leaving Bob at ID 3 and Di at ID 5.
            Assert.Equal(new[] { "3,Bob,5", "5,Di,4" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=People&criteria=Qty > 2&orderby=Qty DESC&limit=2"), "ID", "Name", "Qty"));
            // A full query runs against the sheet as the table [People]: 3 + 5 + 1 + 4 = 13.
            Assert.Equal(new[] { "13" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=People&query=SELECT SUM(Qty) AS Total FROM [People]"), "Total"));
            // limit on its own keeps sheet order.
            Assert.Equal(new[] { "Ann", "Bob" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=People&limit=2"), "Name"));
            // The range A1:B3 covers the header and rows 2 and 3, and ID = 3 picks Bob, so IDs
            // stay sheet row numbers inside a range.
            Assert.Equal(new[] { "Bob" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=People#A1:B3&criteria=ID = 3"), "Name"));
        }

        [Fact]
        public void UpdateAndDeleteRowsChangeTheFile()
        {
            string file = Book("Ann=3", "Bob=5", "Cy=1");
            // ID 3 is Bob, whose Qty goes from 5 to 7.
            MIRORELItem updated = Run("excelUpdateRow?file=" + file + "&sheet=People&ID=3&cell#1=Qty&value#1=7").Single();
            Assert.Equal("Cell updated in People", updated.GetAttr("rss:description"));
            // ID 4 is Cy. The range names both cells, so Name becomes Dee and the empty value#2
            // clears Qty.
            Run("excelUpdateRow?file=" + file + "&sheet=People&ID=4&range=A4:B4&cell#1=Name&cell#2=Qty&value#1=Dee&value#2=");
            // Deleting ID 2 removes Ann, and the rows below move up one.
            MIRORELItem deleted = Run("excelDeleteRow?file=" + file + "&sheet=People&ID=2&count=1").Single();
            Assert.Equal("1 rows deleted from People", deleted.GetAttr("rss:description"));
            // After the shift Bob is ID 2 and Dee is ID 3, with an empty Qty.
            Assert.Equal(new[] { "2,Bob,7", "3,Dee," }, Rows(Run("excelQueryRows?file=" + file + "&sheet=People"), "ID", "Name", "Qty"));
            // A column that is not in the header is refused, with its name in brackets.
            Assert.Equal("The cell [Price] could not be found.", Assert.ThrowsAny<Exception>(() => Run("excelUpdateRow?file=" + file + "&sheet=People&ID=2&cell#1=Price&value#1=1")).Message);
        }

        [Fact]
        public void NamesAreDefinedListedUsedAndRemoved()
        {
            string file = Book("Ann=3", "Bob=5");
            // $A$1:$B$3 covers the header and the two records.
            Run("excelDefineRangeName?file=" + file + "&sheet=People&range=$A$1:$B$3&name=Stock");
            // Sheets and custom names come as separate items: the sheet item fills only sheet, and
            // the name item fills customname and a value qualified with its sheet.
            Assert.Equal(new[] { "People,,", ",Stock,People!$A$1:$B$3" }, Rows(Run("excelListSheetsAndNames?file=" + file + "&includecustomnames=true"), "sheet", "customname", "value"));
            // Appending through the name widens it by the new record.
            Run("excelInsertRow?file=" + file + "&sheet=Stock&cell#1=Name&value#1=Cy&cell#2=Qty&value#2=1");
            Assert.Equal(new[] { "Ann", "Bob", "Cy" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=Stock"), "Name"));
            // The name now ends at row 4.
            Assert.Equal("People!$A$1:$B$4", Run("excelListSheetsAndNames?file=" + file + "&includecustomnames=true")[1].GetAttr("value"));
            // The name is removed as "stock" though it was defined as "Stock", so the lookup
            // ignores case.
            Run("excelRemoveCustomName?file=" + file + "&name=stock");
            Assert.Single(Run("excelListSheetsAndNames?file=" + file + "&includecustomnames=true"));
            // With the name gone, Stock no longer resolves as a sheet or a range.
            Assert.Contains("does not exist", Assert.ThrowsAny<Exception>(() => Run("excelQueryRows?file=" + file + "&sheet=Stock")).Message);
        }

        [Fact]
        public void ReadsAPackageWrittenElsewhere()
        {
            // The last cell has no reference: it does not overwrite the one before it.
            string file = Package("<x:row r='1'><x:c r='A1' t='s'><x:v>0</x:v></x:c><x:c r='B1' t='s'><x:v>1</x:v></x:c><x:c r='C1' t='s'><x:v>2</x:v></x:c></x:row>"
                + "<x:row r='2'><x:c r='A2' t='inlineStr'><x:is><x:t>A &amp; B</x:t></x:is></x:c><x:c r='B2' s='1'><x:v>45306</x:v></x:c><x:c r='C2' t='b'><x:v>1</x:v></x:c></x:row>"
                + "<x:row r='3'><x:c r='A3' t='str'><x:f>\"C\"&amp;\"D\"</x:f><x:v>CD</x:v></x:c><x:c r='B3' s='2'><x:v>45307.5</x:v></x:c><x:c r='C3' t='b' s='3'><x:v>0</x:v></x:c><x:c t='b'><x:v>1</x:v></x:c></x:row>");
            Assert.Equal(new[] { "Data,,", ",Area,Data!$A$1:$C$3" }, Rows(Run("excelListSheetsAndNames?file=" + file + "&includecustomnames=true"), "sheet", "customname", "value"));
            // Area stands in for a sheet. Its header row gives Name, Day and Ok from the shared
            // strings; the date-styled number makes Day datetime, and t='b' makes Ok bool.
            Assert.Equal(new[] { "Id,int", "Name,string", "Day,datetime", "Ok,bool" }, Rows(Run("excelListRows?file=" + file + "&sheet=Area"), "ColumnName", "DataType"));
            // The entity in A2 reads as "A & B". Serial 45306 under date style 1 reads as 15
            // January 2024, and 45307.5 under style 2 as noon the next day. A3 gives CD, and C3
            // reads FALSE even with its number style.
            Assert.Equal(new[] { "A & B,2024-01-15T00:00:00.0,TRUE", "CD,2024-01-16T12:00:00.0,FALSE" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=Data"), "Name", "Day", "Ok"));
        }

        [Fact]
        public void OnlyXlsxFilesAreWorkedOn()
        {
            // A workbook path ending in .xls is refused with this message.
            Assert.Equal("Only Excel workbooks in the xlsx format are supported.", Assert.ThrowsAny<Exception>(() => Run("excelCreate?file=" + Path.Combine(dir, "a.xls") + "&sheet=S")).Message);
            Assert.Equal("The file doesn't exist.", Assert.ThrowsAny<Exception>(() => Run("excelListRows?file=" + Path.Combine(dir, "no.xlsx") + "&sheet=S")).Message);
            // Book() with no rows leaves an existing book.xlsx, and excelCreate without overwrite
            // refuses to replace it.
            Assert.Equal("File exists and overwrite was set to false.", Assert.ThrowsAny<Exception>(() => Run("excelCreate?file=" + Book() + "&sheet=S")).Message);
        }

        [Fact]
        public void FormulasAreStoredAndRecalculated()
        {
            // Ann is in row 2, Bob in row 3 and Cy in row 4.
            string file = Book("Ann=3", "Bob=5", "Cy=1");
            // value#1 is "=B4*2". The leading "=" with allowformula makes it a formula, and
            // recalculation gives Cy's 1 × 2 = 2 for Ann.
            Run("excelUpdateRow?file=" + file + "&sheet=People&ID=2&cell#1=Qty&value#1==B4*2&allowformula=true&recalculate=true");
            Assert.Equal(new[] { "2", "5", "1" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=People"), "Qty"));
            // The change reaches the formula that reads it; deleting a row moves the reference.
            Run("excelUpdateRow?file=" + file + "&sheet=People&ID=4&cell#1=Qty&value#1=4&recalculate=true");
            // Deleting Bob's row 3 moves Cy up to row 3, and Ann's formula is rewritten to B3*2,
            // still 8.
            Run("excelDeleteRow?file=" + file + "&sheet=People&ID=3&count=1&recalculate=true");
            Assert.Equal(new[] { "Ann,8", "Cy,4" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=People"), "Name", "Qty"));
            // Cy, now ID 3, gets 5, but without recalculation Ann keeps 8 in the file.
            Run("excelUpdateRow?file=" + file + "&sheet=People&ID=3&cell#1=Qty&value#1=5&recalculate=false");
            // Recalculating during the query gives 5 × 2 = 10.
            Assert.Equal("10", Run("excelQueryRows?file=" + file + "&sheet=People&recalculate=true")[0].GetAttr("Qty"));
            // The saved sheet holds the rewritten formula and the new result, so the query's
            // recalculation was written back to the file.
            Assert.Contains("<f>B3*2</f><v>10</v>", new StreamReader(new ZipArchive(File.OpenRead(file)).GetEntry("xl/worksheets/sheet1.xml").Open()).ReadToEnd());
        }

        [Fact]
        public void CalculationErrorsFailUnlessIgnoredAndAreLogged()
        {
            string file = Book("Ann=3", "Bob=5");
            // "=SUM(B2" lacks its closing parenthesis; with recalculate=false it is stored in
            // Bob's Qty cell, B3, without being evaluated.
            Run("excelUpdateRow?file=" + file + "&sheet=People&ID=3&cell#1=Qty&value#1==SUM(B2&allowformula=true&recalculate=false");
            string log = Path.Combine(dir, "calc.log");
            // The next recalculation fails with an error that names the cell.
            Assert.Contains("People!B3", Assert.ThrowsAny<Exception>(() => Run("excelQueryRows?file=" + file + "&sheet=People&recalculate=true")).Message);
            // ignorecalcerror lets the query return the rows, and the error goes to the log file
            // instead.
            Assert.Equal(new[] { "Ann", "Bob" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=People&recalculate=true&ignorecalcerror=true&logfile=" + log), "Name"));
            Assert.Contains("People!B3", File.ReadAllText(log));
        }

        [Fact]
        public void SharedFormulasExpandFromTheirFirstCell()
        {
            // B2 holds the shared formula A2*2 for B2:B3 under index 0, and B3 only refers to
            // index 0; both cached values are 0.
            string file = Package("<x:row r='1'><x:c r='A1' t='s'><x:v>0</x:v></x:c><x:c r='B1' t='inlineStr'><x:is><x:t>Twice</x:t></x:is></x:c></x:row>"
                + "<x:row r='2'><x:c r='A2'><x:v>2</x:v></x:c><x:c r='B2'><x:f t='shared' ref='B2:B3' si='0'>A2*2</x:f><x:v>0</x:v></x:c></x:row>"
                + "<x:row r='3'><x:c r='A3'><x:v>5</x:v></x:c><x:c r='B3'><x:f t='shared' si='0'/><x:v>0</x:v></x:c></x:row>");
            // B3 gets the formula shifted one row, A3*2, so recalculation gives 2 × 2 = 4 and 5 ×
            // 2 = 10.
            Assert.Equal(new[] { "2,4", "5,10" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=Data&recalculate=true"), "Name", "Twice"));
        }

        /// <summary>
        /// A connection to the workbook with the provider's own scripts (copied beside the library).
        /// </summary>
        private static ExcelConnection Connect(string file, string options = "")
        {
            string scripts = Path.Combine(Path.GetDirectoryName(typeof(ExcelConnection).Assembly.Location), "scripts");
            // options is appended as it stands, so a caller passes it with its leading ";".
            ExcelConnection connection = new ExcelConnection("Excel File=" + file + ";Location=" + scripts + ";AutoDiscoverColumnType=true" + options);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Parameters are name and value pairs taken from the argument list, and an odd last
        /// argument is skipped. Each row comes back as its values joined with commas, without
        /// column names.
        /// </summary>
        private static string[] Select(ExcelConnection connection, string sql, params object[] parameters)
        {
            ExcelCommand command = new ExcelCommand(sql, connection);
            for (int i = 0; i + 1 < parameters.Length; i += 2)
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
            // The range up to int.MaxValue only serves as an open-ended counter: TakeWhile calls
            // Read before each row and stops at the first false, so each row's values are read
            // while the reader sits on that row.
            using (ExcelDataReader reader = command.ExecuteReader())
                return Enumerable.Range(0, int.MaxValue).TakeWhile(_ => reader.Read()).Select(_ => string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i)))).ToArray();
        }

        [Fact]
        public void ProviderSelectsInsertsUpdatesAndDeletesRecords()
        {
            string file = Book("Ann=3", "Bob=5", "Cy=1");
            using (ExcelConnection connection = Connect(file))
            {
                // Before any insert, SCOPE_IDENTITY has no value and the scalar is null.
                Assert.Null(new ExcelCommand("SELECT SCOPE_IDENTITY()", connection).ExecuteScalar());
                // Qty > 2 keeps Ann 3 and Bob 5, and descending Qty puts Bob (ID 3) first.
                Assert.Equal(new[] { "3,Bob,5", "2,Ann,3" }, Select(connection, "SELECT ID, Name, Qty FROM People WHERE Qty > @min ORDER BY Qty DESC", "@min", 2));
                Assert.Equal(new[] { "Bob" }, Select(connection, "SELECT Name FROM People WHERE Name = @name", "@name", "Bob"));
                new ExcelCommand("INSERT INTO People (Name, Qty) VALUES ('Di', 4)", connection).ExecuteNonQuery();
                // ID 2 is Ann, who gets Qty 9; the next command deletes ID 3, which is Bob.
                new ExcelCommand("UPDATE People SET Qty = 9 WHERE ID = 2", connection).ExecuteNonQuery();
                new ExcelCommand("DELETE FROM People WHERE ID = 3", connection).ExecuteNonQuery();
                Assert.Equal(new[] { "Ann,9", "Cy,1", "Di,4" }, Select(connection, "SELECT Name, Qty FROM People"));
            }
            // After the connection is disposed, the engine reads the file directly and finds the
            // same rows, so the provider's changes were saved.
            Assert.Equal(new[] { "Ann,9", "Cy,1", "Di,4" }, Rows(Run("excelQueryRows?file=" + file + "&sheet=People"), "Name", "Qty"));
        }

        [Fact]
        public void ProviderListsSheetsAsTablesWithTheirColumns()
        {
            string file = Book("Ann=3");
            // two.xlsx is a separate workbook, and Connect points only at book.xlsx, so its sheet
            // Other is not expected in the list.
            Run("excelCreate?file=" + Path.Combine(dir, "two.xlsx") + "&sheet=Other&columnnames=A");
            using (ExcelConnection connection = Connect(file))
            {
                Assert.Equal(new[] { "People" }, connection.GetSchema("Tables").Select().Select(r => (string)r["TableName"]));
                DataRow[] columns = connection.GetSchema("Columns", new[] { "People" }).Select();
                // ID is Int32 and the key, Name is a string, and Qty, which holds numbers, is
                // Double.
                Assert.Equal(new[] { "ID:System.Int32:True", "Name:System.String:False", "Qty:System.Double:False" }, columns.Select(r => r["ColumnName"] + ":" + r["DataType"] + ":" + r["IsKey"]));
            }
        }

        [Fact]
        public void DateFormattedNumbersAreDateTimeColumns()
        {
            // B2 uses style 1 (built-in date format 14) and B3 uses style 2 (the custom date
            // format), both with an explicit t='n'.
            string file = Package("<x:row r='1'><x:c r='A1' t='s'><x:v>0</x:v></x:c><x:c r='B1' t='inlineStr'><x:is><x:t>When</x:t></x:is></x:c></x:row>"
                + "<x:row r='2'><x:c r='A2' t='inlineStr'><x:is><x:t>Ann</x:t></x:is></x:c><x:c r='B2' t='n' s='1'><x:v>45306</x:v></x:c></x:row>"
                + "<x:row r='3'><x:c r='A3' t='inlineStr'><x:is><x:t>Bob</x:t></x:is></x:c><x:c r='B3' t='n' s='2'><x:v>45307.5</x:v></x:c></x:row>");
            using (ExcelConnection connection = Connect(file))
            {
                Assert.Equal("When:System.DateTime", connection.GetSchema("Columns", new[] { "Data" }).Select().Select(r => r["ColumnName"] + ":" + r["DataType"]).Last());
                ExcelCommand command = new ExcelCommand("SELECT * FROM Data", connection);
                using (ExcelDataReader reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // Serial 45306 reads as a DateTime at midnight, and 45307.5 reads as noon the
                    // following day.
                    Assert.Equal(new DateTime(2024, 1, 15), reader["When"]);
                    Assert.True(reader.Read());
                    Assert.Equal(new DateTime(2024, 1, 16, 12, 0, 0), reader["When"]);
                }
                // A DateTime parameter compares against the column: only Bob's value is later than
                // midnight on 16 January 2024.
                Assert.Equal(new[] { "Bob" }, Select(connection, "SELECT Name FROM Data WHERE When > @d", "@d", new DateTime(2024, 1, 16)));
                // The same filter under DISTINCT gives the same single row.
                Assert.Equal(new[] { "Bob" }, Select(connection, "SELECT DISTINCT Name FROM Data WHERE When > @d", "@d", new DateTime(2024, 1, 16)));
            }
        }

        [Fact]
        public void TheTablesOptionListsOnlyTheSheetsItNames()
        {
            string file = Book("Ann=3");
            // EnsureSheetCount(2) provides a second sheet at index 1, which is named Orders.
            var book = new MelmeTro.ExcelOps.calc.Workbook(); book.Open(file); book.EnsureSheetCount(2); book.GetSheet(1).SetName("Orders");
            // The new sheet gets an empty sheetData, and the workbook is saved before any
            // connection opens it.
            book.GetSheet(1).ParseSheetXml("<worksheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><sheetData/></worksheet>"); book.SaveFile();
            // Tables=Orders limits the list to that sheet.
            using (ExcelConnection connection = Connect(file, ";Tables=Orders"))
                Assert.Equal(new[] { "Orders" }, connection.GetSchema("Tables").Select().Select(r => (string)r["TableName"]));
            // Without the option both sheets are listed, and the test expects Orders before People
            // even though Orders is the second sheet.
            using (ExcelConnection connection = Connect(file))
                Assert.Equal(new[] { "Orders", "People" }, connection.GetSchema("Tables").Select().Select(r => (string)r["TableName"]));
        }
    }
}
