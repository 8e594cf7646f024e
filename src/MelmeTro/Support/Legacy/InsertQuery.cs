/*
 * Parses and rebuilds INSERT INTO statements. The statement is either "INSERT INTO t DEFAULT
 * VALUES" or "INSERT INTO t (columns) VALUES (values)". ParseColumnList fills Columns, and
 * ParseValueList then stores one value token on each column entry by position. ToSql writes the
 * column list, then either DEFAULT VALUES or a VALUES list. Placeholder tokens are kept as text,
 * and other values are formatted.
 */
using System;
using System.Text;

namespace MelmeTro.Support.Legacy
{
	/// <summary>
	/// Parsed INSERT statement; each column entry in Columns also holds its value token.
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
                // ParseColumns reads names until ")", and this fills Columns; ParseValueList
                // depends on that list and must come after it.
                this.ParseColumnList(parser);

                this.ParseValueList(parser);
            }
            
            base.ReadColumnNames(parser);
        }

        protected internal override TableSpec Clone()
        {
            // The clone is empty; the table, columns and values are not copied.
            return new InsertQuery();
        }

        public override string ToSql()
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("INSERT INTO ").Append(this.QuoteIdentifier(TableAlias));
            // No column list is written when Columns is empty, which is the case for a DEFAULT
            // VALUES insert.
            if (Columns.Size() > 0)
            {
                sql.Append(" (");
                for (int i = 0; i < Columns.Size(); i++)
                {
                    if (i > 0)
                    {
                        sql.Append(", ");
                    }
                    sql.Append(this.QuoteIdentifier(Columns.Get(i).name));
                }
                sql.Append(")");
            }

            // IsDistinct is the flag that ParseDefaultValues sets for DEFAULT VALUES; this class
            // has no other use for it.
            if (IsDistinct)
            {
                sql.Append(" DEFAULT VALUES");
            }
            else if (Columns.Size() > 0)
            {
                sql.Append(" VALUES (");
                for (int i = 0; i < Columns.Size(); i++)
                {
                    if (i > 0)
                    {
                        sql.Append(", ");
                    }
                    // Placeholders are written verbatim so they still bind as parameters; other
                    // values go through ExpressionWriter.FormatToken.
                    if(Columns.Get(i).token.IsPlaceholder())
                    {
                        sql.Append(Columns.Get(i).token.Text);
                    }
                    else
                    {
                        sql.Append(ExpressionWriter.FormatToken(Columns.Get(i).token));
                    }
                }
                sql.Append(")");
            }
	
            return sql.ToString();
        }
        public void ParseInsertInto(ExpressionWriter parser)
        {
            parser.ExpectKeyword("INTO");
            NameToken token = parser.NextToken();
            bool present = !token.IsEmpty();
            if (!present)
            {
                throw parser.CreateMalformedException("Expected table name but statement ended prematurely.");
            }
            TableAlias = token.Text;
        }

        public bool ParseDefaultValues(ExpressionWriter parser)
        {
            // Peeking leaves any token other than DEFAULT in place for ParseColumnList to read as
            // "(".
            NameToken token = parser.PeekToken();
            bool isDefault;

            if (token.Equals("DEFAULT"))
            {
                parser.NextToken();
                parser.ExpectKeyword("VALUES");
                IsDistinct = true;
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
            // Anything other than "(" right after the table name is rejected, for example a VALUES
            // keyword with no column list.
            bool found = parser.NextToken().Equals("(");
            if (!found)
            {
                throw parser.CreateMalformedException("Expected '(' but found: " + parser.CurrentToken());
            }
            this.ParseColumns(parser, ")");
        }

        public void ParseValueList(ExpressionWriter parser)
        {
            // After the column list, VALUES must follow, and then "(".
            bool found = parser.NextToken().Equals("VALUES");
            if (!found)
            {
                throw parser.CreateMalformedException("Expected 'VALUES' but found: " + parser.CurrentToken());
            }

            found = parser.NextToken().Equals("(");
            if (!found)
            {
                throw parser.CreateMalformedException("Expected '(' but found: " + parser.CurrentToken());
            }

            int index;
            // Values are matched to columns by position. For example, with columns (a, b) and
            // values (1, 2), value 1 goes to index 0, "," continues, value 2 goes to index 1, and
            // ")" ends the loop with index 2.
            for (index = 0; ; )
            {
                NameToken token = parser.NextToken();

                if (token.IsEmpty())
                {
                    throw parser.CreateMalformedException("Expected value but statement ended prematurely.");
                }

                // This check comes before Columns.Get, so an extra value is reported as malformed
                // instead of reaching past the list.
                if (index >= Columns.Size())
                {
                    throw parser.CreateMalformedException("VALUE clause has more values than the column list.");
                }

                // Each unnamed placeholder gets a sequential name "@1", "@2", ... from
                // NextParameterIndex, shared with other numbering in the same statement.
                if (token.Equals(NameToken.Unknown))
                {
                    // For example, if NextParameterIndex is 1, the first unnamed placeholder
                    // becomes "@1" and the counter moves to 2.
                    token = new NameToken("@" + NextParameterIndex++, ValueKind.Identifier);
                }

                Columns.Get(index).token = token;
                index++;
                token = parser.NextToken();

                if (token == null)
                {
                    throw parser.CreateMalformedException("Expected ')' but statement ended prematurely.");
                }

                // ")" ends the list; any token other than "," or ")" after a value is an error.
                if (token.Equals(")"))
                {
                    break;
                }
                else if (!token.Equals(","))
                {
                    throw parser.CreateMalformedException("Expected ',' but found: " + token);
                }
            }

            // For example, with columns (a, b, c) and values (1, 2), index stops at 2, which is
            // below 3, so the statement is rejected.
            if (index < Columns.Size())
            {
                throw parser.CreateMalformedException("VALUES clause has fewer values than the column list.");
            }

        }
    }
}
