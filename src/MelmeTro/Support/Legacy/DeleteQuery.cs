using System.Text;

namespace MelmeTro.Support.Legacy
{
    /// <summary>
    /// Parsed DELETE FROM statement; only the table and optional WHERE are kept.
    /// </summary>
    public class DeleteQuery : TableSpec
    {
        public DeleteQuery()
        {

        }

        public DeleteQuery(ExpressionWriter parser)
        {
            this.ParseDeleteFrom(parser);
            W(parser, true);
            this.x(parser);
        }

        protected internal override TableSpec Clone()
        {
            TableSpec copy = new DeleteQuery();
            return copy;
        }

        public override string ToSql()
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("DELETE FROM ").Append(this.B(abj));
            
            if (abk != null)
            {
                sql.Append(" WHERE ");
                this.f(sql);
            }

            string result = sql.ToString();
            return result;
        }
        public void ParseDeleteFrom(ExpressionWriter parser)
        {
            // FROM is required, so "DELETE t" fails here.
            parser.P("FROM");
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
