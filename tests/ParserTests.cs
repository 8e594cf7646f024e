/*
 * Tests of QueryStatement.Parse for each statement kind, checking the parsed parts and the text it
 * regenerates. GetText brackets identifiers, wraps each WHERE comparison in parentheses and gives
 * aggregates an alias. The As* accessors return the parsed statement of one kind, and WHERE trees
 * can be simplified with Evaluate before the text is regenerated.
 */
using System;
using SqlQueryBuilder;
using Xunit;

namespace MelmeTro.Tests
{
    // The statement parser as the provider reaches it: Statement.Parse (QueryStatement.Parse) and the
    // provider's names.
    public class ParserTests
    {
        [Fact]
        public void SelectIsParsedAndRegenerated()
        {
            // TOP, and GROUP BY placed after ORDER BY, are both accepted.
            QueryStatement statement = QueryStatement.Parse("SELECT TOP 3 a, b AS x, COUNT(c) FROM t WHERE a = 1 OR b LIKE 'z%' ORDER BY b DESC GROUP BY a");
            SelectQuery select = statement.AsSelectStatement();
            Assert.Equal("t", select.TableAlias);
            Assert.Equal(3, select.Limit);
            // GetText turns TOP 3 into a trailing LIMIT 3 and aliases COUNT(c) as COUNT_c. The
            // clauses stay in the order written.
            Assert.Equal("SELECT [a], [b] AS [x], COUNT(c) AS [COUNT_c] FROM [t] WHERE (([a] = 1) OR ([b] LIKE 'z%')) ORDER BY [b] DESC GROUP BY [a] LIMIT 3", statement.GetText());
            // With false, ToQuery keeps the TOP form instead of a trailing LIMIT.
            Assert.Equal("SELECT TOP 3 [a], [b] AS [x], COUNT(c) AS [COUNT_c] FROM [t] WHERE (([a] = 1) OR ([b] LIKE 'z%')) ORDER BY [b] DESC GROUP BY [a]", select.ToQuery(false));
        }

        [Fact]
        public void SelectWithJoinsDistinctAndLimit()
        {
            // "LIMIT 5, 10" reads as offset 5, then limit 10.
            QueryStatement statement = QueryStatement.Parse("SELECT DISTINCT o.id, c.name FROM orders o LEFT OUTER JOIN customers c ON o.cid = c.id WHERE o.total > 10 LIMIT 5, 10");
            SelectQuery select = statement.AsSelectStatement();
            // Tables holds only the joined table, customers, not the FROM table.
            Assert.Equal(1, select.Tables.Size());
            Assert.Equal("customers", select.Tables.Get(0).Name);
            // In a comma-separated FROM, Properties maps each table name to its alias.
            Assert.Equal("y", QueryStatement.Parse("SELECT * FROM a x, b y").AsSelectStatement().Properties["b"]);
            Assert.Equal(5, select.Offset);
            Assert.Equal(10, select.Limit);
            Assert.NotNull(statement.GetPaging());
            // The regenerated text has no JOIN clause. Each dotted name is bracketed as one
            // identifier and aliased by the part after the dot.
            Assert.Equal("SELECT DISTINCT [o.id] AS [id], [c.name] AS [name] FROM [orders] WHERE ([o.total] > 10) LIMIT 5,10", statement.GetText());
        }

        [Fact]
        public void InsertWithValuesAndDefaultValues()
        {
            QueryStatement insert = QueryStatement.Parse("INSERT INTO t (a, b) VALUES (1, 'x')");
            Assert.NotNull(insert.AsInsertStatement());
            // An accessor for a different statement kind returns null.
            Assert.Null(insert.AsSelectStatement());
            Assert.Equal("INSERT INTO [t] ([a], [b]) VALUES (1, 'x')", insert.GetText());

            QueryStatement defaults = QueryStatement.Parse("INSERT INTO t DEFAULT VALUES");
            Assert.Equal("t", defaults.AsInsertStatement().TableAlias);
            Assert.Equal("INSERT INTO [t] DEFAULT VALUES", defaults.GetText());
        }

        [Fact]
        public void UpdateAndDelete()
        {
            QueryStatement update = QueryStatement.Parse("UPDATE t SET a = ?, b = 'y' WHERE id = 1");
            Assert.Equal("t", update.AsUpdateStatement().TableAlias);
            // The positional '?' placeholder is rewritten as @1.
            Assert.Equal("UPDATE [t] SET [a] = @1, [b] = 'y' WHERE ([id] = 1)", update.GetText());

            QueryStatement delete = QueryStatement.Parse("DELETE FROM t WHERE id = 2");
            Assert.Equal("t", delete.AsDeleteStatement().TableAlias);
            Assert.Equal("DELETE FROM [t] WHERE ([id] = 2)", delete.GetText());
        }

        [Fact]
        public void CacheStatement()
        {
            QueryStatement cache = QueryStatement.Parse("CACHE t WITH TRUNCATE WHERE a = 1");
            Assert.True(cache.AsCacheStatement().Truncate);
            Assert.Equal("t", cache.AsCacheStatement().TableAlias);
            // Without WITH TRUNCATE, Truncate is false.
            Assert.False(QueryStatement.Parse("CACHE t").AsCacheStatement().Truncate);
        }

        [Fact]
        public void MetaMemoryAndLoadMemoryQueries()
        {
            // The quotes around the embedded query are removed, leaving its bare text.
            Assert.Equal("SELECT 1", QueryStatement.Parse("METAQUERY 'SELECT 1'").AsMetaStatement().Text);
            MemoryQuery memory = QueryStatement.Parse("MEMORYQUERY t 'SELECT * FROM u'").AsMemoryStatement();
            Assert.Equal("t", memory.TableAlias);
            Assert.Equal("SELECT * FROM u", memory.Body);
            Assert.Equal("SELECT * FROM v", QueryStatement.Parse("LOADMEMORYQUERY 'SELECT * FROM v'").AsLoadMemoryStatement().Body);
        }

        [Fact]
        public void WhereFoldsConstants()
        {
            SelectQuery select = QueryStatement.Parse("SELECT * FROM t WHERE 1 = 1 AND a = 2").AsSelectStatement();
            // Evaluate folds 1 = 1 away and leaves only a = 2. Its result is cast back to SqlNode
            // so it can replace Where before FromStatement regenerates the text.
            select.Where = (SqlNode)select.Where.Evaluate();
            Assert.Equal("SELECT * FROM [t] WHERE ([a] = 2)", QueryStatement.FromStatement(select).GetText());
            // A comparison of two constants evaluates to the boolean false itself.
            Assert.Equal(false, QueryStatement.Parse("SELECT * FROM t WHERE 'x' = 'y'").AsSelectStatement().Where.Evaluate());
            // NOT is pushed into the comparison: NOT (a is null) becomes IS NOT NULL, and NOT (a
            // <> 1) becomes a = 1.
            Assert.Equal("SELECT * FROM [t] WHERE ([a] IS NOT NULL)", QueryStatement.Parse("SELECT * FROM t WHERE NOT (a is null)").GetText());
            Assert.Equal("SELECT * FROM [t] WHERE ([a] = 1)", QueryStatement.Parse("SELECT * FROM t WHERE NOT (a <> 1)").GetText());
        }

        [Fact]
        public void MalformedStatementGivesTheParsersError()
        {
            Exception error = Assert.ThrowsAny<Exception>(() => QueryStatement.Parse("FROB t"));
            Assert.Contains("Unrecognized keyword", error.Message);
            // A WHERE with no condition after it also throws.
            Assert.ThrowsAny<Exception>(() => QueryStatement.Parse("SELECT a FROM t WHERE"));
        }
    }
}
