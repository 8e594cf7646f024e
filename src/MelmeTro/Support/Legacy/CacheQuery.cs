using System;
using System.Text;

namespace MelmeTro.Support.Legacy
{
	/// <summary>
	/// Parsed CACHE statement: a table name, an optional WITH TRUNCATE flag and an optional
	/// condition.
	/// </summary>
	public class CacheQuery : TableSpec
    {
        public bool Truncate = false;

        public CacheQuery(bool truncate)
        {
            this.Truncate = truncate;
        }

        public CacheQuery(ExpressionWriter parser)
        {
            this.ParseCacheTable(parser);
            this.ParseTruncateOption(parser);
            W(parser, true);
            this.x(parser);
        }

        protected internal override TableSpec Clone()
        {
            // Unlike the other query types, the truncate flag is carried into the copy.
            TableSpec copy = new CacheQuery(this.Truncate);
            return copy;
        }

        public override string ToSql()
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("CACHE ").Append(this.B(abj));
            if (this.Truncate)
            {
                sql.Append(" WITH TRUNCATE");
            }
            if (abk != null)
            {
                sql.Append(" ");
                // The condition is written by abk itself after a space rather than with a " WHERE
                // " prefix as the other statements do.
                abk.P(sql);
            }

            string result = sql.ToString();
            return result;
        }
        public void ParseTruncateOption(ExpressionWriter parser)
        {
            NameToken token = parser.s();
            if (token.IsEmpty())
            {
                return;
            }

            // After WITH, TRUNCATE is mandatory; any other word throws.
            if (token.Equals("WITH"))
            {
                parser.Q();
                parser.P("TRUNCATE");
                this.Truncate = true;
            }
        }
        public void ParseCacheTable(ExpressionWriter parser)
        {
            NameToken token = parser.Q();
            bool present = !token.IsEmpty();
            if (!present)
            {
                throw parser.H("Expected table name but statement ended prematurely.");
            }
            abj = token.Text;
        }

    }
}
