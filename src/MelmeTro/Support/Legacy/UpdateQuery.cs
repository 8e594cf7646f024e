using System;
using System.Text;

namespace MelmeTro.Support.Legacy
{
    /// <summary>
    /// Parsed UPDATE statement; each SET pair is stored as a column with its value token.
    /// </summary>
    public class UpdateQuery : TableSpec
	{
        public UpdateQuery()
        {

        }

        public UpdateQuery(ExpressionWriter parser)
        {
            this.ParseUpdateTable(parser);
            this.ParseSetClauses(parser);
            W(parser, true);
            this.x(parser);
        }

        protected internal override TableSpec Clone()
        {
            TableSpec copy = new UpdateQuery();
            return copy;
        }

        public override string ToSql()
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("UPDATE ").Append(this.B(abj)).Append(" SET ");
            for (int i = 0; i < abi.PV(); i++)
            {
                if (i > 0)
                {
                    sql.Append(", ");
                }
                sql.Append(this.B(abi.Pi(i).P)).Append(" = ");
                if (abi.Pi(i).aay.IsPlaceholder())
                {
                    sql.Append(abi.Pi(i).aay.Text);
                }
                else
                {
                    sql.Append(ExpressionWriter.f(abi.Pi(i).aay));
                }
            }
            if (abk != null)
            {
                sql.Append(" WHERE ");
                f(sql);
            }
	
            string result = sql.ToString();
            return result;
        }

        public void ParseUpdateTable(ExpressionWriter parser)
        {
            NameToken token = parser.Q();
            bool present = !token.IsEmpty();
            if (!present)
            {
                throw parser.H("Expected table name but statement ended prematurely.");
            }
            abj = token.Text;
        }

        public void ParseSetClauses(ExpressionWriter parser)
        {
            parser.P("SET");
            while (true)
            {
                NameToken column = parser.Q();
                // The operator token is read but not checked, so any token between column and
                // value is accepted.
                NameToken op = parser.Q();
                NameToken value = parser.Q();

                if (column.IsEmpty() || op.IsEmpty() || value.IsEmpty())
                {
                    throw parser.H("Expected column=value expression but statement ended prematurely.");
                }

                // Unnamed placeholders become "@n" from the shared abt counter, the same scheme as
                // INSERT.
                if (value.Equals(NameToken.Unknown))
                {
                    value = new NameToken("@" + abt++, ValueKind.Identifier);
                }

                abi.Add(new Column(column.Text, "", value));
                NameToken next = parser.s();
                // The SET list ends at end of input or WHERE, leaving WHERE for the caller to
                // parse.
                if (next.IsEmpty())
                {
                    break;
                }
                else if (next.Equals("WHERE"))
                {
                    break;
                }
                else if (!next.Equals(","))
                {
                    throw parser.H("Expected ',' but found: " + next);
                }

                parser.Q();
            }
        }
    }
}
