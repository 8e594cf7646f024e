using System;
using System.Text;

namespace MelmeTro.Support.Legacy
{
	/// <summary>
	/// Parsed INSERT statement; each column entry in abi also holds its value token in aay.
	/// </summary>
	public class InsertQuery : TableSpec
    {
        public InsertQuery()
        {

        }

        public InsertQuery(ExpressionWriter parser)
        {
            this.ParseInsertInto(parser);
            // With DEFAULT VALUES neither a column list nor a VALUES list follows.
            bool isDefaultValues = ParseDefaultValues(parser);
            if (!isDefaultValues)
            {
                this.ParseColumnList(parser);

                this.ParseValueList(parser);
            }
            
            base.x(parser);
        }

        protected internal override TableSpec Clone()
        {
            TableSpec copy = new InsertQuery();
            return copy;
        }

        public override string ToSql()
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("INSERT INTO ").Append(this.B(abj));
            if (abi.PV() > 0)
            {
                sql.Append(" (");
                for (int i = 0; i < abi.PV(); i++)
                {
                    if (i > 0)
                    {
                        sql.Append(", ");
                    }
                    sql.Append(this.B(abi.Pi(i).P));
                }
                sql.Append(")");
            }

            // DEFAULT VALUES replaces the value list; when not set, a VALUES list is written only
            // if columns exist.
            if (abo)
            {
                sql.Append(" DEFAULT VALUES");
            }
            else if (abi.PV() > 0)
            {
                sql.Append(" VALUES (");
                for (int i = 0; i < abi.PV(); i++)
                {
                    if (i > 0)
                    {
                        sql.Append(", ");
                    }
                    // Placeholders are written verbatim so they still bind as parameters; other
                    // values go through ExpressionWriter.f.
                    if(abi.Pi(i).aay.IsPlaceholder())
                    {
                        sql.Append(abi.Pi(i).aay.Text);
                    }
                    else
                    {
                        sql.Append(ExpressionWriter.f(abi.Pi(i).aay));
                    }
                }
                sql.Append(")");
            }
	
            string result = sql.ToString();
            return result;
        }
        public void ParseInsertInto(ExpressionWriter parser)
        {
            parser.P("INTO");
            NameToken token = parser.Q();
            bool present = !token.IsEmpty();
            if (!present)
            {
                throw parser.H("Expected table name but statement ended prematurely.");
            }
            abj = token.Text;
        }

        public bool ParseDefaultValues(ExpressionWriter parser)
        {
            NameToken token = parser.s();
            bool isDefault;

            if (token.Equals("DEFAULT"))
            {
                parser.Q();
                parser.P("VALUES");
                abo = true;
                isDefault = true;
            }
            else
            {
                isDefault = false;
            }

            return isDefault;
        }

        public void ParseColumnList(ExpressionWriter parser)
        {
            bool found = parser.Q().Equals("(");
            if (!found)
            {
                throw parser.H("Expected '(' but found: " + parser.H());
            }
            this.M(parser, ")");
        }

        public void ParseValueList(ExpressionWriter parser)
        {
            bool found = parser.Q().Equals("VALUES");
            if (!found)
            {
                throw parser.H("Expected 'VALUES' but found: " + parser.H());
            }

            found = parser.Q().Equals("(");
            if (!found)
            {
                throw parser.H("Expected '(' but found: " + parser.H());
            }

            // index counts values read and must finish equal to the column count, checked both
            // while reading and after the loop.
            int index;
            for (index = 0; ; )
            {
                NameToken token = parser.Q();

                if (token.IsEmpty())
                {
                    throw parser.H("Expected value but statement ended prematurely.");
                }

                if (index >= abi.PV())
                {
                    throw parser.H("VALUE clause has more values than the column list.");
                }

                // Each unnamed placeholder gets a sequential name "@0", "@1", ... from abt, shared
                // with other numbering in the same statement.
                if (token.Equals(NameToken.Unknown))
                {
                    token = new NameToken("@" + abt++, ValueKind.Identifier);
                }

                abi.Pi(index).aay = token;
                index++;
                token = parser.Q();

                if (token == null)
                {
                    throw parser.H("Expected ')' but statement ended prematurely.");
                }

                if (token.Equals(")"))
                {
                    break;
                }
                else if (!token.Equals(","))
                {
                    throw parser.H("Expected ',' but found: " + token);
                }
            }

            if (index < abi.PV())
            {
                throw parser.H("VALUES clause has fewer values than the column list.");
            }

        }
    }
}
