// 001's names for the statement parser's types: 001 and 002 hold one parser, and 002's runs.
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
        public string abj { get { return TableAlias; } set { TableAlias = value; } }
        public string Table { get { return TableAlias; } }
        public ObjectList<ResultColumn> abi { get { return Columns; } }
        public SqlNode abk { get { return Where; } set { Where = value; } }
        public SqlNode Criteria { get { return Where; } }
        public ObjectList<NamedSource> abl { get { return OrderByItems; } }
        public ObjectList<NamedSource> OrderBy { get { return OrderByItems; } }
        public ObjectList<Token> abm { get { return Values; } }
        public ObjectList<Token> GroupBy { get { return Values; } }
        public ObjectList<TableAlias> abn { get { return Tables; } }
        public ObjectList<TableAlias> Joins { get { return Tables; } }
        public bool abo { get { return IsDistinct; } set { IsDistinct = value; } }
        public bool P { get { return IsGrouped; } set { IsGrouped = value; } }
        public int abq { get { return Limit; } set { Limit = value; } }
        public int abr { get { return Offset; } set { Offset = value; } }
        protected internal int abt { get { return NextParameterIndex; } set { NextParameterIndex = value; } }
        public TypedTable<string, string> l { get { return Properties; } set { Properties = value; } }
        protected internal void M(SqlTokenizer tokenizer, string terminator) { ParseColumns(tokenizer, terminator); }
        protected internal void M(System.Text.StringBuilder builder) { AppendColumns(builder); }
        public void W(SqlTokenizer tokenizer, bool required) { ParseWhere(tokenizer, required); }
        protected internal void x(SqlTokenizer tokenizer) { ReadColumnNames(tokenizer); }
        protected internal SqlNode G(SqlTokenizer tokenizer) { return ParseCriteria(tokenizer); }
        protected internal void f(System.Text.StringBuilder builder) { AppendWhere(builder); }
        protected internal string B(string name) { return QuoteIdentifier(name); }
        protected internal virtual SelectCore Clone() { return CreateCopy(); }
        public virtual string ToSql() { return ToStatementText(); }

        /// <summary>
        /// A copy that carries the parsed contents, so that changing it leaves this statement as it is.
        /// </summary>
        public SelectCore s() { return (SelectCore)MemberwiseClone(); }
    }

    public partial class SelectQuery
    {
        public string ToQuery(bool useLimit) { return BuildSql(useLimit); }
    }

    public partial class MetaQuery
    {
        public new string l { get { return Text; } set { Text = value; } }
    }

    public partial class MemoryQuery
    {
        public new string l { get { return Body; } set { Body = value; } }
        public string Source { get { return Body; } }
    }

    public partial class LoadMemoryQuery
    {
        public new string l { get { return Body; } set { Body = value; } }
    }

    public partial class QueryStatement
    {
        public static QueryStatement B(string sql) { return Parse(sql); }
        public static QueryStatement FromNested(string sql) { return Parse(sql); }
        public static QueryStatement M(string text) { return CreateRaw(text); }
        public static QueryStatement f(SelectCore core) { return FromStatement(core); }
        public SelectCore P { get { return Statement; } }
        public SelectQuery c() { return AsSelectStatement(); }
        public SelectQuery GetSelect() { return AsSelectStatement(); }
        public string Z() { return GetText(); }
        public string s() { return text; }
        public string GetQuery() { return s(); }
        public string GetAliasedQuery() { return GetText(); }
        public UpdateQuery R() { return core as UpdateQuery; }
        public UpdateQuery GetUpdate() { return R(); }
        public InsertQuery Y() { return core as InsertQuery; }
        public InsertQuery GetInsert() { return Y(); }
        public DeleteQuery A() { return core as DeleteQuery; }
        public DeleteQuery GetDelete() { return A(); }
        public CacheQuery D() { return core as CacheQuery; }
        public MemoryQuery T() { return core as MemoryQuery; }
        public MemoryQuery GetNested() { return T(); }
        public MetaQuery V() { return core as MetaQuery; }
        public LoadMemoryQuery e() { return core as LoadMemoryQuery; }
        public SelectCore Modifiers { get { return core; } }

        /// <summary>
        /// The select when it has a row limit or an offset, else null.
        /// </summary>
        public SelectQuery GetPaging()
        {
            SelectQuery select = AsSelectStatement();
            return select != null && (select.Limit >= 0 || select.Offset >= 0) ? select : null;
        }
    }

    public partial class SqlTokenizer
    {
        public Token H() { return CurrentToken(); }
        public System.Exception H(string message) { return CreateMalformedException(message); }
        public Token Q() { return NextToken(); }
        public Token s() { return PeekToken(); }
        public void P(string keyword) { ExpectKeyword(keyword); }
        public Token J() { return ExpectIdentifier(); }
        public string U() { return NextTokenText(); }
        public bool PM() { return IsAtEnd(); }
        internal static string f(Token token) { return FormatToken(token); }
        internal static string FormatValue(Token token) { return FormatToken(token); }
    }

    public partial class Token
    {
        public static Token NullToken { get { return Null; } }
        public static Token Unknown { get { return Placeholder; } }
        public TokenKind Kind { get { return kind; } }
        public string Text { get { return text; } set { text = value; } }
        public bool IsLiteral { get { return isQuoted; } }
        public bool MatchesKeyword(string value) { return MatchesIdentifier(value); }
    }

    public partial class ResultColumn
    {
        public string P { get { return name; } set { name = value; } }
        public string Name { get { return name; } }
        public string M { get { return alias; } }
        public string Alias { get { return alias; } }
        public Token aay { get { return token; } set { token = value; } }
        public Token Token { get { return token; } }
        public ColumnKind l { get { return kind; } set { kind = value; } }
        public ColumnKind Flag { get { return kind; } }
    }

    public partial class FunctionCall
    {
        public new ValueList l { get { return arguments; } }
        public ValueList Tokens { get { return arguments; } }
        public ValueList GetArguments() { return arguments; }
    }

    public partial class NamedSource
    {
        public string l { get { return name; } set { name = value; } }
        public string Column { get { return name; } }
        public SortDirection aba { get { return source; } }
        public SortDirection Direction { get { return source; } }
    }

    public partial class TableAlias
    {
        public string l { get { return Alias; } set { Alias = value; } }
        public string P { get { return Name; } set { Name = value; } }
        public string Table { get { return Name; } }
        public SqlNode abh { get { return JoinCondition; } set { JoinCondition = value; } }
    }

    public partial class ComparisonCriterion
    {
        public Token abb { get { return Left; } }
        public Token Column { get { return Left; } }
        public string abc { get { return Operator; } }
        public Token abd { get { return Right; } }
        public Token Value { get { return Right; } }
    }

    public partial class LogicalCriterion
    {
        public SqlNode abf { get { return Left; } }
        public SqlNode abg { get { return Right; } }
    }

    public partial class SqlNode
    {
        public void P(System.Text.StringBuilder builder) { AppendSql(builder); }
    }

    public partial class ValueList
    {
        public int Pc() { return Size(); }
        public object Pc(int index) { return GetAt(index); }
        public object Get(int index) { return GetAt(index); }
    }

    public partial class TypedTable<TKey, TValue>
    {
        public void PH(TKey key, TValue value) { Put(key, value); }
    }
}
