using System;
using System.Text;

namespace MelmeTro.Support.Legacy
{
	/// <summary>
	/// Parsed form of a SELECT statement; the constructor consumes tokens in a fixed clause order,
	/// so ORDER must precede GROUP and GROUP must precede LIMIT in the input text.
	/// </summary>
	public class SelectQuery : TableSpec
	{
        public bool Distinct = false;
		public SelectQuery()
		{

		}

		public SelectQuery(ExpressionWriter parser)
		{
			ParseModifiers(parser);
			base.M(parser, "FROM");
			// A select list with no FROM (for example "SELECT 1") stops here, leaving the table
			// name unset so BuildSelect emits only the select list.
			if (parser.H().IsEmpty())
				return;
			ParseFromClause(parser);
			ParseJoins(parser);

			W(parser, false);
			if(parser.H().Equals("ORDER"))
				ParseOrderBy(parser);

			if(parser.H().Equals("GROUP"))
				ParseGroupBy(parser);

			if (parser.H().Equals("LIMIT"))
				ParseLimit(parser);
		
			x(parser);
		}

		protected internal override TableSpec Clone()
		{
			// Only the type is reproduced; no parsed state is carried into the copy.
			return new SelectQuery();
		}

		public override String ToSql() {
			return BuildSelect(true);
		}

		/// <summary>
		/// With useLimit false the row cap is written as TOP right after SELECT and any offset is
		/// dropped; with true it is written as a trailing "LIMIT offset,count", e.g. abr=10, abq=5
		/// gives " LIMIT 10,5".
		/// </summary>
		public String BuildSelect(bool useLimit) {
			System.Text.StringBuilder sql = new System.Text.StringBuilder();
			sql.Append("SELECT ");
			if (P)
			{
				sql.Append("_LAST_ ");
			}
			if (Distinct)
			{
				sql.Append("DISTINCT ");
			}
			// abq below zero means no row cap was parsed.
			if (!useLimit && abq >= 0)
			{
				sql.Append("TOP ").Append(abq).Append(" ");
			}
			M(sql);
			// Without a table the statement ends after the select list, so WHERE, ORDER BY and
			// GROUP BY are not written even if set.
			if (abj == null || abj.Length == 0) {
				return sql.ToString();
			}
			sql.Append(" FROM ").Append(B(abj));
			if (abk != null)
			{
				sql.Append(" WHERE ");
				f(sql);
			}

			if (abl.PV() > 0)
			{
				sql.Append(" ORDER BY ");
				for (int i = 0; i < abl.PV(); i++)
				{
					if (i > 0)
					{
						sql.Append(", ");
					}
					sql.Append(B(abl.Pi(i).l)).Append(" ").Append(GetDirectionKeyword(abl.Pi(i).aba));
				}
			}

			if (abm.PV() > 0)
			{
				sql.Append(" GROUP BY ");
				for (int i = 0; i < abm.PV(); i++)
				{
					if (i > 0)
					{
						sql.Append(", ");
					}
					sql.Append(B(abm.Pi(i).Text));
				}
			}

			if (useLimit && abq >= 0)
			{
				sql.Append(" LIMIT ");
				// -1 marks that no offset was given; only the two-number form sets abr.
				if (abr != -1)
				{
					sql.Append(abr + ",");
				}
				sql.Append(abq);
			}

			return sql.ToString();
		}

		private String GetDirectionKeyword(SortDirection direction)
		{
			if (direction.Equals(SortDirection.Descending))
				return "DESC";
			else
				return "ASC";
		}

		/// <summary>
		/// At most one modifier is recognised, so "_LAST_ DISTINCT" leaves the second word for the
		/// select list.
		/// </summary>
		public void ParseModifiers(ExpressionWriter parser)
		{
			NameToken token = parser.s();
			if (token.MatchesKeyword("_LAST_"))
			{
				parser.Q();
				P = true;
			}
			else if (token.MatchesKeyword("TOP"))
			{
				parser.Q();
				ParseTop(parser);
			}
            else if (token.MatchesKeyword("DISTINCT"))
            {
                parser.Q();
                Distinct = true;
            }
		}

		/// <summary>
		/// Each pass reads an optional FULL/LEFT/RIGHT, then an optional INNER/OUTER, then JOIN, a
		/// table, an optional alias and ON; the loop ends at the first token that starts none of
		/// these.
		/// </summary>
		public void ParseJoins(ExpressionWriter parser)
		{
			while (true) {

				NameToken token = parser.s();
				bool qualified = false;
				// Stays empty for a bare JOIN, so ToSql-side consumers see no join type for a
				// plain join.
				string joinType = "";
				if ((token.Equals("FULL") || token.Equals("LEFT") || token.Equals("RIGHT"))) {
					joinType += token.Text.ToUpper();
					token = parser.Q();

					token = parser.s();
					qualified = true;
				}
				if ((token.Equals("INNER") || token.Equals("OUTER")))
				{
					if (qualified) joinType += " ";
					joinType += token.Text.ToUpper();
					token = parser.Q();

					token = parser.s();
					qualified = true;
				}
				// After a qualifier JOIN is mandatory, so "LEFT x" fails instead of ending the
				// join list.
				if (qualified) {
					parser.P("JOIN");
				}
				else {
					if (token.Equals("JOIN")) {
						token = parser.Q();
					}
					else {
						break;
					}
				}

				token = parser.Q();

				Binding join = new Binding();
				join.l = joinType;
				join.P = token.Text;

				string alias = null;
				token = parser.s();
				// Any token other than ON is taken as the alias, so the alias must come directly
				// after the table name without AS.
				if (!token.Equals("ON"))
				{
					alias = token.Text;
					this.l.PH(join.P, alias);
					token = parser.Q();
				}
				parser.P("ON");

				join.abh = G(parser);
				abn.Add(join);
			}
		}

		/// <summary>
		/// Reads a comma-separated table list where each entry is a name with an optional alias,
		/// with or without AS; only the first table name is kept in abj and every name/alias pair
		/// is registered through FlushTableAlias.
		/// </summary>
		public void ParseFromClause(ExpressionWriter parser)
		{
			NameToken token = parser.H();

			if (!token.Equals("FROM"))
				throw parser.H("Expected FROM but found: " + parser.H());
			token = parser.Q();

			if (token.IsEmpty())
				throw parser.H("Expected table name but statement ended prematurely.");

			if (!IsIdentifier(token) || IsClauseEnd(token))
				throw parser.H("Expected table name but found: " + token.Text);

			StringList names = new StringList();
			names.Add(token.Text);
			abj = token.Text;

			// Set after AS so that a clause end, comma or second AS before the alias is reported
			// as an error.
			bool aliasPending = false;

			do {
				token = parser.s();
				if (IsClauseEnd(token))
				{
					// This check inspects the current token, which is the clause end itself, so it
					// only passes for a clause-end keyword that is also an identifier.
					if (aliasPending || !IsIdentifier(parser.H())) {
						throw parser.H("Expected table name but found: " + token.Text);
					}
					FlushTableAlias(names);
					break;
				}
				else if (token.MatchesKeyword("AS")) {
					if (aliasPending || names.Pc() == 0) {
						throw parser.H("Expected table name but found: " + token.Text);
					}
					parser.Q();
					aliasPending = true;
				}
				else if (token.Equals(",")) {
					if (aliasPending || names.Pc() == 0) {
						throw parser.H("Expected table name but found: " + token.Text);
					}
					parser.Q();
					FlushTableAlias(names);
				}
				else {
					if (!IsIdentifier(token)) {
						throw parser.H("Expected table name but found: " + token.Text);
					}

					// A name plus alias are already held, so a third bare word means a missing
					// comma.
					if (names.Pc() > 1) {
						throw parser.H("Expected ',' but found: " + token.Text);
					}

					parser.Q();
					names.Add(token.Text);
					aliasPending = false;
				}
			} while (true);
		}

		/// <summary>
		/// Quoted string tokens count as identifiers, allowing quoted table names.
		/// </summary>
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

		/// <summary>
		/// Registers the pending table with its alias, or with "" when no alias was given, then
		/// empties the list for the next table.
		/// </summary>
		private void FlushTableAlias(StringList names)
		{
			if (names.Pc() > 0)
			{
				String alias = "";
				if (names.Pc() > 1)
				{
					alias = (String) names.Pc(1);
				}
                this.l.PH((String) names.Pc(0), alias);
				names.Clear();
			}
		}

		private void ParseOrderBy(ExpressionWriter parser)
		{
			NameToken token = parser.H();
			if (token.IsEmpty())
			{
				return;
			}

			if (!token.Equals("ORDER"))
			{
				throw parser.H("Expected ORDER but found: " + token);
			}
			parser.P("BY");
			// The first column is read through J; the loop only breaks on end of input, GROUP,
			// LIMIT or a terminator, and any other token after an item is an error.
			for (NameToken next = parser.J();;)
			{
                OrderItem item = ParseOrderItem(parser);
				abl.Add(item);
				
				next = parser.H();
				if (next.IsEmpty())
				{
					break;
				}

				String text = next.Text;
				if (StringUtil.Pi(text, ","))
				{
					parser.Q();
				}
				else if(!(StringUtil.Pi(text, "GROUP")  && !next.IsLiteral
					|| StringUtil.Pi(text, "LIMIT") && !next.IsLiteral 
					|| next.Kind == ValueKind.Terminator))
				{
					throw parser.H("Expected column name or ',', found '" + next + "' instead.");
				}
				else break;
			}
		}

        /// <summary>
        /// Direction defaults to ascending when neither ASC nor DESC follows the column.
        /// </summary>
        private OrderItem ParseOrderItem(ExpressionWriter parser)
		{
			NameToken column = parser.H();
			SortDirection direction = SortDirection.Ascending;

			NameToken next = parser.Q();
			if (next.Equals("ASC"))
			{
				direction = SortDirection.Ascending;
				parser.Q();
			}
			else
			{
                if (next.Equals("DESC"))
				{
					direction = SortDirection.Descending;
					parser.Q();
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
        /// count, e.g. "LIMIT 10,5" gives abr=10, abq=5.
        /// </summary>
        private void ParseNumberClause(ExpressionWriter parser, string keyword)
        {
            NameToken token = parser.H();
            if (token.IsEmpty())
            {
                return;
            }

            if (!token.Equals(keyword))
            {
                throw parser.H("Expected " + keyword + " but found: " + token.Text);
            }

            NameToken valueToken = parser.Q();
            bool[] parsed = new bool[1];
            int first;
            int count = first = this.ParseInteger(valueToken, parsed);

            if (!parsed[0])
            {
                throw parser.H("Expecting number ',', found '" + valueToken.Text + "' instead.");
            }

            NameToken next = parser.s();
            if (next.Equals(","))
            {
                parser.Q();
                valueToken = parser.Q();
                count = this.ParseInteger(valueToken, parsed);
                if (!parsed[0])
                {
                    throw parser.H("Expecting number ',', found '" + valueToken.Text + "' instead.");
                }

                abr = first;
            }
            abq = count;
        }

        /// <summary>
        /// Returns -1 with success[0] false for non-number tokens or text int.Parse rejects; an
        /// OverflowException is not caught and propagates.
        /// </summary>
        private int ParseInteger(NameToken token, bool[] success)
        {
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
            NameToken token = parser.H();
            if (token.IsEmpty())
            {
                return;
            }

            if (!token.Equals("GROUP"))
            {
                throw parser.H("Expected GROUP but found: " + token);
            }
            parser.P("BY");

            // Each iteration reads a column with J, then the separator with Q; a comma simply
            // continues to the next J.
            for (NameToken column = parser.J(); ; column = parser.J())
            {
                abm.Add(column);
                column = parser.Q();
                if (column.IsEmpty())
                {
                    break;
                }

                String text = column.Text;
                if (text.Equals(","))
                {
                }
                else if (!(StringUtil.Pi(text, "LIMIT") && !column.IsLiteral
                               || column.Kind == ValueKind.Terminator))
                {
                    throw parser.H("Expected column name or ',', found '" + column + "' instead.");
                }
                else break;
            }
        }
	}
}
