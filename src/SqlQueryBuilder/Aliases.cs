// The provider's names for the statement parser's types: Support/Legacy holds a second copy of
// the parser, and this one runs.
global using StringUtil = MelmeTro.Support.StringUtil;
global using StringList = SqlQueryBuilder.ValueList;
global using TableSpec = SqlQueryBuilder.SelectCore;
global using AliasSource = SqlQueryBuilder.SelectCore;
global using ExpressionWriter = SqlQueryBuilder.SqlTokenizer;
global using Statement = SqlQueryBuilder.QueryStatement;
global using ExpressionFactory = SqlQueryBuilder.QueryStatement;
global using NameToken = SqlQueryBuilder.Token;
global using ValueKind = SqlQueryBuilder.TokenKind;
global using TokenKind = SqlQueryBuilder.TokenKind;
global using Column = SqlQueryBuilder.ResultColumn;
global using QueryColumn = SqlQueryBuilder.ResultColumn;
global using ValueFlag = SqlQueryBuilder.ColumnKind;
global using IdentityFunction = SqlQueryBuilder.FunctionCall;
global using OrderItem = SqlQueryBuilder.NamedSource;
global using Binding = SqlQueryBuilder.TableAlias;
global using Expression = SqlQueryBuilder.SqlNode;
global using ComparisonExpression = SqlQueryBuilder.ComparisonCriterion;
global using BinaryExpression = SqlQueryBuilder.LogicalCriterion;
global using LogicOp = SqlQueryBuilder.LogicalOperator;
global using SortDirection = SqlQueryBuilder.SortDirection;
global using SelectQuery = SqlQueryBuilder.SelectQuery;
global using CacheQuery = SqlQueryBuilder.CacheQuery;

namespace SqlQueryBuilder
{
    public partial class SelectCore
    {
        /// <summary>
        /// Each property here passes straight through to the underlying member and copies nothing,
        /// so a caller that changes a returned list changes the statement it came from.
        /// </summary>
        public string Table { get { return TableAlias; } }
        public SqlNode Criteria { get { return Where; } }
        public ObjectList<NamedSource> OrderBy { get { return OrderByItems; } }
        public ObjectList<Token> GroupBy { get { return Values; } }
        public ObjectList<TableAlias> Joins { get { return Tables; } }
        /// <summary>
        /// Virtual, so a derived query type that overrides it or CreateCopy decides what a copy
        /// carries.
        /// </summary>
        protected internal virtual SelectCore Clone() { return CreateCopy(); }
        /// <summary>
        /// Virtual wrapper over ToStatementText; derived query types may override it to write their
        /// own text.
        /// </summary>
        public virtual string ToSql() { return ToStatementText(); }

        /// <summary>
        /// A copy that carries the parsed contents, so that changing it leaves this statement as it is.
        /// </summary>
        public SelectCore ShallowCopy() { return (SelectCore)MemberwiseClone(); }
    }

    public partial class SelectQuery
    {
        /// <summary>
        /// useLimit is passed unchanged to BuildSql, which decides whether the row limit is written
        /// into the text.
        /// </summary>
        public string ToQuery(bool useLimit) { return BuildSql(useLimit); }
    }

    public partial class MetaQuery
    {
    }

    public partial class MemoryQuery
    {
        public string Source { get { return Body; } }
    }

    public partial class LoadMemoryQuery
    {
    }

    public partial class QueryStatement
    {
        /// <summary>
        /// Does no more than Parse, so a nested statement is read the same way as a top-level one.
        /// </summary>
        public static QueryStatement FromNested(string sql) { return Parse(sql); }
        public SelectQuery GetSelect() { return AsSelectStatement(); }
        public string GetStoredText() { return text; }
        /// <summary>
        /// Returns the stored text field, while GetAliasedQuery goes through GetText, so the two
        /// can differ.
        /// </summary>
        public string GetQuery() { return GetStoredText(); }
        public string GetAliasedQuery() { return GetText(); }
        /// <summary>
        /// Each As…Statement accessor uses 'as', so it returns null when core is of another type or
        /// is null; the Get… forms are plain synonyms.
        /// </summary>
        public UpdateQuery AsUpdateStatement() { return core as UpdateQuery; }
        public UpdateQuery GetUpdate() { return AsUpdateStatement(); }
        public InsertQuery AsInsertStatement() { return core as InsertQuery; }
        public InsertQuery GetInsert() { return AsInsertStatement(); }
        public DeleteQuery AsDeleteStatement() { return core as DeleteQuery; }
        public DeleteQuery GetDelete() { return AsDeleteStatement(); }
        public CacheQuery AsCacheStatement() { return core as CacheQuery; }
        public MemoryQuery AsMemoryStatement() { return core as MemoryQuery; }
        public MemoryQuery GetNested() { return AsMemoryStatement(); }
        public MetaQuery AsMetaStatement() { return core as MetaQuery; }
        public LoadMemoryQuery AsLoadMemoryStatement() { return core as LoadMemoryQuery; }
        /// <summary>
        /// Hands out core itself rather than a copy, so changes made through it change this
        /// statement.
        /// </summary>
        public SelectCore Modifiers { get { return core; } }

        /// <summary>
        /// The select when it has a row limit or an offset, else null.
        /// </summary>
        public SelectQuery GetPaging()
        {
            // A null from AsSelectStatement makes the method return null.
            SelectQuery select = AsSelectStatement();
            // A negative Limit or Offset counts as unset: Limit 10 with Offset -1 returns the
            // select, while -1 for both returns null.
            return select != null && (select.Limit >= 0 || select.Offset >= 0) ? select : null;
        }
    }

    public partial class SqlTokenizer
    {
        /// <summary>
        /// Internal synonym for FormatToken, kept under the name the provider's code uses.
        /// </summary>
        internal static string FormatValue(Token token) { return FormatToken(token); }
    }

    public partial class Token
    {
        public static Token NullToken { get { return Null; } }
        public static Token Unknown { get { return Placeholder; } }
        public TokenKind Kind { get { return kind; } }
        /// <summary>
        /// The setter writes the token's text in place, so every holder of this token sees the new
        /// text.
        /// </summary>
        public string Text { get { return text; } set { text = value; } }
        /// <summary>
        /// Reports only whether the token was quoted, not its TokenKind.
        /// </summary>
        public bool IsLiteral { get { return isQuoted; } }
        /// <summary>
        /// Matching is whatever MatchesIdentifier does; no keyword table is consulted here.
        /// </summary>
        public bool MatchesKeyword(string value) { return MatchesIdentifier(value); }
    }

    public partial class ResultColumn
    {
        public string Name { get { return name; } }
        public string Alias { get { return alias; } }
        public Token Token { get { return token; } }
        /// <summary>
        /// Because ColumnKind.Constant shares its value with Column, a plain column also compares
        /// equal to Constant.
        /// </summary>
        public ColumnKind Flag { get { return kind; } }
    }

    public partial class FunctionCall
    {
        /// <summary>
        /// Tokens and GetArguments return the same arguments list object.
        /// </summary>
        public ValueList Tokens { get { return arguments; } }
        public ValueList GetArguments() { return arguments; }
    }

    public partial class NamedSource
    {
        public string Column { get { return name; } }
        /// <summary>
        /// SortDirection.Ascending is 0, so an unset direction reads as ascending.
        /// </summary>
        public SortDirection Direction { get { return direction; } }
    }

    public partial class TableAlias
    {
        public string Table { get { return Name; } }
    }

    public partial class ComparisonCriterion
    {
        /// <summary>
        /// Column is the comparison's Left token and Value its Right token, whichever one actually
        /// names a column.
        /// </summary>
        public Token Column { get { return Left; } }
        public Token Value { get { return Right; } }
    }

    public partial class LogicalCriterion
    {
    }

    public partial class SqlNode
    {
    }

    public partial class ValueList
    {
        /// <summary>
        /// Index handling and the result for an index out of range are those of GetAt.
        /// </summary>
        public object Get(int index) { return GetAt(index); }
    }

    public partial class TypedTable<TKey, TValue>
    {
    }
}
