using SqlQueryBuilder;
using Xunit;

namespace MelmeTro.Tests
{
    public class ParserTests
    {
        [Fact]
        public void SelectIsRegenerated()
        {
            var statement = QueryStatement.Parse("SELECT TOP 3 a, b AS x FROM t WHERE a = 1 ORDER BY b DESC");
            Assert.Equal("SELECT [a], [b] AS [x] FROM [t] WHERE ([a] = 1) ORDER BY [b] DESC LIMIT 3", statement.GetText());
        }
    }
}
