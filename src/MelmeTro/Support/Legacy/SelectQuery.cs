/*
 * Parses a SELECT statement into fields on TableSpec and writes it back as text. The constructor
 * reads the clauses in a fixed order: modifier, columns up to FROM, the table list, joins, WHERE,
 * ORDER BY, GROUP BY, then LIMIT. Each clause parser leaves the parser positioned on the first
 * token of the next clause, and the constructor checks that token. BuildSelect writes the row cap
 * either as a leading TOP or as a trailing LIMIT.
 */
using System;
using System.Text;

namespace MelmeTro.Support.Legacy
{
	public class SelectQuery : TableSpec
	{
        /// <summary>
        /// Set only when ParseModifiers finds DISTINCT.
        /// </summary>
        public bool Distinct = false;
		public SelectQuery()
		{

		}

		public SelectQuery(ExpressionWriter parser)
		{
			ParseModifiers(parser);
			base.ParseColumns(parser, "FROM");
			// A statement with no FROM, such as "SELECT 1", stops here; TableAlias stays empty,
			// and BuildSelect then writes only SELECT and the columns.
			if (parser.CurrentToken().IsEmpty())
				return;
			ParseFromClause(parser);
			ParseJoins(parser);

			ParseWhere(parser, false);
			// ORDER is checked before GROUP, and ParseGroupBy stops only at LIMIT, a terminator or
			// the end, so ORDER BY must come before GROUP BY.
			if(parser.CurrentToken().Equals("ORDER"))
				ParseOrderBy(parser);

			if(parser.CurrentToken().Equals("GROUP"))
				ParseGroupBy(parser);

			if (parser.CurrentToken().Equals("LIMIT"))
				ParseLimit(parser);
		
			ReadColumnNames(parser);
		}

		protected internal override TableSpec Clone()
		{
			// The clone is an empty SelectQuery; no parsed clause is copied.
			return new SelectQuery();
		}

		public override String ToSql() {
			return BuildSelect(true);
		}

		/// <summary>
		/// With useLimit false the row cap is written as TOP right after SELECT and any offset is
		/// dropped; with true it is written as a trailing "LIMIT offset,count", e.g. Offset=10, Limit=5
		/// gives " LIMIT 10,5".
		/// </summary>
		public String BuildSelect(bool useLimit) {
			System.Text.StringBuilder sql = new System.Text.StringBuilder();
			sql.Append("SELECT ");
			// IsGrouped comes from the _LAST_ modifier and is written back as "_LAST_ ".
			if (IsGrouped)
			{
				sql.Append("_LAST_ ");
			}
			if (Distinct)
			{
				sql.Append("DISTINCT ");
			}
			// Limit below zero means no row cap was parsed.
			if (!useLimit && Limit >= 0)
			{
				sql.Append("TOP ").Append(Limit).Append(" ");
			}
			AppendColumns(sql);
			// Without a table, all FROM, WHERE, ORDER, GROUP and LIMIT output is skipped.
			if (TableAlias == null || TableAlias.Length == 0) {
				return sql.ToString();
			}
			sql.Append(" FROM ").Append(QuoteIdentifier(TableAlias));
			if (Where != null)
			{
				sql.Append(" WHERE ");
				AppendWhere(sql);
			}

			if (OrderByItems.Size() > 0)
			{
				sql.Append(" ORDER BY ");
				for (int i = 0; i < OrderByItems.Size(); i++)
				{
					if (i > 0)
					{
						sql.Append(", ");
					}
					sql.Append(QuoteIdentifier(OrderByItems.Get(i).name)).Append(" ").Append(GetDirectionKeyword(OrderByItems.Get(i).direction));
				}
			}

			// Values holds the GROUP BY column tokens collected by ParseGroupBy.
			if (Values.Size() > 0)
			{
				sql.Append(" GROUP BY ");
				for (int i = 0; i < Values.Size(); i++)
				{
					if (i > 0)
					{
						sql.Append(", ");
					}
					sql.Append(QuoteIdentifier(Values.Get(i).Text));
				}
			}

			if (useLimit && Limit >= 0)
			{
				sql.Append(" LIMIT ");
				// -1 marks that no offset was given; only the two-number form sets Offset.
				if (Offset != -1)
				{
					sql.Append(Offset + ",");
				}
				sql.Append(Limit);
			}

			return sql.ToString();
		}

		private String GetDirectionKeyword(SortDirection direction)
		{
			// Any direction other than Descending is written as ASC.
			if (direction.Equals(SortDirection.Descending))
				return "DESC";
			else
				return "ASC";
		}

		/// <summary>
		/// Only one modifier is consumed, checked in the order _LAST_, TOP, DISTINCT. In "DISTINCT
		/// TOP 5", TOP is left for ParseColumns.
		/// </summary>
		public void ParseModifiers(ExpressionWriter parser)
		{
			NameToken token = parser.PeekToken();
			if (token.MatchesKeyword("_LAST_"))
			{
				parser.NextToken();
				IsGrouped = true;
			}
			else if (token.MatchesKeyword("TOP"))
			{
				parser.NextToken();
				// NextToken makes TOP the current token, which ParseNumberClause requires before
				// it reads the number.
				ParseTop(parser);
			}
            else if (token.MatchesKeyword("DISTINCT"))
            {
                parser.NextToken();
                Distinct = true;
            }
		}

		/// <summary>
		/// Each pass reads an optional FULL, LEFT or RIGHT, then an optional INNER or OUTER, then
		/// JOIN, a table, an optional alias and ON with its condition. For example, "LEFT OUTER
		/// JOIN t x ON ..." gives the join type "LEFT OUTER", the name t and the alias x. A bare
		/// JOIN gives an empty join type, and the loop ends at the first peeked token that starts
		/// no join.
		/// </summary>
		public void ParseJoins(ExpressionWriter parser)
		{
			while (true) {

				NameToken token = parser.PeekToken();
				bool qualified = false;
				string joinType = "";
				if ((token.Equals("FULL") || token.Equals("LEFT") || token.Equals("RIGHT"))) {
					joinType += token.Text.ToUpper();
					// The qualifier is consumed, and the next token is only peeked so that INNER,
					// OUTER or JOIN can be tested.
					token = parser.NextToken();

					token = parser.PeekToken();
					qualified = true;
				}
				if ((token.Equals("INNER") || token.Equals("OUTER")))
				{
					if (qualified) joinType += " ";
					joinType += token.Text.ToUpper();
					token = parser.NextToken();

					token = parser.PeekToken();
					qualified = true;
				}
				if (qualified) {
					parser.ExpectKeyword("JOIN");
				}
				else {
					if (token.Equals("JOIN")) {
						token = parser.NextToken();
					}
					else {
						break;
					}
				}

				token = parser.NextToken();

				Binding join = new Binding();
				join.Alias = joinType;
				join.Name = token.Text;

				string alias = null;
				token = parser.PeekToken();
				// Any token other than ON here is taken as the table's alias and stored in
				// Properties under the table name.
				if (!token.Equals("ON"))
				{
					alias = token.Text;
					this.Properties.Put(join.Name, alias);
					token = parser.NextToken();
				}
				parser.ExpectKeyword("ON");

				join.JoinCondition = ParseCriteria(parser);
				Tables.Add(join);
			}
		}

		/// <summary>
		/// Reads a comma-separated table list where each entry is a name with an optional alias,
		/// with or without AS; only the first table name is kept in TableAlias and every name/alias pair
		/// is registered through FlushTableAlias.
		/// </summary>
		public void ParseFromClause(ExpressionWriter parser)
		{
			// CurrentToken is used because ParseColumns stopped on FROM without consuming it.
			NameToken token = parser.CurrentToken();

			if (!token.Equals("FROM"))
				throw parser.CreateMalformedException("Expected FROM but found: " + parser.CurrentToken());
			token = parser.NextToken();

			if (token.IsEmpty())
				throw parser.CreateMalformedException("Expected table name but statement ended prematurely.");

			if (!IsIdentifier(token) || IsClauseEnd(token))
				throw parser.CreateMalformedException("Expected table name but found: " + token.Text);

			// names buffers one entry: the table name and, at most, one alias. It is flushed into
			// Properties at each comma and at the end of the clause.
			StringList names = new StringList();
			names.Add(token.Text);
			TableAlias = token.Text;

			// aliasPending is true right after AS, when an alias name must follow before any comma
			// or clause end.
			bool aliasPending = false;

			do {
				token = parser.PeekToken();
				if (IsClauseEnd(token))
				{
					// For example, "FROM a AS WHERE" fails here because the AS still awaits its
					// alias.
					if (aliasPending || !IsIdentifier(parser.CurrentToken())) {
						throw parser.CreateMalformedException("Expected table name but found: " + token.Text);
					}
					FlushTableAlias(names);
					break;
				}
				else if (token.MatchesKeyword("AS")) {
					// AS directly after a comma finds names empty and is rejected, as is a second
					// AS.
					if (aliasPending || names.Size() == 0) {
						throw parser.CreateMalformedException("Expected table name but found: " + token.Text);
					}
					parser.NextToken();
					aliasPending = true;
				}
				else if (token.Equals(",")) {
					if (aliasPending || names.Size() == 0) {
						throw parser.CreateMalformedException("Expected table name but found: " + token.Text);
					}
					parser.NextToken();
					FlushTableAlias(names);
				}
				else {
					if (!IsIdentifier(token)) {
						throw parser.CreateMalformedException("Expected table name but found: " + token.Text);
					}

					// A third name in one entry, as in "FROM a b c", is rejected because a comma
					// was expected.
					if (names.Size() > 1) {
						throw parser.CreateMalformedException("Expected ',' but found: " + token.Text);
					}

					parser.NextToken();
					names.Add(token.Text);
					aliasPending = false;
				}
			} while (true);
		}

		private bool IsIdentifier(NameToken token)
		{
			return token.Kind == ValueKind.Identifier
				|| token.Kind == ValueKind.String
				;
		}

		private bool IsClauseEnd(NameToken token)
		{
			return token.IsEmpty()
				|| token.MatchesKeyword("WHERE")
				|| token.MatchesKeyword("LIMIT")
				|| token.Kind == ValueKind.Terminator
				|| token.MatchesKeyword("GROUP")
				|| token.MatchesKeyword("ORDER")
				|| token.MatchesKeyword("HAVING")
				|| token.MatchesKeyword("JOIN")
				|| token.MatchesKeyword("INNER")
				|| token.MatchesKeyword("OUTER")
				|| token.MatchesKeyword("LEFT")
				|| token.MatchesKeyword("RIGHT")
				|| token.MatchesKeyword("FULL");
		}

		private void FlushTableAlias(StringList names)
		{
			if (names.Size() > 0)
			{
				// A table with no alias is registered with an empty alias string.
				String alias = "";
				if (names.Size() > 1)
				{
					alias = (String) names.GetAt(1);
				}
                this.Properties.Put((String) names.GetAt(0), alias);
				names.Clear();
			}
		}

		private void ParseOrderBy(ExpressionWriter parser)
		{
			// ParseOrderBy is entered only when the current token is ORDER, and it returns quietly
			// on an empty token.
			NameToken token = parser.CurrentToken();
			if (token.IsEmpty())
			{
				return;
			}

			if (!token.Equals("ORDER"))
			{
				throw parser.CreateMalformedException("Expected ORDER but found: " + token);
			}
			parser.ExpectKeyword("BY");
			// The first column is read through ExpectIdentifier; the loop only breaks on end of input, GROUP,
			// LIMIT or a terminator, and any other token after an item is an error.
			for (NameToken next = parser.ExpectIdentifier();;)
			{
                // ParseOrderItem takes the current token as the column, so after a comma the token
                // that NextToken moves to is used as the next column.
                OrderItem item = ParseOrderItem(parser);
				OrderByItems.Add(item);
				
				next = parser.CurrentToken();
				if (next.IsEmpty())
				{
					break;
				}

				String text = next.Text;
				if (StringUtil.EqualsIgnoreCase(text, ","))
				{
					parser.NextToken();
				}
				else if(!(StringUtil.EqualsIgnoreCase(text, "GROUP")  && !next.IsLiteral
					|| StringUtil.EqualsIgnoreCase(text, "LIMIT") && !next.IsLiteral 
					|| next.Kind == ValueKind.Terminator))
				{
					throw parser.CreateMalformedException("Expected column name or ',', found '" + next + "' instead.");
				}
				else break;
			}
		}

        private OrderItem ParseOrderItem(ExpressionWriter parser)
		{
			// The column is the current token; the parser is left on the token after the column or
			// after its ASC or DESC.
			NameToken column = parser.CurrentToken();
			SortDirection direction = SortDirection.Ascending;

			NameToken next = parser.NextToken();
			if (next.Equals("ASC"))
			{
				direction = SortDirection.Ascending;
				parser.NextToken();
			}
			else
			{
                if (next.Equals("DESC"))
				{
					direction = SortDirection.Descending;
					parser.NextToken();
				}
			}

			return new OrderItem(column.Text, direction);
		}

        private void ParseTop(ExpressionWriter parser)
        {
            ParseNumberClause(parser, "TOP");
        }

        private void ParseLimit(ExpressionWriter parser)
        {
            ParseNumberClause(parser, "LIMIT");
        }

        /// <summary>
        /// Accepts "KEYWORD n" or "KEYWORD a,b"; with two numbers a becomes the offset and b the
        /// count, e.g. "LIMIT 10,5" gives Offset=10, Limit=5.
        /// </summary>
        private void ParseNumberClause(ExpressionWriter parser, string keyword)
        {
            // An empty current token means there is no clause to read, and Limit and Offset keep
            // their values.
            NameToken token = parser.CurrentToken();
            if (token.IsEmpty())
            {
                return;
            }

            if (!token.Equals(keyword))
            {
                throw parser.CreateMalformedException("Expected " + keyword + " but found: " + token.Text);
            }

            NameToken valueToken = parser.NextToken();
            // The one-element array carries ParseInteger's success flag back to this method.
            bool[] parsed = new bool[1];
            int first;
            int count = first = this.ParseInteger(valueToken, parsed);

            if (!parsed[0])
            {
                throw parser.CreateMalformedException("Expecting number ',', found '" + valueToken.Text + "' instead.");
            }

            NameToken next = parser.PeekToken();
            if (next.Equals(","))
            {
                parser.NextToken();
                valueToken = parser.NextToken();
                count = this.ParseInteger(valueToken, parsed);
                if (!parsed[0])
                {
                    throw parser.CreateMalformedException("Expecting number ',', found '" + valueToken.Text + "' instead.");
                }

                // Offset is set only in the two-number form. "LIMIT 10,5" sets first to 10 and
                // count to 5, while "LIMIT 5" sets only Limit to 5.
                Offset = first;
            }
            Limit = count;
        }

        private int ParseInteger(NameToken token, bool[] success)
        {
            // A token that is not of kind Number returns -1 with success false, which the caller
            // reports as malformed.
            int value = -1;
            success[0] = false;

            try
            {
                if (token.Kind == ValueKind.Number)
                {
                    value = int.Parse(token.Text);
                    success[0] = true;
                }
            }
            catch (System.FormatException)
            {
            }

            return value;
        }

        private void ParseGroupBy(ExpressionWriter parser)
        {
            // For example, with "GROUP BY a, b LIMIT 5", a is added, the comma continues the loop,
            // b is added, and LIMIT breaks the loop with LIMIT left as the current token for the
            // constructor.
            NameToken token = parser.CurrentToken();
            if (token.IsEmpty())
            {
                return;
            }

            if (!token.Equals("GROUP"))
            {
                throw parser.CreateMalformedException("Expected GROUP but found: " + token);
            }
            parser.ExpectKeyword("BY");

            // Each iteration reads a column with ExpectIdentifier, then the separator with NextToken; a comma
            // simply continues to the next ExpectIdentifier.
            for (NameToken column = parser.ExpectIdentifier(); ; column = parser.ExpectIdentifier())
            {
                Values.Add(column);
                // The same variable is reused for the separator, which is then overwritten by the
                // next ExpectIdentifier.
                column = parser.NextToken();
                if (column.IsEmpty())
                {
                    break;
                }

                String text = column.Text;
                if (text.Equals(","))
                {
                }
                else if (!(StringUtil.EqualsIgnoreCase(text, "LIMIT") && !column.IsLiteral
                               || column.Kind == ValueKind.Terminator))
                {
                    throw parser.CreateMalformedException("Expected column name or ',', found '" + column + "' instead.");
                }
                else break;
            }
        }
	}
}
