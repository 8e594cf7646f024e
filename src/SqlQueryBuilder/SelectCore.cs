/*
 * Parses SQL-like statement text into a query model and renders criteria back to SQL.
 * QueryStatement.Parse reads the leading keyword and hands the tokenizer to the matching
 * SelectCore subclass. For SELECT, INSERT, UPDATE and DELETE it then rewrites table and column
 * names so that only recognised table prefixes remain. SelectCore holds the shared parsing
 * helpers: column lists with unique aliases, function-call arguments, and WHERE criteria. The
 * criteria are built with an operand stack and an operator stack into a tree of LogicalCriterion
 * nodes over ComparisonCriterion leaves. NOT is never kept as a node; it is pushed into the tree
 * by flipping comparison operators and swapping AND with OR, and Evaluate folds literal-only
 * comparisons and prunes decided AND/OR branches.
 */
using System;
using System.Text;
using System.Linq;
namespace SqlQueryBuilder {
    public partial class ComparisonCriterion : SqlNode {
        /// <summary>
        /// Left-hand token; after ParseComparison it holds only the column name, because
        /// ParseColumnExpression drops a "table." prefix.
        /// </summary>
        public Token Left;
        public string Operator;
        public Token Right;
        /// <summary>
        /// Only Left is initialised here; Operator and Right stay null until they are assigned, and
        /// AppendSql calls Operator.ToUpper().
        /// </summary>
        public ComparisonCriterion() {
            Left = new Token("", TokenKind.Identifier);
        }
        public ComparisonCriterion(Token left, string op, Token right) {
            Left = left;
            Operator = op;
            Right = right;
        }
        public override bool IsConstant() {
            return true;
        }
        /// <summary>
        /// Builds a new leaf with the same Left, Operator and Right. Reassigning the copy's
        /// Operator, as NegateCriteria does, therefore leaves this node unchanged.
        /// </summary>
        public override SqlNode Simplify() {
            return new ComparisonCriterion(Left, Operator, Right);
        }
        /// <summary>
        /// Renders the leaf wrapped in its own parentheses. For example, Left age, Operator "&gt;"
        /// and a number token 30 give "(" + quoted age + " &gt; " + formatted 30 + ")".
        /// </summary>
        public override void AppendSql(StringBuilder builder) {
            builder.Append("(");
            this.AppendLeft(builder, Left);
            // ParseComparison stores the operator upper-cased, which the exact-case checks in
            // Evaluate and NegateCriteria depend on.
            builder.Append(" ").Append(Operator.ToUpper()).Append(" ");
            this.AppendRight(builder, Right);
            builder.Append(")");
        }
        /// <summary>
        /// Placeholder tokens are written verbatim. Any other left token goes through identifier
        /// quoting, even when it is a literal.
        /// </summary>
        private void AppendLeft(StringBuilder builder, Token token) {
            if (token.IsPlaceholder()) {
                builder.Append(token.text);
            } else {
                builder.Append(SqlTokenizer.QuoteIdentifier(token.text));
            }
        }
        /// <summary>
        /// Placeholders are written verbatim; any other right token is written in the form
        /// SqlTokenizer.FormatToken gives for its kind.
        /// </summary>
        private void AppendRight(StringBuilder builder, Token token) {
            if (token.IsPlaceholder()) {
                builder.Append(token.text);
            } else {
                builder.Append(SqlTokenizer.FormatToken(token));
            }
        }
        /// <summary>
        /// Folds the comparison only when both sides are literal tokens; otherwise the node itself
        /// is returned for the caller to keep. The comparison family is chosen by precedence: a
        /// Number on either side picks numeric comparison, then Boolean, then String. The side of a
        /// different kind converts to the unknown sentinel. Example: 3 &gt; 2 gives 3.0 and 2.0 and
        /// returns true. 3 = 'x' compares 3.0 with the sentinel, gets unknown, and returns this.
        /// </summary>
        public override object Evaluate() {
            if (!(this.IsLiteral(Left) && this.IsLiteral(Right))) {
                return this;
            }
            // Starts as the sentinel, so when no branch applies (for example both sides are Null)
            // the node is returned unchanged.
            object result = unknown;
            try {
                if (Left.kind == TokenKind.Number || Right.kind == TokenKind.Number) {
                    result = this.CompareNumbers(this.ToNumber(Left), this.ToNumber(Right), Operator);
                } else if (Left.kind == TokenKind.Boolean || Right.kind == TokenKind.Boolean) {
                    result = this.CompareBooleans(this.ToBoolean(Left), this.ToBoolean(Right), Operator);
                } else if (Left.kind == TokenKind.String || Right.kind == TokenKind.String) {
                    result = this.CompareStrings(this.ToText(Left), this.ToText(Right), Operator);
                }
            } catch (Exception) {
            }
            if (result == unknown) {
                return this;
            }
            return result;
        }
        /// <summary>
        /// Returns a boxed double for Number tokens and the sentinel for any other kind.
        /// double.Parse throws on text it cannot read, and Evaluate catches that.
        /// </summary>
        private object ToNumber(Token token) {
            if (token.kind == TokenKind.Number) {
                return double.Parse(token.text);
            }
            return unknown;
        }
        /// <summary>
        /// bool.Parse accepts only "true" or "false", ignoring case and surrounding whitespace;
        /// other text throws and is caught by Evaluate.
        /// </summary>
        private object ToBoolean(Token token) {
            if (token.kind == TokenKind.Boolean) {
                return bool.Parse(token.text);
            }
            return unknown;
        }
        private object ToText(Token token) {
            if (token.kind == TokenKind.String) {
                return token.text;
            }
            return unknown;
        }
        /// <summary>
        /// Identifier and placeholder tokens are not literals, so any column reference or parameter
        /// keeps the comparison from being folded.
        /// </summary>
        private bool IsLiteral(Token token) {
            return token.kind == TokenKind.Number || token.kind == TokenKind.Boolean || token.kind == TokenKind.String || token.kind == TokenKind.Null;
        }
        /// <summary>
        /// IS and IS NOT are checked before the sentinel test, so a comparison against a Null token
        /// still folds. For example, 5 IS NULL compares 5.0 with the sentinel and returns false,
        /// while 5 IS NOT NULL returns true. = and != use Equals on the boxed doubles, which is
        /// value equality.
        /// </summary>
        private object CompareNumbers(object left, object right, string op) {
            if (op.Equals("IS")) {
                return left.Equals(right);
            }
            if (op.Equals("IS NOT")) {
                return !left.Equals(right);
            }
            // The ordering operators need two real numbers, and casting the sentinel to double
            // below would throw. An operator not listed, such as LIKE, also falls through to
            // unknown and keeps the node.
            if (left == unknown || right == unknown) {
                return unknown;
            }
            double leftValue = (double) left;
            double rightValue = (double) right;
            if (op.Equals("=")) {
                return left.Equals(right);
            }
            if (op.Equals("!=")) {
                return !left.Equals(right);
            }
            if (op.Equals(">")) {
                return leftValue > rightValue;
            }
            if (op.Equals("<")) {
                return leftValue < rightValue;
            }
            if (op.Equals(">=")) {
                return leftValue >= rightValue;
            }
            if (op.Equals("<=")) {
                return leftValue <= rightValue;
            }
            return unknown;
        }
        /// <summary>
        /// Booleans support only equality and IS forms. Ordering operators such as &gt; fall
        /// through to unknown, leaving the node unfolded.
        /// </summary>
        private object CompareBooleans(object left, object right, string op) {
            if (op.Equals("IS")) {
                return left.Equals(right);
            }
            if (op.Equals("IS NOT")) {
                return !left.Equals(right);
            }
            if (left == unknown || right == unknown) {
                return unknown;
            }
            if (op.Equals("=")) {
                return left.Equals(right);
            }
            if (op.Equals("!=")) {
                return !left.Equals(right);
            }
            return unknown;
        }
        /// <summary>
        /// A null text on either side returns false whatever the operator. = and != use string
        /// Equals, which is ordinal and case-sensitive. The ordering operators use CompareTo, which
        /// is culture-sensitive; for example 'apple' &lt; 'banana' gives true.
        /// </summary>
        private object CompareStrings(object left, object right, string op) {
            if (left == null || right == null) {
                return false;
            }
            if (op.Equals("IS")) {
                return left.Equals(right);
            }
            if (op.Equals("IS NOT")) {
                return !left.Equals(right);
            }
            if (left == unknown || right == unknown) {
                return unknown;
            }
            string leftText = left.ToString();
            string rightText = right.ToString();
            if (op.Equals("=")) {
                return left.Equals(right);
            }
            if (op.Equals("!=")) {
                return !left.Equals(right);
            }
            if (op.Equals(">")) {
                return leftText.CompareTo(rightText) > 0;
            }
            if (op.Equals("<")) {
                return leftText.CompareTo(rightText) < 0;
            }
            if (op.Equals(">=")) {
                return leftText.CompareTo(rightText) >= 0;
            }
            if (op.Equals("<=")) {
                return leftText.CompareTo(rightText) <= 0;
            }
            return unknown;
        }
        /// <summary>
        /// A private sentinel compared by reference. It never equals any bool, double or string,
        /// and it means the comparison cannot be decided.
        /// </summary>
        private static object unknown = new object();
    }
    public partial class LogicalCriterion : SqlNode {
        /// <summary>
        /// Only And and Or give a keyword in AppendSql and short-circuit in Evaluate; any other
        /// value falls to the default branch.
        /// </summary>
        public LogicalOperator Operator;
        public SqlNode Left;
        public SqlNode Right;
        public LogicalCriterion() {
        }
        public LogicalCriterion(LogicalOperator op, SqlNode left, SqlNode right) {
            this.Operator = op;
            this.Left = left;
            this.Right = right;
        }
        public override bool IsConstant() {
            return false;
        }
        /// <summary>
        /// Builds a new node from the simplified children rather than changing this one in place.
        /// </summary>
        public override SqlNode Simplify() {
            return new LogicalCriterion(this.Operator, this.Left.Simplify(), this.Right.Simplify());
        }
        /// <summary>
        /// Each node adds its own parentheses, so nesting is explicit, e.g. ((a = 1) AND ((b = 2)
        /// OR (c = 3))).
        /// </summary>
        public override void AppendSql(StringBuilder builder) {
            builder.Append("(");
            this.Left.AppendSql(builder);
            builder.Append(" ");
            switch(this.Operator) {
                case LogicalOperator.And :
                builder.Append("AND ");
                break;
                case LogicalOperator.Or :
                builder.Append("OR ");
                break;
            }
            this.Right.AppendSql(builder);
            builder.Append(")");
        }
        /// <summary>
        /// Folds with three outcomes, where each child yields true, false or a residual node. For
        /// And, a false side gives false. A true left returns whatever the right side evaluates to,
        /// and a true right returns the left residual. Or mirrors this with true and false
        /// exchanged. Example: (1 = 1) AND (age &gt; 3) has a true left, so the result is the age
        /// &gt; 3 comparison node itself.
        /// </summary>
        public override object Evaluate() {
            object left = Left.Evaluate();
            object right = null;
            switch(this.Operator) {
                case LogicalOperator.And :
                if (left.Equals(false)) {
                    return false;
                }
                if (left.Equals(true)) {
                    return Right.Evaluate();
                }
                right = Right.Evaluate();
                if (right.Equals(false)) {
                    return false;
                }
                if (right.Equals(true)) {
                    return left;
                }
                break;
                case LogicalOperator.Or :
                if (left.Equals(true)) {
                    return true;
                }
                if (left.Equals(false)) {
                    return Right.Evaluate();
                }
                right = Right.Evaluate();
                if (right.Equals(true)) {
                    return true;
                }
                if (right.Equals(false)) {
                    return left;
                }
                break;
                default:
                right = Right.Evaluate();
                break;
            }
            // Reached when neither side folded to a deciding boolean, so a new node is built from
            // the two residual children.
            return new LogicalCriterion(this.Operator, (SqlNode) left, (SqlNode) right);
        }
    }
    public partial class TableAlias {
        public string Alias = "";
        /// <summary>
        /// QualifyNames strips any prefix from this name, and IsKnownTable matches against it
        /// case-insensitively.
        /// </summary>
        public string Name = "";
        public SqlNode JoinCondition = null;
        public TableAlias() {
        }
    }
    public partial class SelectCore {
        /// <summary>
        /// Passed to ParseColumnExpression and copied onto the qualifier of every column that
        /// ParseColumn returns.
        /// </summary>
        private string defaultQualifier;
        /// <summary>
        /// IsKnownTable treats every value in this table as a table name when it decides whether to
        /// keep a column prefix.
        /// </summary>
        public TypedTable<string, string> Properties = new TypedTable<string, string>();
        public ObjectList<ResultColumn> Columns = new ObjectList<ResultColumn>();
        /// <summary>
        /// Name of the main table. QualifyNames strips its prefix, and IsKnownTable compares
        /// against it case-insensitively.
        /// </summary>
        public string TableAlias = "";
        /// <summary>
        /// Root of the criteria tree; null when the statement has no WHERE.
        /// </summary>
        public SqlNode Where = null;
        public ObjectList<NamedSource> OrderByItems = new ObjectList<NamedSource>();
        public ObjectList<Token> Values = new ObjectList<Token>();
        public ObjectList<TableAlias> Tables = new ObjectList<TableAlias>();
        public bool IsDistinct = false;
        public bool IsGrouped = false;
        /// <summary>
        /// Set by ParseColumns as soon as any parsed column is a FunctionCall.
        /// </summary>
        public bool HasExpressionColumns = false;
        public int Limit = -1;
        public int Offset = -1;
        protected internal int NextParameterIndex = 1;
        /// <summary>
        /// Filled with label tokens by ReadColumnNames and by ParseColumnExpression.
        /// </summary>
        public ObjectList<string> ColumnNames = new ObjectList<string>();
        protected internal SelectCore() {
        }
        /// <summary>
        /// The base returns an empty string; GetText and FromStatement take their text from the
        /// subclass override.
        /// </summary>
        public virtual string ToStatementText() {
            return "";
        }
        protected internal virtual SelectCore CreateCopy() {
            return null;
        }
        /// <summary>
        /// Writes the columns comma-separated. Plain columns are quoted unless they are "*", and
        /// they get AS only when the alias differs from the name by exact case. For example, a
        /// second "price" aliased "price1" by AssignUniqueAlias renders as price AS price1.
        /// Function columns render through ToSql, plus AS when an alias is set. Literal columns
        /// always carry AS with their generated alias.
        /// </summary>
        protected internal void AppendColumns(StringBuilder builder) {
            bool appended = false;
            foreach (ResultColumn column in this.Columns) {
                if (appended) {
                    builder.Append(", ");
                }
                if (column.kind == ColumnKind.Column) {
                    if (column.name.Equals("*")) {
                        builder.Append(column.name);
                    } else {
                        builder.Append(this.QuoteIdentifier(column.name));
                    }
                    if (!(column.alias == null || column.alias.Equals("") || column.alias.Equals(column.name))) {
                        builder.Append(" AS ").Append(this.QuoteIdentifier(column.alias));
                    }
                } else if (column.kind == ColumnKind.Function) {
                    builder.Append(((FunctionCall) column).ToSql());
                    if (!(column.alias == null || column.alias.Equals(""))) {
                        builder.Append(" AS ").Append(this.QuoteIdentifier(column.alias));
                    }
                } else if (column.kind == ColumnKind.Literal) {
                    builder.Append(SqlTokenizer.FormatToken(column.token)).Append(" AS ").Append(this.QuoteIdentifier(column.alias));
                }
                appended = true;
            }
        }
        /// <summary>
        /// Where must be non-null here; ParseWhere leaves it null when the statement ends before
        /// WHERE.
        /// </summary>
        protected internal void AppendWhere(StringBuilder builder) {
            this.Where.AppendSql(builder);
        }
        protected internal string QuoteIdentifier(string name) {
            return SqlTokenizer.QuoteIdentifier(name);
        }
        /// <summary>
        /// Records the current token if it is a label, then consumes every label that directly
        /// follows it. The tokenizer ends on the last label read.
        /// </summary>
        protected internal void ReadColumnNames(SqlTokenizer tokenizer) {
            Token token = tokenizer.CurrentToken();
            if (token.kind == TokenKind.Label) {
                this.ColumnNames.Add(token.text);
            }
            while (tokenizer.PeekToken().kind == TokenKind.Label) {
                Token next = tokenizer.NextToken();
                this.ColumnNames.Add(next.text);
            }
        }
        /// <summary>
        /// The first NextToken moves onto the first column, because ParseColumn starts from the
        /// current token. After each column the current token must be the terminator, the end, or a
        /// comma that advances to the next column. Example: "a, b AS x, a FROM" gives aliases a, x
        /// and a1 and stops on FROM.
        /// </summary>
        protected internal void ParseColumns(SqlTokenizer tokenizer, string terminator) {
            // Created fresh for each call, so aliases need to be unique only within one column
            // list.
            KeyedTable aliases = new KeyedTable();
            ResultColumn column = null;
            Token token = tokenizer.NextToken();
            while (true) {
                column = this.ParseColumn(tokenizer);
                this.AssignUniqueAlias(aliases, column);
                if (column is FunctionCall) {
                    this.HasExpressionColumns = true;
                }
                this.Columns.Add(column);
                token = tokenizer.CurrentToken();
                if (token.Equals(terminator) || token.IsEmpty()) {
                    break;
                }
                if (token.Equals(",")) {
                    tokenizer.NextToken();
                } else {
                    throw tokenizer.CreateMalformedException("Expected column name, ',', or '" + terminator + "', found '" + token + "' instead.");
                }
            }
        }
        /// <summary>
        /// An explicit alias is made unique as written; without one, the column name is used as the
        /// starting alias.
        /// </summary>
        private void AssignUniqueAlias(KeyedTable aliases, ResultColumn column) {
            bool noAlias = column.alias == null || column.alias.Equals("");
            if (noAlias == false) {
                column.alias = this.MakeUniqueName(aliases, column.alias);
            } else {
                column.alias = this.MakeUniqueName(aliases, column.name);
            }
        }
        /// <summary>
        /// Drops any table prefix, then appends 1, 2 and so on until no existing alias matches
        /// case-insensitively, and records the result. Example: with Total and total1 taken, TOTAL
        /// clashes, TOTAL1 clashes with total1, and TOTAL2 is chosen.
        /// </summary>
        private string MakeUniqueName(KeyedTable aliases, string name) {
            string baseName = name = QueryStatement.StripTablePrefix(name);
            int suffix = 1;
            while (this.ContainsName(aliases, name)) {
                name = baseName + suffix;
                suffix++;
            }
            aliases.Put(name, name);
            return name;
        }
        /// <summary>
        /// A linear scan of every key with a case-insensitive comparison, so each check costs time
        /// in proportion to the number of aliases so far.
        /// </summary>
        private bool ContainsName(KeyedTable aliases, string name) {
            ListEnumerator keys = aliases.KeyEnumerator();
            while (keys.HasMore()) {
                if (StringUtil.EqualsIgnoreCase(ValueConverter.ToStringOrEmpty(keys.Next()), name)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The one-element array acts as an out parameter for the built column. After the
        /// expression, NextToken moves past it. If that token is "as", the following token becomes
        /// the alias and one more NextToken moves past it. Either way, the current token on return
        /// is the one after the column.
        /// </summary>
        protected internal ResultColumn ParseColumn(SqlTokenizer tokenizer) {
            ResultColumn[] parsed = new ResultColumn[1];
            this.ParseColumnExpression(tokenizer, true, this.defaultQualifier, parsed);
            ResultColumn column = parsed[0];
            column.qualifier = this.defaultQualifier;
            Token next = tokenizer.NextToken();
            if (next.Equals("as")) {
                column.alias = tokenizer.NextToken().text;
                tokenizer.NextToken();
            }
            return column;
        }
        /// <summary>
        /// Builds result[0] from the current or next token and returns the token the column was
        /// read from. An optional leading label is recorded and skipped. A following "." drops the
        /// table part and keeps only the name after it. A following "(" starts a function call. A
        /// non-identifier token becomes a literal column.
        /// </summary>
        protected internal Token ParseColumnExpression(SqlTokenizer tokenizer, bool useCurrent, string qualifier, ResultColumn[] result) {
            result[0] = new ResultColumn("");
            Token token = useCurrent ? tokenizer.CurrentToken() : tokenizer.NextToken();
            if (token.kind == TokenKind.Label) {
                this.ColumnNames.Add(token.text);
                token = tokenizer.NextToken();
            }
            if (token.IsEmpty()) {
                throw tokenizer.CreateMalformedException("Unexpected end of statement found while parsing column name.");
            }
            Token next = tokenizer.PeekToken();
            if (next.Equals(".")) {
                tokenizer.NextToken();
                token = tokenizer.NextToken();
                if (token.IsEmpty()) {
                    throw tokenizer.CreateMalformedException("Unexpected end of statement found; expected column name after table name.");
                }
            } else if (next.Equals("(")) {
                FunctionCall function = new FunctionCall("");
                function.name = tokenizer.CurrentToken().text;
                // splitOperators is turned on only for a function named expr, in any case, so
                // operators inside expr(...) arrive as separate tokens. It is turned off again at
                // the closing parenthesis.
                bool isExpression = tokenizer.splitOperators = function.name.ToLower().Equals("expr");
                // True after a comma, or after an operator argument, meaning another argument must
                // come before ")".
                bool expectingParameter = false;
                tokenizer.NextToken();
                token = next = tokenizer.NextToken();
                while (!next.Equals(")")) {
                    if (next.IsEmpty()) {
                        if (expectingParameter) {
                            throw tokenizer.CreateMalformedException("Unexpected end of statement found; expected parameter.");
                        }
                        throw tokenizer.CreateMalformedException("Unexpected end of statement found; expected end parenthesis.");
                    }
                    if (next.MatchesIdentifier("FROM")) {
                        throw tokenizer.CreateMalformedException("Expected end parenthesis. Found '" + next.text + "'.");
                    }
                    // Identifier arguments are parsed recursively, so nested calls such as f(g(x))
                    // become ResultColumns. The recursion overwrites result[0], which is set back
                    // to the function after the loop.
                    if (next.kind == TokenKind.Identifier) {
                        token = this.ParseColumnExpression(tokenizer, true, qualifier, result);
                        function.arguments.Add(result[0]);
                        expectingParameter = false;
                    } else if (next.MatchesOperator(",")) {
                        if (function.arguments.Size() == 0 || expectingParameter) {
                            throw tokenizer.CreateMalformedException("Unexpected delimiter '" + next.text + "' found.");
                        }
                        expectingParameter = true;
                    } else {
                        // Outside expr, two arguments with no comma between them are an error.
                        // Inside expr they may follow each other, so expr(a + 1) yields a, +, 1.
                        if (!isExpression && function.arguments.Size() > 0 && !expectingParameter) {
                            throw tokenizer.CreateMalformedException("Expected ',', found '" + next.text + "'.");
                        }
                        function.arguments.Add(next);
                        expectingParameter = next.kind == TokenKind.Operator;
                    }
                    // Set again before every read because a nested function call switches
                    // splitting off at its own closing parenthesis.
                    tokenizer.splitOperators = isExpression;
                    next = tokenizer.NextToken();
                }
                result[0] = function;
                tokenizer.splitOperators = false;
            }
            ResultColumn column = result[0];
            // A function with no alias gets a flat name built from the call. A literal is named
            // "Column" plus the current column count; for example, a literal read when two columns
            // already exist becomes Column2.
            if (column is FunctionCall) {
                if (!(column.alias != null && column.alias.Length > 0)) {
                    column.alias = FunctionCall.BuildFlatName((FunctionCall) column);
                }
            } else if (token.kind != TokenKind.Identifier) {
                column.name = column.alias = "Column" + this.Columns.Count();
                column.token = token;
                column.kind = ColumnKind.Literal;
            } else {
                column.name = token.text;
            }
            return token;
        }
        /// <summary>
        /// An empty token sets Where to null. A token other than WHERE throws only when a WHERE is
        /// required; otherwise Where is left as it was and that token stays current for the caller.
        /// After the criteria, one more token is consumed.
        /// </summary>
        public void ParseWhere(SqlTokenizer tokenizer, bool required) {
            Token token = tokenizer.NextToken();
            if (token.IsEmpty()) {
                this.Where = null;
            } else if (!token.Equals("WHERE")) {
                if (required) {
                    throw tokenizer.CreateMalformedException("Expected WHERE but found: " + tokenizer.CurrentToken());
                }
            } else {
                this.Where = this.ParseCriteria(tokenizer);
                tokenizer.NextToken();
            }
        }
        /// <summary>
        /// Operator-precedence parsing with two stacks, using peeked tokens. A non-logical token
        /// starts a comparison, but when the previous item was already an operand it ends the
        /// criteria instead. Example: "a = 1 AND b &gt; 2 ORDER" pushes a = 1, pushes AND, pushes b
        /// &gt; 2, stops at ORDER, and then the drain loop combines them into (a = 1 AND b &gt; 2).
        /// </summary>
        protected internal SqlNode ParseCriteria(SqlTokenizer tokenizer) {
            CriteriaStack<SqlNode> operands = new CriteriaStack<SqlNode>();
            CriteriaStack<LogicalOperator> operators = new CriteriaStack<LogicalOperator>();
            bool lastWasOperand = false;
            int depth = 0;
            while (true) {
                Token token = tokenizer.PeekToken();
                if (token.IsEmpty()) {
                    break;
                }
                LogicalOperator op = this.ToLogicalOperator(token.text);
                if (op == LogicalOperator.None) {
                    if (lastWasOperand) {
                        break;
                    }
                    operands.Push(this.ParseComparison(tokenizer));
                    lastWasOperand = true;
                } else {
                    lastWasOperand = false;
                    tokenizer.NextToken();
                    // Parentheses and NOT are pushed without combining anything. NOT takes effect
                    // when CombineCriteria pops it, or right after a top-level group closes.
                    if (op == LogicalOperator.OpenParen) {
                        depth++;
                        operators.Push(op);
                    } else if (op == LogicalOperator.Not) {
                        operators.Push(op);
                    } else if (op == LogicalOperator.CloseParen) {
                        depth--;
                        bool matched = false;
                        while (operators.Count() > 0) {
                            LogicalOperator top = operators.Pop();
                            if (top == LogicalOperator.OpenParen) {
                                matched = true;
                                break;
                            }
                            this.CombineCriteria(operands, top);
                        }
                        if (!matched) {
                            throw tokenizer.CreateMalformedException("Found ')' with no matching '('.");
                        }
                        // At top level, a pending NOT in front of the group negates the group's
                        // result in place. Unless AND, OR or an operator follows, the closing
                        // parenthesis ends the criteria.
                        if (depth == 0) {
                            if (operators.Count() > 0 && operators.Peek() == LogicalOperator.Not) {
                                operators.Pop();
                                this.NegateCriteria(operands.Peek());
                            }
                            token = tokenizer.PeekToken();
                            if (!(token.Equals("AND") || token.Equals("OR") || token.kind == TokenKind.Operator)) {
                                break;
                            }
                        }
                    } else {
                        // Precedence comes from the numeric order of the LogicalOperator values.
                        // Stacked operators are combined while the incoming operator's value is
                        // greater than the value on top.
                        while (operators.Count() > 0) {
                            LogicalOperator top = operators.Peek();
                            if ((int) op <= (int) top) {
                                break;
                            }
                            operators.Pop();
                            this.CombineCriteria(operands, top);
                        }
                        operators.Push(op);
                    }
                }
            }
            // Whatever remains is combined; an unclosed "(" found here throws.
            while (operators.Count() > 0) {
                LogicalOperator top = operators.Pop();
                if (top == LogicalOperator.CloseParen || top == LogicalOperator.OpenParen) {
                    throw tokenizer.CreateMalformedException("Found '(' with no matching ')'.");
                }
                this.CombineCriteria(operands, top);
            }
            return operands.Pop();
        }
        /// <summary>
        /// Applies De Morgan's rules in place. AND and OR swap, both children are negated, and each
        /// comparison gets its complementary operator. Example: (a &lt; 5 AND b IS NULL) becomes (a
        /// &gt;= 5 OR b IS NOT NULL). "==" and "&lt;&gt;" are accepted but come out as "!=" and
        /// "=". LIKE, NOT LIKE and any other operator throw.
        /// </summary>
        protected internal void NegateCriteria(SqlNode node) {
            if (node is LogicalCriterion) {
                LogicalCriterion logical = (LogicalCriterion) node;
                switch(logical.Operator) {
                    case LogicalOperator.And :
                    logical.Operator = LogicalOperator.Or;
                    this.NegateCriteria(logical.Left);
                    this.NegateCriteria(logical.Right);
                    break;
                    case LogicalOperator.Or :
                    logical.Operator = LogicalOperator.And;
                    this.NegateCriteria(logical.Left);
                    this.NegateCriteria(logical.Right);
                    break;
                }
            } else {
                ComparisonCriterion comparison = (ComparisonCriterion) node;
                if (comparison.Operator.Equals("=") || comparison.Operator.Equals("==")) {
                    comparison.Operator = "!=";
                } else if (comparison.Operator.Equals("!=") || comparison.Operator.Equals("<>")) {
                    comparison.Operator = "=";
                } else if (comparison.Operator.Equals("<")) {
                    comparison.Operator = ">=";
                } else if (comparison.Operator.Equals(">")) {
                    comparison.Operator = "<=";
                } else if (comparison.Operator.Equals(">=")) {
                    comparison.Operator = "<";
                } else if (comparison.Operator.Equals("<=")) {
                    comparison.Operator = ">";
                } else if (comparison.Operator.Equals("IS")) {
                    comparison.Operator = "IS NOT";
                } else if (comparison.Operator.Equals("IS NOT")) {
                    comparison.Operator = "IS";
                } else {
                    throw new System.Exception("Unable to negate the operator " + comparison.Operator);
                }
            }
        }
        /// <summary>
        /// NOT negates the top operand without popping it. A binary operator pops right before
        /// left, so the operand parsed earlier stays on the left.
        /// </summary>
        protected internal void CombineCriteria(CriteriaStack<SqlNode> operands, LogicalOperator op) {
            if (op == LogicalOperator.Not) {
                this.NegateCriteria(operands.Peek());
            } else {
                SqlNode right = operands.Pop();
                SqlNode left = operands.Pop();
                LogicalCriterion combined = new LogicalCriterion(op, left, right);
                operands.Push(combined);
            }
        }
        /// <summary>
        /// AND, OR and NOT match in any case, while parentheses match exactly. Everything else is
        /// None, meaning it belongs to a comparison.
        /// </summary>
        protected internal LogicalOperator ToLogicalOperator(string text) {
            if (StringUtil.EqualsIgnoreCase(text, "and")) {
                return LogicalOperator.And;
            }
            if (StringUtil.EqualsIgnoreCase(text, "not")) {
                return LogicalOperator.Not;
            }
            if (StringUtil.EqualsIgnoreCase(text, "or")) {
                return LogicalOperator.Or;
            }
            if (text.Equals("(")) {
                return LogicalOperator.OpenParen;
            }
            if (text.Equals(")")) {
                return LogicalOperator.CloseParen;
            }
            return LogicalOperator.None;
        }
        protected internal SqlNode ParseComparison(SqlTokenizer tokenizer) {
            ResultColumn[] parsed = new ResultColumn[1];
            Token left = this.ParseColumnExpression(tokenizer, false, this.defaultQualifier, parsed);
            Token op = tokenizer.NextToken();
            Token next;
            if (StringUtil.EqualsIgnoreCase("IS", op.text)) {
                next = tokenizer.PeekToken();
                if (StringUtil.EqualsIgnoreCase("NOT", next.text)) {
                    tokenizer.NextToken();
                    op = new Token("IS NOT", TokenKind.Operator);
                }
            }
            if (StringUtil.EqualsIgnoreCase("NOT", op.text)) {
                next = tokenizer.PeekToken();
                if (StringUtil.EqualsIgnoreCase("LIKE", next.text)) {
                    tokenizer.NextToken();
                    op = new Token("NOT LIKE", TokenKind.Operator);
                }
            }
            Token right = tokenizer.NextToken();
            if (left.IsEmpty() || op.IsEmpty() || right.IsEmpty()) {
                throw tokenizer.CreateMalformedException("Unexpected end of statement found while parsing criteria.");
            }
            if (right.Equals(Token.Placeholder)) {
                int index = this.NextParameterIndex++;
                right = new Token("@" + index, TokenKind.Identifier);
            }
            return new ComparisonCriterion(left, op.text.ToUpper(), right);
        }
    }
    public partial class QueryStatement {
        /// <summary>
        /// The last known statement text; GetText refreshes it from core when one exists.
        /// </summary>
        private string text;
        private SelectCore core;
        public SelectCore Statement;
        /// <summary>
        /// Null unless the parsed statement is a SelectQuery.
        /// </summary>
        public SelectQuery AsSelectStatement() {
            return core as SelectQuery;
        }
        private QueryStatement(string text, SelectCore core) {
            this.core = core;
            this.text = text;
            this.Statement = core;
        }
        /// <summary>
        /// A statement with no parsed model, so GetText returns this text as given.
        /// </summary>
        public static QueryStatement CreateRaw(string text) {
            return new QueryStatement(text, null);
        }
        public static QueryStatement FromStatement(SelectCore core) {
            return new QueryStatement(core.ToStatementText(), core);
        }
        public static QueryStatement Parse(string sql) {
            SqlTokenizer tokenizer = new SqlTokenizer(sql);
            QueryStatement result = QueryStatement.ParseStatement(tokenizer);
            if (result == null) {
                throw tokenizer.CreateMalformedException("Empty statement.");
            }
            return result;
        }
        /// <summary>
        /// MarkTokenStart comes before the keyword is read so that StatementText covers the whole
        /// statement. The constructor chosen by the keyword consumes the rest. Only SELECT, INSERT,
        /// UPDATE and DELETE go through name qualification. An empty keyword returns null, which
        /// Parse reports as an empty statement.
        /// </summary>
        private static QueryStatement ParseStatement(SqlTokenizer tokenizer) {
            SelectCore core = null;
            tokenizer.MarkTokenStart();
            Token keyword = tokenizer.ExpectIdentifier();
            if (keyword.IsEmpty()) {
                return null;
            }
            if (keyword.Equals("SELECT")) {
                core = new SelectQuery(tokenizer);
            } else if (keyword.Equals("DELETE")) {
                core = new DeleteQuery(tokenizer);
            } else if (keyword.Equals("INSERT")) {
                core = new InsertQuery(tokenizer);
            } else if (keyword.Equals("UPDATE")) {
                core = new UpdateQuery(tokenizer);
            } else if (keyword.Equals("CACHE")) {
                core = new CacheQuery(tokenizer);
            } else if (keyword.Equals("METAQUERY")) {
                core = new MetaQuery(tokenizer);
            } else if (keyword.Equals("MEMORYQUERY")) {
                core = new MemoryQuery(tokenizer);
            } else if (keyword.Equals("LOADMEMORYQUERY")) {
                core = new LoadMemoryQuery(tokenizer);
            } else {
                throw tokenizer.CreateMalformedException("Unrecognized keyword: " + keyword.text);
            }
            if (core is SelectQuery || core is InsertQuery || core is UpdateQuery || core is DeleteQuery) {
                QueryStatement.QualifyNames(core);
            }
            return new QueryStatement(tokenizer.StatementText(), core);
        }
        /// <summary>
        /// Table names lose their prefixes, and column references keep a "table." prefix only when
        /// it names the main table, a joined table or a table's alias (in a select with joins).
        /// </summary>
        public static void QualifyNames(SelectCore core) {
            // Table names are stripped first because IsKnownTable compares column prefixes against
            // these stripped names. Example: with Tables non-empty and TableAlias "db.orders", a
            // value "db.orders.total" keeps "orders.total", while "x.total" becomes "total".
            core.TableAlias = QueryStatement.StripTablePrefix(core.TableAlias);
            if (core.Tables != null) {
                foreach (TableAlias table in core.Tables) {
                    table.Name = QueryStatement.StripTablePrefix(table.Name);
                }
            }
            foreach (ResultColumn column in core.Columns) {
                column.name = QueryStatement.QualifyName(column.name, core);
            }
            core.TableAlias = QueryStatement.StripTablePrefix(core.TableAlias);
            if (core.Values != null) {
                foreach (Token value in core.Values) {
                    value.text = QueryStatement.QualifyName(value.text, core);
                }
            }
            if (core.OrderByItems != null) {
                foreach (NamedSource item in core.OrderByItems) {
                    item.name = QueryStatement.QualifyName(item.name, core);
                }
            }
            if (core.Where != null) {
                QueryStatement.QualifyCriteria(core.Where, core);
            }
        }
        /// <summary>
        /// Walks the criteria tree and rewrites only the left token of each comparison; right-hand
        /// tokens are never changed. Every non-logical node must be a ComparisonCriterion.
        /// </summary>
        public static void QualifyCriteria(SqlNode node, SelectCore core) {
            if (node is LogicalCriterion) {
                LogicalCriterion logical = (LogicalCriterion) node;
                QueryStatement.QualifyCriteria(logical.Left, core);
                QueryStatement.QualifyCriteria(logical.Right, core);
            } else {
                ComparisonCriterion comparison = (ComparisonCriterion) node;
                comparison.Left.text = QueryStatement.QualifyName(comparison.Left.text, core);
            }
        }
        /// <summary>
        /// Keeps the text after the last dot: "db.orders" gives "orders" and "a.b.c" gives "c"; a
        /// name without a dot is returned unchanged.
        /// </summary>
        public static string StripTablePrefix(string name) {
            int index = name.LastIndexOf('.');
            if (index != -1) {
                name = StringUtil.Substring(name, index + 1);
            }
            return name;
        }
        /// <summary>
        /// Keeps at most one prefix, the segment right before the last, and only when the statement
        /// lists tables and that segment is a known table. Example: "db.orders.total" becomes
        /// "orders.total" if orders is known, otherwise "total".
        /// </summary>
        private static string QualifyName(string name, SelectCore core) {
            string[] parts = name.Split(new char[] { '.' });
            string result = "";
            if (parts.Length > 0) {
                if (1 < parts.Length && core.Tables.Count() > 0 && QueryStatement.IsKnownTable(parts[parts.Length - 2], core)) {
                    result = parts[parts.Length - 2] + ".";
                }
                result += parts[parts.Length - 1];
            } else {
                result = name;
            }
            return result;
        }
        private static bool IsKnownTable(string name, SelectCore core) {
            bool found = false;
            // Table matching here is case-insensitive; an alias must match exactly.
            if (name.ToLower().Equals(core.TableAlias.ToLower()) || core.Properties.ContainsValue(name)) {
                found = true;
            } else {
                foreach (TableAlias table in core.Tables) {
                    if (name.ToLower().Equals(table.Name.ToLower())) {
                        found = true;
                    }
                }
            }
            return found;
        }
        /// <summary>
        /// When a model exists, the text is rebuilt from it on every call and cached, so changes to
        /// the model show up in the returned text.
        /// </summary>
        public string GetText() {
            if (this.core != null) {
                this.text = this.core.ToStatementText();
            }
            return this.text;
        }
        /// <summary>
        /// Separates statements with "; " and adds nothing after the last; an empty array gives an
        /// empty string.
        /// </summary>
        public static string JoinStatements(QueryStatement[] statements) {
            StringBuilder builder = new StringBuilder();
            bool first = true;
            foreach (QueryStatement statement in statements) {
                if (first == false) {
                    builder.Append("; ");
                }
                builder.Append(statement.GetText());
                first = false;
            }
            return builder.ToString();
        }
    }
}
