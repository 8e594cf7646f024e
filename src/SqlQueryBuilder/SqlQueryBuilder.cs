/*
 * Turns tokenized statements into query objects and back into statement text, along with small
 * conversion and collection helpers. Each parsing constructor pulls tokens from a SqlTokenizer in
 * a fixed order and fills state inherited from SelectCore, such as TableAlias, Where, Columns,
 * Properties and the limit fields. It then calls ReadColumnNames, and ToStatementText rebuilds
 * text from that same state. SELECT, DELETE, INSERT, UPDATE and CACHE have their own clause
 * parsers, while the METAQUERY, MEMORYQUERY and LOADMEMORYQUERY forms read one or two tokens.
 * INSERT and UPDATE rename each placeholder value to an "@n" parameter drawn from the shared
 * NextParameterIndex counter, so numbering follows the order in which values are parsed.
 */
using System;

using System.Collections;
using System.Data;

using System.Text;

namespace SqlQueryBuilder
{
    /// <summary>
    /// Parsed form of a SELECT statement.
    /// </summary>
    public partial class SelectQuery:SelectCore
    {
        /// <summary>
        /// Set by ParseModifiers when the select list starts with DISTINCT; BuildSql then writes
        /// "DISTINCT " after SELECT and any "_LAST_ ".
        /// </summary>
        public bool        Distinct=false;

        public SelectQuery() {
        }

        /// <summary>
        /// Clauses are tried in a fixed order: ORDER BY, then GROUP BY, then LIMIT. ParseOrderBy
        /// stops at GROUP or LIMIT, but ParseGroupBy stops only at LIMIT, so a GROUP BY written
        /// before ORDER BY fails inside ParseGroupBy.
        /// </summary>
        public SelectQuery(SqlTokenizer tokenizer) {
            ParseModifiers(tokenizer);
            ParseColumns(tokenizer, "FROM");
            // A select list with no FROM ends the statement here, and ReadColumnNames is then not
            // called.
            if(tokenizer.CurrentToken().IsEmpty()) {
                return;
            }
            // ParseFromClause leaves join keywords unconsumed, because IsClauseEnd treats them as
            // the end of the table list, so ParseJoins must run right after it to pick them up.
            ParseFromClause(tokenizer);
            ParseJoins(tokenizer);

            ParseWhere(tokenizer, false);

            if(tokenizer.CurrentToken().Equals("ORDER")) {
                ParseOrderBy(tokenizer);
            }
            if(tokenizer.CurrentToken().Equals("GROUP")) {
                ParseGroupBy(tokenizer);
            }
            if(tokenizer.CurrentToken().Equals("LIMIT")) {
                ParseLimit(tokenizer);
            }
            base.ReadColumnNames(tokenizer);
        }

        /// <summary>
        /// Returns a blank SelectQuery with no parsed field carried over, unlike CacheQuery,
        /// MetaQuery, MemoryQuery and LoadMemoryQuery, which pass their own fields on.
        /// </summary>
        protected internal override SelectCore CreateCopy() {
            return new SelectQuery();
        }

        /// <summary>
        /// Statement text always uses the trailing LIMIT form; BuildSql(false) gives the TOP form
        /// instead.
        /// </summary>
        public override String ToStatementText() {
            return BuildSql(true);
        }

        /// <summary>
        /// Builds SELECT [_LAST_] [DISTINCT] [TOP n] columns FROM table [WHERE] [ORDER BY] [GROUP
        /// BY] [LIMIT], the same clause order the constructor accepts. useLimit picks where a
        /// non-negative Limit goes. With Limit 10 and Offset 20, true gives a tail of " LIMIT
        /// 20,10", while false gives "TOP 10 " after SELECT and drops the offset. A negative Limit
        /// writes neither form.
        /// </summary>
        public String BuildSql(bool useLimit) {
            StringBuilder sql = new StringBuilder();

            sql.Append("SELECT ");

            if(IsGrouped) {
                sql.Append("_LAST_ ");
            }

            if(Distinct) {
                sql.Append("DISTINCT ");
            }

            // TOP is written only when useLimit is false and Limit is zero or more; every other
            // combination adds nothing at this point.
            if(useLimit || Limit < 0) {
            } else {
                sql.Append("TOP ").Append(Limit).Append(" ");
            }

            AppendColumns(sql);

            // Without a table name only the select list is returned, so WHERE, ORDER BY, GROUP BY
            // and LIMIT are left out even if set. Only TableAlias follows FROM; joins in Tables
            // and aliases in Properties are not written by this method.
            if((TableAlias == null) || (TableAlias.Length == 0)) {
                return sql.ToString();
            }

            sql.Append(" FROM ").Append(QuoteIdentifier(TableAlias));

            if(Where != null) {
                sql.Append(" WHERE ");
                AppendWhere(sql);
            }

            if(OrderByItems.Count > 0) {
                sql.Append(" ORDER BY ");

                for(int i = 0;i<OrderByItems.Count;i++) {
                    if(i > 0) {
                        sql.Append(", ");
                    }
                    // Every item gets an explicit direction, so "ORDER BY a" comes back with the
                    // name quoted and ASC appended.
                    sql.Append(QuoteIdentifier(OrderByItems.Get(i).name)).Append(" ").Append(DirectionText(OrderByItems.Get(i).direction));
                }
            }

            if(Values.Count > 0) {
                sql.Append(" GROUP BY ");

                for(int i = 0;i<Values.Count;i++) {
                    if(i > 0) {
                        sql.Append(", ");
                    }
                    // Values holds the Token objects added by ParseGroupBy; their text is quoted
                    // like any identifier.
                    sql.Append(QuoteIdentifier(Values.Get(i).text));
                }
            }

            if(useLimit && Limit >= 0) {
                sql.Append(" LIMIT ");
                // An Offset of -1 means none was parsed: Offset 5 with Limit 10 gives " LIMIT
                // 5,10", and Offset -1 gives " LIMIT 10".
                if(Offset != -1) {
                    sql.Append(Offset + ",");
                }
                sql.Append(Limit);
            }

            return sql.ToString();
        }

        /// <summary>
        /// Any value other than Descending, including the default, maps to "ASC".
        /// </summary>
        private String DirectionText(SortDirection direction) {
            if(direction.Equals(SortDirection.Descending)) {
                return "DESC";
            } else {
                return "ASC";
            }
        }

        /// <summary>
        /// The checks are exclusive, so only one modifier is recognised; in "DISTINCT TOP 5 a" only
        /// DISTINCT is taken here and the rest goes to ParseColumns. The word is consumed with
        /// NextToken before ParseTop so that it becomes the current token ParseCount checks for.
        /// </summary>
        public void ParseModifiers(SqlTokenizer tokenizer) {
            Token token = tokenizer.PeekToken();

            if(token.MatchesIdentifier("_LAST_")) {
                tokenizer.NextToken();

                IsGrouped = true;
            } else if(token.MatchesIdentifier("TOP")) {
                tokenizer.NextToken();
                ParseTop(tokenizer);
            } else if(token.MatchesIdentifier("DISTINCT")) {
                tokenizer.NextToken();
                this.Distinct = true;
            }
        }

        /// <summary>
        /// Each pass reads an optional FULL, LEFT or RIGHT, an optional INNER or OUTER, then JOIN,
        /// the table name, an optional alias, and ON with its condition. The loop ends at the first
        /// token that starts none of these. For "LEFT OUTER JOIN orders o ON ...", the TableAlias
        /// object gets Alias "LEFT OUTER" and Name "orders", and Properties maps "orders" to "o". A
        /// bare JOIN leaves Alias as "".
        /// </summary>
        public void ParseJoins(SqlTokenizer tokenizer) {
            while(true) {
                Token token = tokenizer.PeekToken();
                bool hasJoinType = false;
                String joinType = "";

                if(token.Equals("FULL") || token.Equals("LEFT") || token.Equals("RIGHT")) {
                    joinType = joinType + token.text.ToUpper();
                    // Consumes the type word and then looks at the token after it, so the
                    // INNER/OUTER test sees the following word.
                    token = tokenizer.NextToken();
                    token = tokenizer.PeekToken();
                    hasJoinType = true;
                }

                if(token.Equals("INNER") || token.Equals("OUTER")) {
                    if(hasJoinType) {
                        // Joins two words with one space, as in "FULL OUTER"; a lone "INNER" gets
                        // no leading space.
                        joinType = joinType + " ";
                    }
                    joinType = joinType + token.text.ToUpper();
                    token = tokenizer.NextToken();
                    token = tokenizer.PeekToken();
                    hasJoinType = true;
                }

                // Once any type word has been read, JOIN is mandatory. Without one, a bare JOIN is
                // accepted, and anything else ends the join list without being consumed.
                if(hasJoinType) {
                    tokenizer.ExpectKeyword("JOIN");
                } else if(token.Equals("JOIN")) {
                    token = tokenizer.NextToken();
                } else {
                    break;
                }

                // Reads the joined table's name; its token kind is not checked here.
                token = tokenizer.NextToken();

                TableAlias join = new TableAlias();

                join.Alias = joinType;
                join.Name = token.text;

                String alias = null;

                token = tokenizer.PeekToken();
                // Any token other than ON is taken as the alias, with no AS form. The alias is
                // stored in Properties under the table name rather than on the TableAlias object.
                if(!(token.Equals("ON"))) {
                    alias = token.text;
                    Properties.Put(join.Name, alias);
                    token = tokenizer.NextToken();
                }
                tokenizer.ExpectKeyword("ON");

                join.JoinCondition = ParseCriteria(tokenizer);

                Tables.Add(join);
            }
        }

        /// <summary>
        /// Expects FROM as the current token, as ParseColumns leaves it, and reads comma-separated
        /// groups of "name [AS] alias" until IsClauseEnd sees the next clause. The names list
        /// buffers one group at a time, and AddTableAlias moves it into Properties; TableAlias
        /// keeps only the first table name. For "FROM a AS x, b y WHERE", the comma stores a → x,
        /// then WHERE stores b → y and stops without consuming WHERE.
        /// </summary>
        public void ParseFromClause(SqlTokenizer tokenizer) {
            if(!tokenizer.CurrentToken().Equals("FROM")) {
                throw tokenizer.CreateMalformedException("Expected FROM but found: " + tokenizer.CurrentToken());
            }

            Token token = tokenizer.NextToken();

            if(token.IsEmpty()) {
                throw tokenizer.CreateMalformedException("Expected table name but statement ended prematurely.");
            }

            // The first name must be an identifier or string literal and may not itself be a
            // clause or join keyword.
            if(!IsTableNameToken(token) || IsClauseEnd(token)) {
                throw tokenizer.CreateMalformedException("Expected table name but found: " + token.text);
            }

            ValueList names = new ValueList();

            names.Add(token.text);

            TableAlias = token.text;

            // True right after AS, when the next token must be an alias; a clause end, another AS
            // or a comma at that point is rejected.
            bool afterAs = false;

            do {
                token = tokenizer.PeekToken();

                if(IsClauseEnd(token)) {
                    // Also rejects a list that ends right after a comma, as in "FROM a, WHERE",
                    // since the last consumed token is then the comma rather than a name.
                    if(afterAs || !IsTableNameToken(tokenizer.CurrentToken())) {
                        throw tokenizer.CreateMalformedException("Expected table name but found: " + token.text);
                    }
                    AddTableAlias(names);

                    break;
                } else if(token.MatchesIdentifier("AS")) {
                    // AS is allowed only after a name in the current group; right after a comma
                    // the buffer is empty, so AS fails.
                    if(afterAs || names.Size() == 0) {
                        throw tokenizer.CreateMalformedException("Expected table name but found: " + token.text);
                    }
                    tokenizer.NextToken();

                    afterAs = true;
                } else if(token.Equals(",")) {
                    // A comma needs a name before it, so a doubled or leading comma fails.
                    if(afterAs || names.Size() == 0) {
                        throw tokenizer.CreateMalformedException("Expected table name but found: " + token.text);
                    }
                    tokenizer.NextToken();

                    AddTableAlias(names);
                } else {
                    if(!IsTableNameToken(token)) {
                        throw tokenizer.CreateMalformedException("Expected table name but found: " + token.text);
                    }
                    // A group holds at most a name and an alias, so a third word, as in "FROM a b
                    // c", raises the request for a comma.
                    if(names.Size() > 1) {
                        throw tokenizer.CreateMalformedException("Expected ',' but found: " + token.text);
                    }
                    tokenizer.NextToken();

                    names.Add(token.text);

                    afterAs = false;
                }
            } while(true);
        }

        /// <summary>
        /// Table names may be plain identifiers or string literals.
        /// </summary>
        private bool IsTableNameToken(Token token) {
            return(token.kind == TokenKind.Identifier || token.kind == TokenKind.StringLiteral);
        }

        /// <summary>
        /// Besides clause keywords this includes every join keyword, so the FROM list stops before
        /// ParseJoins takes over the joins.
        /// </summary>
        private bool IsClauseEnd(Token token) {
            // An empty token or a Terminator token also counts as the end, so a FROM list may run
            // to the end of input.
            return(token.IsEmpty() || token.MatchesIdentifier("WHERE") || token.MatchesIdentifier("LIMIT") || token.kind == TokenKind.Terminator || token.MatchesIdentifier("GROUP") || token.MatchesIdentifier("ORDER") || token.MatchesIdentifier("HAVING") || token.MatchesIdentifier("JOIN") || token.MatchesIdentifier("INNER") || token.MatchesIdentifier("OUTER") || token.MatchesIdentifier("LEFT") || token.MatchesIdentifier("RIGHT") || token.MatchesIdentifier("FULL"));
        }

        /// <summary>
        /// The first buffered entry is the table and the second the alias, or "" when none was
        /// given. The buffer is cleared so the next group starts empty; an empty buffer does
        /// nothing.
        /// </summary>
        private void AddTableAlias(ValueList names) {
            if(names.Size() > 0) {
                String alias = "";

                if(names.Size() > 1) {
                    alias = (String)names.GetAt(1);
                }

                Properties.Put((String)names.GetAt(0),alias);

                names.Clear();
            }
        }

        /// <summary>
        /// Called with ORDER as the current token. ParseOrderByItem reads its column from the
        /// current token, which relies on ExpectIdentifier leaving the first column current. After
        /// each item, a comma moves on to the next column; an unquoted GROUP or LIMIT, or a
        /// Terminator, ends the clause with that token left current; anything else is an error.
        /// "ORDER BY a DESC, b LIMIT 5" gives a DESC and b ASC, then stops on LIMIT.
        /// </summary>
        private void ParseOrderBy(SqlTokenizer tokenizer) {
            Token token = tokenizer.CurrentToken();

            if(token.IsEmpty()) {
                return;
            }

            if(!token.Equals("ORDER")) {
                throw tokenizer.CreateMalformedException("Expected ORDER but found: " + token);
            }

            tokenizer.ExpectKeyword("BY");

            tokenizer.ExpectIdentifier();

            while(true) {
                NamedSource item = ParseOrderByItem(tokenizer);
                OrderByItems.Add(item);

                Token next = tokenizer.CurrentToken();

                if(next.IsEmpty()) {
                    break;
                }

                String text = next.text;

                if(StringUtil.EqualsIgnoreCase(text,",")) {
                    tokenizer.NextToken();
                } else if((!StringUtil.EqualsIgnoreCase(text,"GROUP") || next.isQuoted) && (!StringUtil.EqualsIgnoreCase(text,"LIMIT") || next.isQuoted) && next.kind != TokenKind.Terminator) {
                    // A quoted GROUP or LIMIT is treated like any other unexpected token here, not
                    // as the start of the next clause.
                    throw tokenizer.CreateMalformedException("Expected column name or ',', found '" + next + "' instead.");
                } else {
                    break;
                }
            }
        }

        /// <summary>
        /// Takes the current token as the column, advances once, and also consumes a following ASC
        /// or DESC, so the token after the item is current on return. No keyword means ascending.
        /// </summary>
        private NamedSource ParseOrderByItem(SqlTokenizer tokenizer) {
            Token column=tokenizer.CurrentToken();

            SortDirection direction=SortDirection.Ascending;

            Token next=tokenizer.NextToken();

            if(next.Equals("ASC")) {
                direction=SortDirection.Ascending;
                tokenizer.NextToken();
            } else if(next.Equals("DESC")) {
                direction=SortDirection.Descending;
                tokenizer.NextToken();
            }

            return new NamedSource(column.text,direction);
        }

        private void ParseTop(SqlTokenizer tokenizer) {
            ParseCount(tokenizer, "TOP");
        }

        private void ParseLimit(SqlTokenizer tokenizer) {
            ParseCount(tokenizer, "LIMIT");
        }

        /// <summary>
        /// Shared by TOP and LIMIT: the keyword must be current, followed by one number or two
        /// separated by a comma. With two, the first becomes Offset and the second Limit, so "LIMIT
        /// 20, 10" gives Offset 20 and Limit 10. With one, only Limit is set and Offset keeps its
        /// value. An empty current token returns without change.
        /// </summary>
        private void ParseCount(SqlTokenizer tokenizer, String keyword) {
            Token token = tokenizer.CurrentToken();

            if(token.IsEmpty()) {
                return;
            }

            if(!token.Equals(keyword)) {
                throw tokenizer.CreateMalformedException("Expected " + keyword + " but found: " + token.text);
            }

            Token number = tokenizer.NextToken();

            // One-element array used as an out flag that ParseNumber fills.
            bool[] parsed = new bool[1];

            var first=ParseNumber(number,parsed);
            var count=first;
            if(!parsed[0]) {
                throw tokenizer.CreateMalformedException("Expecting number ',', found '" + number.text + "' instead.");
            }

            // The comma is only peeked, so with a single number that number stays the current
            // token.
            Token separator = tokenizer.PeekToken();
            if(separator.Equals(",")) {
                tokenizer.NextToken();

                number = tokenizer.NextToken();

                count=ParseNumber(number,parsed);

                if(!parsed[0]) {
                    throw tokenizer.CreateMalformedException("Expecting number ',', found '" + number.text + "' instead.");
                }

                // Offset is written only after the second number parses, so a failed second number
                // leaves Offset unchanged.
                Offset=first;
            }

            Limit=count;
        }

        /// <summary>
        /// Parses a numeric token.
        /// </summary>
        /// <param name="token">a Token instance containing the numeric token.</param>
        /// <returns>-1 if the token is not a number.</returns>
        private int ParseNumber(Token token,bool[] parsed) {
            // Starts at -1 with the flag false, and both change only for a Number token that
            // int.Parse accepts. A number beyond the int range raises OverflowException from
            // int.Parse, which this catch does not handle.
            var value = -1;

            parsed[0]=false;

            try {
                if(token.kind==TokenKind.Number) {
                    value = int.Parse(token.text);
                    parsed[0]=true;
                }
            }
            catch(FormatException) {
            }

            return value;
        }

        /// <summary>
        /// Called with GROUP as the current token. Each column comes back from ExpectIdentifier and
        /// is stored as a Token in Values. The token after it must be a comma, an unquoted LIMIT, a
        /// Terminator or the end, so ORDER after GROUP BY raises the error below.
        /// </summary>
        private void ParseGroupBy(SqlTokenizer tokenizer) {
            Token token = tokenizer.CurrentToken();

            if(token.IsEmpty()) {
                return;
            }

            if(!token.Equals("GROUP")) {
                throw tokenizer.CreateMalformedException("Expected GROUP but found: " + token);
            }

            tokenizer.ExpectKeyword("BY");

            for(Token column = tokenizer.ExpectIdentifier();;column = tokenizer.ExpectIdentifier()) {
                Values.Add(column);

                Token next = tokenizer.NextToken();

                if(next.IsEmpty()) {
                    break;
                }

                String text = next.text;

                // The comma stays current, and the loop step's ExpectIdentifier then reads the
                // next column.
                if(text.Equals(",")) {
                    //eat the comma...
                } else if((!StringUtil.EqualsIgnoreCase(text,"LIMIT") || next.isQuoted) && next.kind != TokenKind.Terminator) {
                    throw tokenizer.CreateMalformedException("Expected column name or ',', found '" + next + "' instead.");
                } else {
                    break;
                }
            }
        }
    }

    public partial class DeleteQuery:SelectCore
    {
        public DeleteQuery() {
        }

        /// <summary>
        /// Reads FROM and the table, then the WHERE clause, in that order.
        /// </summary>
        public DeleteQuery(SqlTokenizer tokenizer) {
            ParseTableName(tokenizer);

            ParseWhere(tokenizer,true);

            ReadColumnNames(tokenizer);
        }

        /// <summary>
        /// Returns a blank DeleteQuery; parsed state is not copied.
        /// </summary>
        protected internal override SelectCore CreateCopy() {
            return new DeleteQuery();
        }

        /// <summary>
        /// Gives "DELETE FROM t", plus " WHERE " and the condition when Where is set.
        /// </summary>
        public override String ToStatementText() {
            StringBuilder sql = new StringBuilder();

            sql.Append("DELETE FROM ").Append(QuoteIdentifier(TableAlias));

            if(Where != null) {
                sql.Append(" WHERE ");
                AppendWhere(sql);
            }

            return sql.ToString();
        }

        /// <summary>
        /// Unlike SELECT's FROM parsing, any non-empty token is accepted as the table name and no
        /// alias is read.
        /// </summary>
        public void ParseTableName(SqlTokenizer tokenizer) {
            tokenizer.ExpectKeyword("FROM");

            Token token = tokenizer.NextToken();

            if(token.IsEmpty()) {
                throw tokenizer.CreateMalformedException("Expected table name but statement ended prematurely.");
            }

            TableAlias = token.text;
        }
    }

    public partial class InsertQuery:SelectCore
    {
        public InsertQuery() {
        }

        /// <summary>
        /// Either DEFAULT VALUES or a column list with a VALUES list, read by ParseValueList.
        /// </summary>
        public InsertQuery(SqlTokenizer tokenizer) {
            ParseIntoTable(tokenizer);

            // DEFAULT VALUES replaces both lists; otherwise a parenthesized column list and a
            // VALUES list of the same length are required.
            if(!(TryParseDefaultValues(tokenizer))) {
                ParseColumnList(tokenizer);

                ParseValueList(tokenizer);
            }

            base.ReadColumnNames(tokenizer);
        }

        protected internal override SelectCore CreateCopy() {
            return new InsertQuery();
        }

        /// <summary>
        /// IsDistinct is the flag TryParseDefaultValues sets, and when it is true " DEFAULT VALUES"
        /// is written in place of a value list. Values come from each column's token, paired by
        /// position with the column names.
        /// </summary>
        public override String ToStatementText() {
            StringBuilder sql = new StringBuilder();

            sql.Append("INSERT INTO ").Append(QuoteIdentifier(TableAlias));

            if(Columns.Count > 0) {
                sql.Append(" (");

                for(int i = 0;i<Columns.Count;i++) {
                    if(i > 0) {
                        sql.Append(", ");
                    }

                    sql.Append(QuoteIdentifier(Columns.Get(i).name));
                }

                sql.Append(")");
            }

            if(IsDistinct) {
                sql.Append(" DEFAULT VALUES");
            } else if(Columns.Count > 0) {
                sql.Append(" VALUES (");

                for(int i = 0;i<Columns.Count;i++) {
                    if(i > 0) {
                        sql.Append(", ");
                    }

                    // Tokens for which IsPlaceholder is true are written as raw text; other values
                    // go through SqlTokenizer.FormatToken.
                    if(Columns.Get(i).token.IsPlaceholder()) {
                        sql.Append(Columns.Get(i).token.text);
                    } else {
                        sql.Append(SqlTokenizer.FormatToken(Columns.Get(i).token));
                    }
                }

                sql.Append(")");
            }

            return sql.ToString();
        }

        /// <summary>
        /// Expects INTO; any non-empty following token becomes the table name.
        /// </summary>
        public void ParseIntoTable(SqlTokenizer tokenizer) {
            tokenizer.ExpectKeyword("INTO");

            Token token = tokenizer.NextToken();

            if(token.IsEmpty()) {
                throw tokenizer.CreateMalformedException("Expected table name but statement ended prematurely.");
            }

            TableAlias = token.text;
        }

        /// <summary>
        /// Only peeks, so a statement without DEFAULT leaves the tokenizer where ParseColumnList
        /// expects it. After DEFAULT, VALUES is required.
        /// </summary>
        public bool TryParseDefaultValues(SqlTokenizer tokenizer) {
            Token token = tokenizer.PeekToken();

            if(token.Equals("DEFAULT")) {
                tokenizer.NextToken();
                tokenizer.ExpectKeyword("VALUES");

                IsDistinct = true;

                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// The token after the table name must be "(", and ParseColumns then reads names up to ")".
        /// </summary>
        public void ParseColumnList(SqlTokenizer tokenizer) {
            bool ok = tokenizer.NextToken().Equals("(");

            if(!ok) {
                throw tokenizer.CreateMalformedException("Expected '(' but found: " + tokenizer.CurrentToken());
            }

            ParseColumns(tokenizer,")");
        }

        public void ParseValueList(SqlTokenizer tokenizer) {
            bool ok = tokenizer.NextToken().Equals("VALUES");

            if(!ok) {
                throw tokenizer.CreateMalformedException("Expected 'VALUES' but found: " + tokenizer.CurrentToken());
            }

            ok = tokenizer.NextToken().Equals("(");

            if(!ok) {
                throw tokenizer.CreateMalformedException("Expected '(' but found: " + tokenizer.CurrentToken());
            }

            int index = 0;

            for(;;) {
                Token value = tokenizer.NextToken();

                ok = !value.IsEmpty();

                if(!ok) {
                    throw tokenizer.CreateMalformedException("Expected value but statement ended prematurely.");
                }

                // Checked before storing, so a fourth value for three columns fails before any
                // index past the end is used.
                ok = index < Columns.Count;

                if(!ok) {
                    throw tokenizer.CreateMalformedException("VALUE clause has more values than the column list.");
                }

                ok = !value.Equals(Token.Placeholder);

                if(!ok) {
                    String prefix = "@";
                    int number;

                    number = NextParameterIndex;
                    NextParameterIndex = number + 1;

                    value = new Token(prefix + number,TokenKind.Identifier);
                }

                Columns.Get(index).token = value;

                index++;

                value = tokenizer.NextToken();

                ok = !(value==null);

                if(!ok) {
                    throw tokenizer.CreateMalformedException("Expected ')' but statement ended prematurely.");
                }

                // ")" ends the list, and any token other than "," after a value is an error.
                ok = !value.Equals(")");

                if(!ok) {
                    break;
                }

                ok = value.Equals(",");

                if(!ok) {
                    throw tokenizer.CreateMalformedException("Expected ',' but found: " + value);
                }
            }

            ok = index >= Columns.Count;

            if(!ok) {
                throw tokenizer.CreateMalformedException("VALUES clause has fewer values than the column list.");
            }
        }
    }

    public partial class UpdateQuery:SelectCore
    {
        public UpdateQuery() {
        }

        /// <summary>
        /// Reads the table name, then the SET assignments, then WHERE, so placeholders in SET are
        /// numbered before ParseWhere runs.
        /// </summary>
        public UpdateQuery(SqlTokenizer tokenizer) {
            ParseTableName(tokenizer);

            ParseAssignments(tokenizer);

            ParseWhere(tokenizer,true);

            ReadColumnNames(tokenizer);
        }

        protected internal override SelectCore CreateCopy() {
            return new UpdateQuery();
        }

        public override String ToStatementText() {
            StringBuilder sql = new StringBuilder();

            sql.Append("UPDATE ").Append(QuoteIdentifier(TableAlias)).Append(" SET ");

            for(int i = 0;i<Columns.Count;i++) {
                if(i > 0) {
                    sql.Append(", ");
                }

                sql.Append(QuoteIdentifier(Columns.Get(i).name)).Append(" = ");

                if(Columns.Get(i).token.IsPlaceholder()) {
                    sql.Append(Columns.Get(i).token.text);
                } else {
                    sql.Append(SqlTokenizer.FormatToken(Columns.Get(i).token));
                }
            }

            if(Where != null) {
                sql.Append(" WHERE ");
                AppendWhere(sql);
            }

            return sql.ToString();
        }

        /// <summary>
        /// Reads the next token as the table name, with no keyword in front.
        /// </summary>
        public void ParseTableName(SqlTokenizer tokenizer) {
            Token token = tokenizer.NextToken();

            if(token.IsEmpty()) {
                throw tokenizer.CreateMalformedException("Expected table name but statement ended prematurely.");
            }

            TableAlias = token.text;
        }

        public void ParseAssignments(SqlTokenizer tokenizer) {
            tokenizer.ExpectKeyword("SET");

            for(;;) {
                Token column = tokenizer.NextToken();
                Token assign = tokenizer.NextToken();
                Token value = tokenizer.NextToken();

                bool ok = !column.IsEmpty() && !assign.IsEmpty() && !value.IsEmpty();

                if(!ok) {
                    throw tokenizer.CreateMalformedException("Expected column=value expression but statement ended prematurely.");
                }

                ok = !value.Equals(Token.Placeholder);

                if(!ok) {
                    String prefix = "@";
                    int number;

                    number = NextParameterIndex;
                    NextParameterIndex = number + 1;

                    value = new Token(prefix + number,TokenKind.Identifier);
                }

                Columns.Add(new ResultColumn(column.text,"",value));

                Token next = tokenizer.PeekToken();

                ok = !next.IsEmpty();

                if(!ok) {
                    break;
                }

                ok = !next.Equals("WHERE");

                if(!ok) {
                    break;
                }

                ok = next.Equals(",");

                if(!ok) {
                    throw tokenizer.CreateMalformedException("Expected ',' but found: " + next);
                }

                tokenizer.NextToken();
            }
        }
    }

    public partial class CacheQuery:SelectCore
    {
        /// <summary>
        /// Set by ParseOptions when WITH TRUNCATE follows the table name, or by the bool
        /// constructor; ToStatementText then writes " WITH TRUNCATE".
        /// </summary>
        public bool Truncate=false;

        public CacheQuery(bool truncate) {
            Truncate=truncate;
        }

        public CacheQuery(SqlTokenizer tokenizer) {
            ParseTableName(tokenizer);

            ParseOptions(tokenizer);

            ParseWhere(tokenizer,true);

            ReadColumnNames(tokenizer);
        }

        protected internal override SelectCore CreateCopy() {
            // Only the flag is passed to the copy; the table and condition are not.
            return new CacheQuery(Truncate);
        }

        public override String ToStatementText() {
            StringBuilder sql = new StringBuilder();

            sql.Append("CACHE ").Append(QuoteIdentifier(TableAlias));

            if(Truncate) {
                sql.Append(" WITH TRUNCATE");
            }

            // Unlike DELETE and UPDATE, no WHERE keyword is added here; the text after the space
            // comes entirely from Where.AppendSql.
            if(Where != null) {
                sql.Append(" ");
                Where.AppendSql(sql);
            }

            return sql.ToString();
        }

        /// <summary>
        /// Only WITH is consumed here, and it must be followed by TRUNCATE; any other token is left
        /// for ParseWhere.
        /// </summary>
        public void ParseOptions(SqlTokenizer tokenizer) {
            Token token = tokenizer.PeekToken();

            if(token.IsEmpty()) {
                return;
            }

            if(token.Equals("WITH")) {
                tokenizer.NextToken();
                tokenizer.ExpectKeyword("TRUNCATE");

                this.Truncate = true;
            }
        }

        /// <summary>
        /// Reads the next token as the table name, with no keyword in front.
        /// </summary>
        public void ParseTableName(SqlTokenizer tokenizer) {
            Token token = tokenizer.NextToken();

            if(token.IsEmpty()) {
                throw tokenizer.CreateMalformedException("Expected table name but statement ended prematurely.");
            }

            TableAlias = token.text;
        }
    }

    public partial class MetaQuery:SelectCore
    {
        public String Text;

        public MetaQuery() {
        }

        public MetaQuery(String text) {
            this.Text=text;
        }

        public MetaQuery(SqlTokenizer tokenizer) {
            // The whole query text is the text of the next token.
            Text=tokenizer.NextTokenText();

            ReadColumnNames(tokenizer);
        }

        public override String ToStatementText() {
            // Text is written back as a string-literal token through SqlTokenizer.FormatToken.
            return "METAQUERY " + SqlTokenizer.FormatToken(new Token(Text,TokenKind.StringLiteral));
        }

        protected internal override SelectCore CreateCopy() {
            return new MetaQuery(Text);
        }
    }

    public partial class MemoryQuery:SelectCore
    {
        public String Body;

        public MemoryQuery() {
        }

        public MemoryQuery(String tableName,String body) {
            TableAlias = tableName;
            Body=body;
        }

        public MemoryQuery(SqlTokenizer tokenizer) {
            // The table name must be an identifier, and the body is the following token's text.
            TableAlias = tokenizer.ExpectIdentifier().text;
            Body=tokenizer.NextTokenText();

            ReadColumnNames(tokenizer);
        }

        public override String ToStatementText() {
            // The table is formatted as an identifier token and the body as a string literal.
            return "MEMORYQUERY " + SqlTokenizer.FormatToken(new Token(TableAlias,TokenKind.Identifier)) + " " + SqlTokenizer.FormatToken(new Token(Body,TokenKind.StringLiteral));
        }

        protected internal override SelectCore CreateCopy() {
            // Table and body are passed to the copy; SELECT, INSERT, UPDATE and DELETE create an
            // empty instance.
            return new MemoryQuery(TableAlias,Body);
        }
    }

    public partial class LoadMemoryQuery:SelectCore
    {
        public String Body;

        public LoadMemoryQuery() {
        }

        public LoadMemoryQuery(SqlTokenizer tokenizer) {
            Body=tokenizer.NextTokenText();

            ReadColumnNames(tokenizer);
        }

        public override String ToStatementText() {
            return "LOADMEMORYQUERY " + SqlTokenizer.FormatToken(new Token(Body,TokenKind.StringLiteral));
        }

        protected internal override SelectCore CreateCopy() {
            // Copies Body with an object initializer, since no constructor takes it.
            return new LoadMemoryQuery() { Body = this.Body };
        }
    }
    public partial class ValueConverter
    {
        /// <summary>
        /// Determines whether a string value is empty.
        /// </summary>
        /// <remarks>
        /// <para>A string is empty if it is either empty or null.</para>
        /// </remarks>
        /// <param name="value">the string variable to check</param>
        /// <returns>true if the string variable value is empty or null; false otherwise.</returns>
        public static bool IsNullOrEmpty(String value) {
            return value==null || !(value.Length > 0);
        }

        /// <summary>
        /// Parses a double value from a String by using the .NET Double.TryParse
        /// helper function, falling back to another value when the string is empty.
        /// </summary>
        public static double ParseDoubleOrDefault(string value, double fallback) {
            double result;

            // Null or "" returns the fallback, so ParseDoubleOrDefault("", 2.0) is 2.0.
            // double.TryParse without a format provider follows the current culture, so accepted
            // separators depend on it. Any other failure throws a plain Exception naming the
            // value.
            if(ValueConverter.IsNullOrEmpty(value)) {
                return fallback;
            } else if(double.TryParse(value, out result)) {
                return result;
            } else {
                throw new Exception("Error parsing double value [" + value + "].");
            }
        }

        /// <summary>
        /// Converts an object value to a String value.
        /// </summary>
        /// <remarks>
        /// <para>Returns System.String.Empty if the object is null.</para>
        /// </remarks>
        /// <param name="value">an object.</param>
        /// <returns>a string representing the object value.</returns>
        public static String ToStringOrEmpty(Object value) {
            if(value==null) {
                return "";
            } else {
                return value.ToString();
            }
        }
    }
    public partial class DbTypeMapper
    {
        /// <summary>
        /// TimeSpan is tested first because Type.GetTypeCode reports it as Object, which would
        /// otherwise map to DbType.Object. Enums map through their underlying type's code, so an
        /// int-based enum gives Int32; Nullable, Guid and other structs give Object.
        /// </summary>
        public static DbType ToDbType(System.Type type) {
            if(type==typeof(TimeSpan)) {
                return DbType.Time;
            } else {
                switch(Type.GetTypeCode(type)) {
                    case TypeCode.SByte   :return(DbType.SByte);
                    case TypeCode.UInt16   :return(DbType.UInt16);
                    case TypeCode.UInt32   :return(DbType.UInt32);
                    case TypeCode.UInt64   :return(DbType.UInt64);
                    case TypeCode.Object   :return(DbType.Object);
                    case TypeCode.DBNull   :return(DbType.Object);
                    case TypeCode.Boolean   :return(DbType.Boolean);
                    case TypeCode.Byte   :return(DbType.Byte);
                    case TypeCode.Int16   :return(DbType.Int16);
                    case TypeCode.Int32   :return(DbType.Int32);
                    case TypeCode.Int64   :return(DbType.Int64);
                    case TypeCode.Single   :return(DbType.Single);
                    case TypeCode.Double   :return(DbType.Double);
                    case TypeCode.Decimal   :return(DbType.Decimal);
                    case TypeCode.DateTime   :return(DbType.DateTime);
                    case TypeCode.String   :return(DbType.String);
                    // Char has no case, and like Empty, which Type.GetTypeCode returns for a null
                    // type, it ends in the SystemException.
                    case TypeCode.Empty   :
                    default:throw new SystemException("Invalid data type");
                }
            }
        }

        /// <summary>
        /// Checks lower-cased short names and their "xs:" forms first, so "XS:Int" gives int.
        /// Anything else goes to Type.GetType with the name as written, such as "System.Guid". A
        /// name it cannot resolve, or that makes it throw, falls back to string. A null name throws
        /// at ToLower, before the try.
        /// </summary>
        public static System.Type ToClrType(String name) {
            switch(name.ToLower()) {
                case "string":return typeof(string);
                case "int":
                case "xs:int":
                case "integer":
                case "xs:integer":
                case "int32":
                    return typeof(int);
                case "long":
                case "xs:long":
                case "int64":
                    return typeof(long);
                case "bool":
                case "xs:bool":
                case "boolean":
                case "xs:boolean":
                    return typeof(bool);
                case "datetime":
                case "xs:datetime":
                case "date":
                case "xs:date":
                    return typeof(DateTime);
                case "decimal":
                case "xs:decimal":
                    return typeof(decimal);
                case "time":
                case "xs:time":
                    return typeof(TimeSpan);
                case "double":
                case "xs:double":
                    return typeof(double);
                case "object":return typeof(object);
                case "type":return typeof(System.Type);
            }
            System.Type type;
            try {
                type=System.Type.GetType(name);
                if(type!=null) {
                    return type;
                }
            }
            catch {
            }
            return typeof(string);
        }

        public DbTypeMapper() {
        }
    }

    public partial class QueryParameter
    {
        public String Name;
        public Object Value;
        public int Position;
        public String TypeName;

        public QueryParameter() {
        }
    }

    /// <summary>
    /// Internal string buffer class.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    public partial class TextBuffer
    {
        /// <summary>
        /// All text lives in this builder, and every Append returns this so calls can be chained.
        /// </summary>
        private StringBuilder buffer;

        public int Length()
        {
            return buffer.Length;
        }

        /// <summary>
        /// Shortening drops characters from the end; lengthening pads with '\0' characters, as
        /// StringBuilder does.
        /// </summary>
        public void SetLength(int length)
        {
            buffer.Length = length;

            return;
        }

        public char CharAt(int index)
        {
            return buffer[index];
        }

        /// <summary>
        /// Default constructor with a default buffer of 2048 characters
        /// </summary>
        internal TextBuffer():this(2048)
        {
        }

        /// <summary>
        /// Constructor with buffer size
        /// </summary>
        internal TextBuffer(int capacity)
        {
            buffer = new StringBuilder(capacity);
        }

        /// <summary>
        /// Used to roll back the number of characters after the last validated expression
        /// has been found
        /// </summary>
        internal void Truncate(int len)
        {
            // Passing a length saved earlier from Length() drops everything appended since.
            SetLength(len);
        }

        /// <summary>
        /// Append the given byte to the buffer
        /// </summary>
        public virtual TextBuffer Append(byte b)
        {
            // StringBuilder.Append(byte) writes the number's decimal text, so 65 becomes "65"
            // rather than a character; AppendBytes decodes bytes instead.
            buffer.Append(b);

            return this;
        }

        /// <summary>
        /// Append the given object to the buffer
        /// </summary>
        public virtual TextBuffer Append(Object value)
        {
            // A null value throws at ToString.
            return Append(value.ToString());
        }

        /// <summary>
        /// Append the given buffer to the buffer
        /// </summary>
        public virtual TextBuffer Append(TextBuffer other)
        {
            return Append(other.ToText());
        }

        /// <summary>
        /// Append the given bytes to the buffer
        /// </summary>
        public virtual TextBuffer Append(byte[] bytes)
        {
            return AppendBytes(bytes,0,bytes.Length);
        }

        /// <summary>
        /// Append the given bytes to the buffer
        /// </summary>
        public virtual TextBuffer AppendBytes(byte[] bytes,int offset,int count)
        {
            // The bytes are turned into chars by the encoding that StringUtil.GetEncoding() returns.
            buffer.Append(StringUtil.GetEncoding().GetChars(bytes,offset,count));

            return this;
        }

        /// <summary>
        /// Append the given string expression to the buffer
        /// </summary>
        public virtual TextBuffer Append(String s)
        {
            buffer.Append(s);

            return this;
        }

        /// <summary>
        /// Append the given char to the buffer
        /// </summary>
        public virtual TextBuffer Append(char c)
        {
            buffer.Append(c);

            return this;
        }

        public virtual TextBuffer InsertAt(int index,String s)
        {
            buffer.Insert(index,s);

            return this;
        }

        /// <summary>
        /// to is exclusive: RemoveRange(2, 5) removes the three characters at indexes 2, 3 and 4.
        /// </summary>
        public virtual TextBuffer RemoveRange(int from,int to)
        {
            buffer.Remove(from,to-from);

            return this;
        }

        public virtual TextBuffer AppendChars(char[] chars,int offset,int len)
        {
            buffer.Append(chars,offset,len);

            return this;
        }

        public virtual byte[] ToBytes()
        {
            // Encodes the current text through StringUtil.GetBytes.
            return StringUtil.GetBytes(ToText());
        }

        /// <summary>
        /// Returns the contents of the buffer as a String
        /// </summary>
        public String ToText() {
            var text = buffer.ToString();

            return(text);
        }
    }

    /// <summary>
    /// A typed ArrayList with helper accessors.
    /// </summary>
    public partial class ValueList:ArrayList
    {
        public ValueList() {
        }

        public ValueList(ICollection collection):base (collection) {
        }

        internal int Size() {
            return Count;
        }

        internal virtual void InsertAt(Object item,int index) {
            Insert(index,item);
        }

        internal virtual void Append(Object item) {
            Add(item);
        }

        internal virtual void AppendAll(ICollection collection) {
            AddRange(collection);
        }

        /// <summary>
        /// Forwards to the (Object, int) overload, so overriding that one covers both argument
        /// orders.
        /// </summary>
        internal virtual void InsertAt(int index,Object item) {
            InsertAt(item,index);
        }

        /// <summary>
        /// Forwards with the arguments swapped, the same way InsertAt does.
        /// </summary>
        internal virtual void SetAt(int index,Object item) {
            SetAt(item,index);
        }

        internal virtual void SetAt(Object item,int index) {
            this[index]=item;
        }

        internal Object GetAt(int index) {
            var item = this[index];

            return(item);
        }

        /// <summary>
        /// Removes only the first element equal to item, found by IndexOf, and reports whether one
        /// was found.
        /// </summary>
        internal virtual bool RemoveItem(Object item) {
            int position = IndexOf(item);

            bool found = (position!=-1);

            if(found) {
                RemoveAt(IndexOf(item));
            }

            return(found);
        }

        internal virtual void DeleteAt(int index) {
            RemoveAt(index);
        }

        /// <summary>
        /// Formats as "[a, b]"; a null element throws at ToString.
        /// </summary>
        public override String ToString() {
            var text = new StringBuilder();

            text.Append('[');

            for(int i = 0;i<Count;i++) {
                if(i > 0) {
                    text.Append(", ");
                }
                text.Append(this[i].ToString());
            }

            text.Append(']');

            return text.ToString();
        }

        /// <summary>
        /// The new list holds the same element references; the elements themselves are not cloned.
        /// </summary>
        public override Object Clone() {
            return new ValueList(this);
        }
    }

    /// <summary>
    /// Thrown when no more elements are present in the iteration of elements
    /// of an <see cref="ListEnumerator"/> object.
    /// </summary>
    internal sealed class NoMoreElementsException:Exception
    {
        internal NoMoreElementsException():base("No more elements.") {
        }
    }

    public partial class ListEnumerator
    {
        /// <summary>
        /// Index of the element Next returns; it only ever grows.
        /// </summary>
        int position;
        /// <summary>
        /// A null list counts as empty for both HasMore and Next.
        /// </summary>
        System.Collections.ArrayList items;

        internal ListEnumerator() {
            position=0;
            items=null;
        }

        internal ListEnumerator(System.Collections.ArrayList list) {
            position=0;
            items=list;
        }

        /// <summary>
        /// Returns the element at position and advances. Past the end, or with no list, it throws
        /// NoMoreElementsException instead of returning null.
        /// </summary>
        public virtual Object Next() {
            var item = (Object)(null);

            bool available=(items!=null && position < items.Count);

            if(!available) {
                throw new NoMoreElementsException();
            } else {
                item = items[position++];
            }

            return item;
        }

        public virtual bool HasMore() {
            bool result = false;

            bool exhausted=(items==null || position >= items.Count);

            if(exhausted) {
                result=false;
            } else {
                result=true;
            }

            return result;
        }
    }

    /// <summary>
    /// A Hashtable that can be cloned and can produce an enumeration of its keys.
    /// </summary>
    public partial class KeyedTable:System.Collections.Hashtable
    {
        public KeyedTable() {
        }

        /// <summary>
        /// The Hashtable indexer returns null for a missing key, so the result is the replaced
        /// value or null, while the set adds or overwrites. A null key throws ArgumentNullException
        /// from Hashtable.
        /// </summary>
        public Object Put(Object key,Object value) {
            var previous = base[key];
            base[key]=value;

            return previous;
        }

        public ListEnumerator KeyEnumerator() {
            // Keys are copied into a new ArrayList, so later changes to the table do not affect
            // the enumerator.
            return new ListEnumerator(new System.Collections.ArrayList(Keys));
        }

        public override Object Clone() {
            // The copy is made with the default constructor and filled with Add, and keys cannot
            // clash because they come from one table. Keys and values are shared, not cloned.
            var copy=new KeyedTable();

            for(var entry = GetEnumerator();entry.MoveNext();) {
                copy.Add(entry.Key,entry.Value);
            }

            return copy;
        }
    }
    public partial class TypedTable<TKey, TValue>:System.Collections.Hashtable
    {
        /// <summary>
        /// Works like KeyedTable.Put but typed: a missing key, or one stored with a null value,
        /// gives default(TValue), such as 0 for int. A stored value of another type throws
        /// InvalidCastException at the cast.
        /// </summary>
        public TValue Put(TKey key,TValue value) {
            var previous = (this as System.Collections.Hashtable)[key];
            (this as System.Collections.Hashtable)[key]=value;
            return (previous==null?default(TValue):(TValue)previous);
        }
    }
}
