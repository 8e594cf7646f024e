/*
 * Builds SQL statement parts that write themselves to an IndentedWriter with a shared
 * SqlWriteContext. SelectStatement keeps clause lists, several created only when their property is
 * first read. Its WriteSql first renames FROM items whose alias clashes with a name already taken
 * by a dependent source or an earlier FROM item, using the context's alias counters. It then
 * writes SELECT, DISTINCT, the select list or "*", FROM, and the optional WHERE, GROUP BY, ORDER
 * BY and LIMIT parts in that order. LimitClause writes the row count, ColumnPair only carries two
 * sources, and SqlNode declares the operations that expression nodes provide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SqlQueryBuilder
{
    /// <summary>
    /// Represents the full SQL Select statement
    /// </summary>
    internal sealed class SelectStatement : ISqlElement
    {
        /// <summary>
        /// Used for the FROM renaming pass only when FromItems is null.
        /// </summary>
        private List<SqlSource> pendingFromItems;
        /// <summary>
        /// Only the keys are read here; the bool values play no part in writing.
        /// </summary>
        private Dictionary<SqlSource, bool> dependentSources;
        private ClauseList selectList = new ClauseList();
        private ClauseList fromClause = new ClauseList();
        /// <summary>
        /// Left null until the property is read. WriteSql tests the field before using the
        /// property, so writing a statement does not allocate lists for clauses that were never
        /// filled.
        /// </summary>
        private ClauseList whereClause;
        private ClauseList groupByClause;
        private ClauseList orderByClause;

        internal bool IsDistinct { get; set; }

        /// <summary>
        /// Takes precedence over PendingFromItems in WriteSql whenever it is non-null.
        /// </summary>
        internal List<SqlSource> FromItems { get; set; }

        internal List<SqlSource> PendingFromItems
        {
            get
            {
                if (null == pendingFromItems)
                {
                    pendingFromItems = new List<SqlSource>();
                }
                return pendingFromItems;
            }
        }

        internal Dictionary<SqlSource, bool> DependentSources
        {
            get
            {
                if (null == dependentSources)
                {
                    dependentSources = new Dictionary<SqlSource, bool>();
                }
                return dependentSources;
            }
        }

        internal LimitClause Limit { get; set; }

        internal ClauseList SelectList => selectList;

        internal ClauseList FromClause => fromClause;

        internal ClauseList WhereClause
        {
            get
            {
                if (null == whereClause)
                {
                    whereClause = new ClauseList();
                }
                return whereClause;
            }
        }

        internal ClauseList GroupByClause
        {
            get
            {
                if (null == groupByClause)
                {
                    groupByClause = new ClauseList();
                }
                return groupByClause;
            }
        }

        public ClauseList OrderByClause
        {
            get
            {
                if (null == orderByClause)
                {
                    orderByClause = new ClauseList();
                }
                return orderByClause;
            }
        }

        internal bool SkipOrdering { get; set; }

        public void WriteSql(IndentedWriter writer, SqlWriteContext context)
        {
            // Collects the reference names already in use, so that a FROM item with the same alias
            // can be renamed.
            List<string> usedNames = null;
            if (dependentSources != null && 0 < dependentSources.Count)
            {
                foreach (var source in dependentSources.Keys)
                {
                    // A joined source adds the reference names of its inner sources instead of its
                    // own.
                    var joined = (object)source as JoinedSource;
                    if (joined != null)
                    {
                        foreach (var inner in joined.Sources)
                        {
                            if (null == usedNames)
                            {
                                usedNames = new List<string>();
                            }
                            usedNames.Add(inner.ReferenceName);
                        }
                    }
                    else
                    {
                        if (null == usedNames)
                        {
                            usedNames = new List<string>();
                        }
                        usedNames.Add(source.ReferenceName);
                    }
                }
            }

            // Only one of the two lists is scanned; pending items are ignored once FromItems is
            // set.
            var items = FromItems ?? pendingFromItems;
            if (null != items)
            {
                foreach (var item in items)
                {
                    // The alias is checked against names gathered so far, but the name recorded
                    // afterwards is the item's ReferenceName.
                    if (usedNames != null && usedNames.Contains(item.Alias))
                    {
                        int counter = context.AliasCounters[item.Alias];
                        string newAlias;
                        // Counts upward from the stored counter until the suffixed name is
                        // unregistered. For example, alias "t" with counter 0 and "t1" already
                        // registered tries "t1" and then "t2", so the item becomes "t2" with t=2
                        // and t2=0.
                        do
                        {
                            counter++;
                            newAlias = item.Alias + counter.ToString(CultureInfo.InvariantCulture);
                        }
                        while (context.AliasCounters.ContainsKey(newAlias));
                        // Storing the counter makes the next clash on the same alias start
                        // searching after the last suffix used.
                        context.AliasCounters[item.Alias] = counter;
                        item.Alias = newAlias;
                        // Registering the new alias means later renames will step past it.
                        context.AliasCounters[newAlias] = 0;
                    }
                    if (null == usedNames)
                    {
                        usedNames = new List<string>();
                    }
                    // Every item's name is added, so a later item whose alias matches it is
                    // renamed too.
                    usedNames.Add(item.ReferenceName);
                }
            }

            // Raised for the statement body and lowered again at the end. With a fresh
            // IndentedWriter at -1, a top-level statement writes at level 0 with no tabs, and a
            // nested one gets one tab per extra level.
            writer.IndentLevel = writer.IndentLevel + 1;
            writer.Write(@"SELECT ");
            if (IsDistinct)
            {
                writer.Write(@"DISTINCT ");
            }
            // An empty select list writes "*" instead of an empty column list.
            if (selectList != null && !SelectList.IsEmpty)
            {
                SelectList.WriteSql(writer, context);
            }
            else
            {
                writer.Write(@"*");
            }
            writer.WriteLine();
            writer.Write(@"FROM ");
            // FROM is always written, even when the clause list is empty.
            FromClause.WriteSql(writer, context);
            if ((null != whereClause) && !WhereClause.IsEmpty)
            {
                writer.WriteLine();
                writer.Write(@"WHERE ");
                WhereClause.WriteSql(writer, context);
            }
            if ((null != groupByClause) && !GroupByClause.IsEmpty)
            {
                writer.WriteLine();
                writer.Write(@"GROUP BY ");
                GroupByClause.WriteSql(writer, context);
            }
            // ORDER BY is written unless SkipOrdering is set; a limit keeps it even then, since
            // the rows the limit takes depend on the order.
            if ((null != orderByClause) && !OrderByClause.IsEmpty && (!SkipOrdering || Limit != null))
            {
                writer.WriteLine();
                writer.Write(@"ORDER BY ");
                OrderByClause.WriteSql(writer, context);
            }
            // The limit text begins with a space, so it follows the last clause on the same line.
            if (Limit != null)
            {
                Limit.WriteSql(writer, context);
            }
            writer.IndentLevel = writer.IndentLevel - 1;
        }
    }

    /// <summary>
    /// Pair of sources related to each other
    /// </summary>
    internal sealed class ColumnPair : ISqlElement
    {
        public SqlSource left;
        public SqlSource right;

        public ColumnPair(SqlSource left, SqlSource right)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// Writes nothing; the pair is used only for the two sources it holds.
        /// </summary>
        public void WriteSql(IndentedWriter writer, SqlWriteContext context)
        {
        }
    }

    /// <summary>
    /// Represents the full SQL Limit statement
    /// </summary>
    internal sealed class LimitClause : ISqlElement
    {
        private ISqlElement countExpression;
        private bool withTies;

        internal bool WithTies => withTies;

        internal ISqlElement CountExpression => countExpression;

        internal LimitClause(ISqlElement countExpression, bool withTies)
        {
            this.countExpression = countExpression;
            this.withTies = withTies;
        }

        /// <summary>
        /// The integer becomes a one-entry ClauseList using invariant culture, so 1000 is written
        /// as "1000" whatever the current culture.
        /// </summary>
        internal LimitClause(int limit, bool withTies)
        {
            var countList = new ClauseList();
            countList.Add(limit.ToString(CultureInfo.InvariantCulture));
            this.countExpression = countList;
            this.withTies = withTies;
        }

        public void WriteSql(IndentedWriter writer, SqlWriteContext context)
        {
            writer.Write(@" LIMIT ");
            // The count is written before the WithTies check, so when the exception is thrown, "
            // LIMIT n" is already in the writer's output.
            CountExpression.WriteSql(writer, context);
            if (WithTies)
            {
                throw new NotSupportedException(@"WITH TIES");
            }
        }
    }

    public abstract partial class SqlNode
    {
        public abstract bool IsConstant();

        public abstract SqlNode Simplify();

        public abstract void AppendSql(StringBuilder builder);

        public abstract object Evaluate();
    }
}
