/*
 * Tests of the SQLite-backed data layer: DbSession and DbHelper creating, filling, querying and
 * dropping tables, the mapping from type names to column types, where a file-backed cache lands,
 * typed binding in SqliteDatabase, and QueryColumnItem reading an UPDATE's SET values. Memory
 * opens a fresh in-memory session on each call, so tests share no data.
 */
using System;
using System.Data;
using System.IO;
using MelmeTro.oputils.sqlite;
using MelmeTro.Support;
using SqlQueryBuilder;
using Xunit;

namespace MelmeTro.Tests
{
    public class PipelineTests
    {
        private static DbSession Memory()
        {
            // SQLite's file::memory: database lives only as long as its connection, so each
            // session starts empty.
            DbSession session = DbHelper.CreateSession("", "data source=file::memory:");
            session.Open();
            return session;
        }

        [Fact]
        public void SessionCreatesInsertsWithParametersAndReadsBack()
        {
            DbSession session = Memory();
            Assert.False(DbHelper.TableExists(session, "My Table"));
            // QuoteIdentifier is needed because the table name contains a space. GetDataTypeName
            // supplies the column types, as the theory below shows.
            DbHelper.ExecuteRaw(session, "CREATE TABLE " + session.QuoteIdentifier("My Table") + " (Id " + session.GetDataTypeName("int", 0) + ", Name " + session.GetDataTypeName("string", 50) + ")");
            // TableExists ignores case.
            Assert.True(DbHelper.TableExists(session, "my table"));
            var values = new ValueList();
            values.Add("1");
            values.Add("O'Brien");
            // The values bind in order to @p1 and @p2, so the apostrophe in O'Brien is sent as a
            // parameter value rather than part of the SQL text.
            DbHelper.ExecuteWithParameters(session, "INSERT INTO [My Table] (Id, Name) VALUES (@p1, @p2)", values);
            Assert.Equal(1, session.GetRecordsAffected());

            // The order matters: prepare the command, add the named Id parameter, execute, then
            // ReadNext.
            session.PrepareCommand(DbHelper.BuildSelect(session, "My Table", "Id = @Id"));
            var id = new MelmeTro.Support.QueryParameter(DbType.Int32, "1");
            id.SetName("Id");
            session.AddQueryParameter(id);
            session.ExecuteQuery();
            Assert.True(session.ReadNext());
            // Column indexes start at 0, so index 1 is Name.
            Assert.Equal("Name", session.GetColumnName(1));
            Assert.Equal("O'Brien", session.GetString(1));
            Assert.False(session.ReadNext());

            DbHelper.DropTable(session, "My Table");
            Assert.Empty(session.GetTableNames());
            session.CloseAll();
            Assert.True(session.IsClosed());
        }

        /// <summary>
        /// The xs: and System. prefixes and letter case are ignored, and date and time both map to
        /// datetime. Empty or unknown names become nvarchar: a max of 10 still gives 2000, while
        /// 4000 is kept.
        /// </summary>
        [Theory]
        [InlineData("int", 0, "integer")]
        [InlineData("xs:boolean", 0, "tinyint")]
        [InlineData("long", 0, "bigint")]
        [InlineData("Double", 0, "double")]
        [InlineData("date", 0, "datetime")]
        [InlineData("time", 0, "datetime")]
        [InlineData("System.Decimal", 0, "decimal")]
        [InlineData("", 10, "nvarchar(2000)")]
        [InlineData("no.such.Type", 4000, "nvarchar(4000)")]
        public void ColumnTypesFollowTheTypeName(string type, int max, string expected)
        {
            Assert.Equal(expected, Memory().GetDataTypeName(type, max));
        }

        [Fact]
        public void CacheFileNamedWithABackslashLandsInItsFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pipeline-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The data source uses a backslash as separator, yet the test expects the file at
                // Path.Combine(dir, "cache.db") on any platform.
                var session = new DbSession(null, "data source=file:" + dir + "\\" + "cache.db");
                DbHelper.ExecuteRaw(session, "CREATE TABLE t (a)");
                session.CloseAll();
                Assert.True(File.Exists(Path.Combine(dir, "cache.db")));
                // Reopening after CloseAll finds the table again, so it was kept in the file. The
                // upper-case name matches because lookup ignores case.
                session.Open();
                Assert.True(DbHelper.TableExists(session, "T"));
                session.CloseAll();
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SqliteDatabaseBindsTypedValuesAndReadsNullAsNull()
        {
            // Parameters bind in the order added, to @p1 through @p4. Each statement is prepared
            // first, then run with ExecuteNonQuery or ExecuteReader, and rows are read with Next.
            var db = new SqliteDatabase(":memory:");
            db.Open();
            db.PrepareStatement("CREATE TABLE t (a, b, c, d)");
            db.ExecuteNonQuery();
            db.PrepareStatement("INSERT INTO t VALUES (@p1, @p2, @p3, @p4)");
            db.AddParameter(42);
            db.AddParameter(2.5);
            db.AddParameter("x");
            db.AddParameter(null);
            db.ExecuteNonQuery();
            db.PrepareStatement("SELECT a, b, c, d, typeof(a) FROM t");
            db.ExecuteReader();
            Assert.True(db.Next());
            Assert.Equal(5, db.GetColumnCount());
            // The integer comes back as a long, and typeof(a) reports integer, so 42 was bound as
            // a number, not as text.
            Assert.Equal(42L, db.GetValue(0));
            Assert.Equal(2.5, db.GetValue(1));
            Assert.Equal("integer", db.GetString(4));
            // A SQL NULL reads as null from both GetValue and GetString.
            Assert.Null(db.GetValue(3));
            Assert.Null(db.GetString(3));
            Assert.False(db.Next());
            db.Close();
            Assert.True(db.IsClosed());
        }

        [Fact]
        public void UpdateColumnsReadTheirValuesAndBoundParameters()
        {
            // The full name is needed because MelmeTro.Support also has a QueryParameter type,
            // used above with a DbType.
            var parameters = new ItemList<SqlQueryBuilder.QueryParameter>();
            parameters.Add(new SqlQueryBuilder.QueryParameter("Name", "Ann"));
            parameters.Add(new SqlQueryBuilder.QueryParameter("@empty", null));
            // @name finds the parameter named "Name" despite the '@' and the different case.
            // @empty finds its null value, and @missing has no parameter at all.
            var item = new QueryColumnItem(QueryStatement.Parse("UPDATE Sheet1 SET Name = @name, City = 'Oslo', Zip = @empty, Age = @missing WHERE Id = 1"), parameters);
            // Names come from the SET list in order, and GetAttr ignores case.
            Assert.Equal(new[] { "Name", "City", "Zip", "Age" }, item.ListAttrs());
            Assert.Equal("Ann", item.GetAttr("NAME"));
            Assert.Equal("Oslo", item.GetAttr("city"));
            Assert.Null(item.GetAttr("Zip"));
            Assert.Null(item.GetAttr("Age"));
            // A SELECT has no SET list, so it yields no columns.
            Assert.Equal(new string[0], new QueryColumnItem(QueryStatement.Parse("SELECT * FROM Sheet1"), parameters).ListAttrs());
        }
    }
}
