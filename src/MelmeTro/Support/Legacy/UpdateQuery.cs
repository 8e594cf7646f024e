/*
 * Turns an UPDATE statement into a table name, a list of SET column/value pairs and an optional
 * condition, and writes it back as SQL. The parsing constructor needs a fixed order: the table
 * name right after UPDATE, then SET with its pairs, then WHERE, then the column names. ToSql
 * writes placeholder values as they are and formats every other value as a token. Clone returns an
 * empty query.
 */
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
            // ParseSetClauses stops before WHERE without consuming it, so ParseWhere must run
            // after it to read the condition.
            this.ParseUpdateTable(parser);
            this.ParseSetClauses(parser);
            ParseWhere(parser, true);
            this.ReadColumnNames(parser);
        }

        protected internal override TableSpec Clone()
        {
            // Only the type is reproduced; the table, the SET pairs and the condition are not
            // copied.
            return new UpdateQuery();
        }

        public override string ToSql()
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("UPDATE ").Append(this.QuoteIdentifier(TableAlias)).Append(" SET ");
            for (int i = 0; i < Columns.Size(); i++)
            {
                if (i > 0)
                {
                    sql.Append(", ");
                }
                sql.Append(this.QuoteIdentifier(Columns.Get(i).name)).Append(" = ");
                // Placeholders are written exactly as stored rather than through FormatToken, so
                // "@0" stays "@0".
                if (Columns.Get(i).token.IsPlaceholder())
                {
                    sql.Append(Columns.Get(i).token.Text);
                }
                else
                {
                    sql.Append(ExpressionWriter.FormatToken(Columns.Get(i).token));
                }
            }
            if (Where != null)
            {
                sql.Append(" WHERE ");
                AppendWhere(sql);
            }
	
            return sql.ToString();
        }

        public void ParseUpdateTable(ExpressionWriter parser)
        {
            NameToken token = parser.NextToken();
            bool present = !token.IsEmpty();
            if (!present)
            {
                throw parser.CreateMalformedException("Expected table name but statement ended prematurely.");
            }
            TableAlias = token.Text;
        }

        public void ParseSetClauses(ExpressionWriter parser)
        {
            parser.ExpectKeyword("SET");
            while (true)
            {
                // Each pass reads exactly three tokens, e.g. "a = 1" gives column a, operator =
                // and value 1.
                NameToken column = parser.NextToken();
                // The operator token is read but not checked, so any token between column and
                // value is accepted.
                NameToken op = parser.NextToken();
                NameToken value = parser.NextToken();

                // The check runs only after all three reads, so "SET a =" fails here because the
                // value token comes back empty.
                if (column.IsEmpty() || op.IsEmpty() || value.IsEmpty())
                {
                    throw parser.CreateMalformedException("Expected column=value expression but statement ended prematurely.");
                }

                // Unnamed placeholders become "@n" from the shared NextParameterIndex counter, the
                // same scheme as INSERT.
                if (value.Equals(NameToken.Unknown))
                {
                    value = new NameToken("@" + NextParameterIndex++, ValueKind.Identifier);
                }

                Columns.Add(new Column(column.Text, "", value));
                NameToken next = parser.PeekToken();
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
                    throw parser.CreateMalformedException("Expected ',' but found: " + next);
                }

                // This consumes the comma. A trailing comma with nothing after it makes the next
                // pass read empty tokens and throw.
                parser.NextToken();
            }
        }
    }
}
