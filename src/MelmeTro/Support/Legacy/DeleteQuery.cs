/*
 * Models a DELETE FROM statement with an optional WHERE condition. It parses the table name after
 * FROM, then the condition and column names, and ToSql rebuilds the statement with the quoted
 * table name.
 */
using System.Text;

namespace MelmeTro.Support.Legacy
{
    public class DeleteQuery : TableSpec
    {
        public DeleteQuery()
        {

        }

        /// <summary>
        /// FROM must come first; ParseDeleteFrom demands it before reading the table name.
        /// </summary>
        public DeleteQuery(ExpressionWriter parser)
        {
            this.ParseDeleteFrom(parser);
            ParseWhere(parser, true);
            this.ReadColumnNames(parser);
        }

        protected internal override TableSpec Clone()
        {
            // The clone is an empty DeleteQuery; the table alias and condition are not copied.
            return new DeleteQuery();
        }

        public override string ToSql()
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("DELETE FROM ").Append(this.QuoteIdentifier(TableAlias));
            
            if (Where != null)
            {
                sql.Append(" WHERE ");
                // Unlike CacheQuery, this writes its own " WHERE " prefix before the condition
                // text.
                this.AppendWhere(sql);
            }

            return sql.ToString();
        }
        public void ParseDeleteFrom(ExpressionWriter parser)
        {
            parser.ExpectKeyword("FROM");
            NameToken token = parser.NextToken();
            bool present = !token.IsEmpty();
            if (!present)
            {
                throw parser.CreateMalformedException("Expected table name but statement ended prematurely.");
            }
            TableAlias = token.Text;
        }
    }
}
