using System;
using SqlQueryBuilder;
using Xunit;

namespace MelmeTro.Tests
{
    // The statement parser as 001's callers reach it: Statement.B (QueryStatement.B) and its 001 names.
    public class ParserTests
    {
        [Fact]
        public void SelectIsParsedAndRegenerated()
        {
            QueryStatement statement = QueryStatement.B("SELECT TOP 3 a, b AS x, COUNT(c) FROM t WHERE a = 1 OR b LIKE 'z%' ORDER BY b DESC GROUP BY a");
            SelectQuery select = statement.c();
            Assert.Equal("t", select.abj);
            Assert.Equal(3, select.abq);
            Assert.Equal("SELECT [a], [b] AS [x], COUNT(c) AS [COUNT_c] FROM [t] WHERE (([a] = 1) OR ([b] LIKE 'z%')) ORDER BY [b] DESC GROUP BY [a] LIMIT 3", statement.Z());
            Assert.Equal("SELECT TOP 3 [a], [b] AS [x], COUNT(c) AS [COUNT_c] FROM [t] WHERE (([a] = 1) OR ([b] LIKE 'z%')) ORDER BY [b] DESC GROUP BY [a]", select.ToQuery(false));
        }

        [Fact]
        public void SelectWithJoinsDistinctAndLimit()
        {
            QueryStatement statement = QueryStatement.B("SELECT DISTINCT o.id, c.name FROM orders o LEFT OUTER JOIN customers c ON o.cid = c.id WHERE o.total > 10 LIMIT 5, 10");
            SelectQuery select = statement.c();
            Assert.Equal(1, select.abn.PV());
            Assert.Equal("customers", select.abn.Pi(0).P);
            Assert.Equal("y", QueryStatement.B("SELECT * FROM a x, b y").c().l["b"]);
            Assert.Equal(5, select.abr);
            Assert.Equal(10, select.abq);
            Assert.NotNull(statement.GetPaging());
            Assert.Equal("SELECT DISTINCT [o.id] AS [id], [c.name] AS [name] FROM [orders] WHERE ([o.total] > 10) LIMIT 5,10", statement.Z());
        }

        [Fact]
        public void InsertWithValuesAndDefaultValues()
        {
            QueryStatement insert = QueryStatement.B("INSERT INTO t (a, b) VALUES (1, 'x')");
            Assert.NotNull(insert.Y());
            Assert.Null(insert.c());
            Assert.Equal("INSERT INTO [t] ([a], [b]) VALUES (1, 'x')", insert.Z());

            QueryStatement defaults = QueryStatement.B("INSERT INTO t DEFAULT VALUES");
            Assert.Equal("t", defaults.Y().abj);
            Assert.Equal("INSERT INTO [t] DEFAULT VALUES", defaults.Z());
        }

        [Fact]
        public void UpdateAndDelete()
        {
            QueryStatement update = QueryStatement.B("UPDATE t SET a = ?, b = 'y' WHERE id = 1");
            Assert.Equal("t", update.R().abj);
            Assert.Equal("UPDATE [t] SET [a] = @1, [b] = 'y' WHERE ([id] = 1)", update.Z());

            QueryStatement delete = QueryStatement.B("DELETE FROM t WHERE id = 2");
            Assert.Equal("t", delete.A().abj);
            Assert.Equal("DELETE FROM [t] WHERE ([id] = 2)", delete.Z());
        }

        [Fact]
        public void CacheStatement()
        {
            QueryStatement cache = QueryStatement.B("CACHE t WITH TRUNCATE WHERE a = 1");
            Assert.True(cache.D().Truncate);
            Assert.Equal("t", cache.D().abj);
            Assert.False(QueryStatement.B("CACHE t").D().Truncate);
        }

        [Fact]
        public void MetaMemoryAndLoadMemoryQueries()
        {
            Assert.Equal("SELECT 1", QueryStatement.B("METAQUERY 'SELECT 1'").V().l);
            MemoryQuery memory = QueryStatement.B("MEMORYQUERY t 'SELECT * FROM u'").T();
            Assert.Equal("t", memory.abj);
            Assert.Equal("SELECT * FROM u", memory.l);
            Assert.Equal("SELECT * FROM v", QueryStatement.B("LOADMEMORYQUERY 'SELECT * FROM v'").e().l);
        }

        [Fact]
        public void WhereFoldsConstants()
        {
            SelectQuery select = QueryStatement.B("SELECT * FROM t WHERE 1 = 1 AND a = 2").c();
            select.abk = (SqlNode)select.abk.Evaluate();
            Assert.Equal("SELECT * FROM [t] WHERE ([a] = 2)", QueryStatement.f(select).Z());
            Assert.Equal(false, QueryStatement.B("SELECT * FROM t WHERE 'x' = 'y'").c().abk.Evaluate());
            Assert.Equal("SELECT * FROM [t] WHERE ([a] IS NOT NULL)", QueryStatement.B("SELECT * FROM t WHERE NOT (a is null)").Z());
            Assert.Equal("SELECT * FROM [t] WHERE ([a] = 1)", QueryStatement.B("SELECT * FROM t WHERE NOT (a <> 1)").Z());
        }

        [Fact]
        public void MalformedStatementGivesTheParsersError()
        {
            Exception error = Assert.ThrowsAny<Exception>(() => QueryStatement.B("FROB t"));
            Assert.Contains("Unrecognized keyword", error.Message);
            Assert.ThrowsAny<Exception>(() => QueryStatement.B("SELECT a FROM t WHERE"));
        }
    }
}
