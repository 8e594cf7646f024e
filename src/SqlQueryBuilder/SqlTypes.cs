using System;
using System.Collections.Generic;

namespace SqlQueryBuilder
{
    /// <summary>
    /// Kinds of token. String is the same value as StringLiteral.
    /// </summary>
    public enum TokenKind
    {
        Identifier,
        StringLiteral,
        String = StringLiteral,
        Number,
        Boolean,
        Null,
        NameConstant = Null,
        Operator,
        Comment,
        Label,
        Terminator
    }

    /// <summary>
    /// The provider names a parsed column value Constant and a literal select item SPECIAL_VALUE.
    /// </summary>
    public enum ColumnKind
    {
        Column,
        Constant = Column,
        Function,
        Literal,
        SPECIAL_VALUE = Literal
    }

    /// <summary>
    /// The order is the precedence: a lower value binds tighter.
    /// </summary>
    public enum LogicalOperator
    {
        None = -1,
        Not,
        And,
        Or,
        OpenParen,
        CloseParen
    }

    public enum SortDirection
    {
        Ascending = 0,
        Descending
    }

    public class ObjectList<T> : MelmeTro.Support.ItemList<T>
    {
    }

    public class CriteriaStack<T> : Stack<T>
    {
    }

    internal interface ISqlElement
    {
        void WriteSql(IndentedWriter writer, SqlWriteContext context);
    }

    /// <summary>
    /// Comma separated list of SQL fragments
    /// </summary>
    internal sealed class ClauseList : ISqlElement
    {
        private List<string> items = new List<string>();

        internal bool IsEmpty => items.Count == 0;

        internal void Add(string item)
        {
            items.Add(item);
        }

        public void WriteSql(IndentedWriter writer, SqlWriteContext context)
        {
            writer.Write(string.Join(", ", items));
        }
    }

    /// <summary>
    /// A named source of rows in a FROM clause
    /// </summary>
    internal class SqlSource
    {
        internal string Alias { get; set; }

        internal string ReferenceName => Alias;
    }

    internal sealed class JoinedSource : SqlSource
    {
        internal List<SqlSource> Sources { get; } = new List<SqlSource>();
    }

    internal sealed class SqlWriteContext
    {
        internal IDictionary<string, int> AliasCounters { get; } = new Dictionary<string, int>();
    }
}
