/*
 * Models the CACHE statement, which has a table name, an optional WITH TRUNCATE, an optional
 * condition and column names. The statement can be parsed from an ExpressionWriter or built
 * directly with a truncate flag, and ToSql writes it back as text.
 */
using System;
using System.Text;

namespace MelmeTro.Support.Legacy
{
	public class CacheQuery : TableSpec
    {
        public bool Truncate = false;

        public CacheQuery(bool truncate)
        {
            this.Truncate = truncate;
        }

        /// <summary>
        /// The parse steps must run in statement order: table name, then the optional truncate
        /// option, then the condition, then column names.
        /// </summary>
        public CacheQuery(ExpressionWriter parser)
        {
            this.ParseCacheTable(parser);
            this.ParseTruncateOption(parser);
            ParseWhere(parser, true);
            this.ReadColumnNames(parser);
        }

        protected internal override TableSpec Clone()
        {
            // Only the Truncate flag is carried over; the table alias and condition are not copied
            // into the clone.
            return new CacheQuery(this.Truncate);
        }

        public override string ToSql()
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            // For example, table t with Truncate set and no condition yields "CACHE " plus the
            // quoted t plus " WITH TRUNCATE".
            sql.Append("CACHE ").Append(this.QuoteIdentifier(TableAlias));
            if (this.Truncate)
            {
                sql.Append(" WITH TRUNCATE");
            }
            if (Where != null)
            {
                sql.Append(" ");
                // The condition is written by the condition itself after a space rather than with a " WHERE
                // " prefix as the other statements do.
                Where.AppendSql(sql);
            }

            return sql.ToString();
        }
        public void ParseTruncateOption(ExpressionWriter parser)
        {
            NameToken token = parser.PeekToken();
            // An empty peeked token means the statement ended after the table name, so Truncate
            // keeps its current value.
            if (token.IsEmpty())
            {
                return;
            }

            // Only a WITH token is consumed here; the following token is handed to ExpectKeyword
            // as TRUNCATE, and Truncate is set only after that call returns.
            if (token.Equals("WITH"))
            {
                parser.NextToken();
                parser.ExpectKeyword("TRUNCATE");
                this.Truncate = true;
            }
        }
        public void ParseCacheTable(ExpressionWriter parser)
        {
            NameToken token = parser.NextToken();
            bool present = !token.IsEmpty();
            if (!present)
            {
                // Reaching the end of input right after CACHE is reported as a malformed
                // statement.
                throw parser.CreateMalformedException("Expected table name but statement ended prematurely.");
            }
            TableAlias = token.Text;
        }

    }
}
