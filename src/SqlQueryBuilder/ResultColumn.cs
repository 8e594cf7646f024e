/*
 * Describes result columns and renders function calls as SQL text. ResultColumn holds a qualifier,
 * name, alias, source token and kind, and each shorter constructor chains to the four-argument one
 * with empty strings and Token.Empty as defaults. FunctionCall adds an argument list whose entries
 * may be nested FunctionCall objects, plain ResultColumn objects or Token objects. ToSql writes
 * these recursively into call syntax. BuildFlatName joins the call name with its column and
 * nested-call arguments by underscores, then keeps only ASCII letters and digits and collapses
 * every other run of characters into one underscore.
 */
namespace SqlQueryBuilder
{
    /// <summary>
    /// A column of the query result
    /// </summary>
    public partial class ResultColumn
    {
        public string qualifier;
        public string name;
        public string alias;
        public Token token;
        /// <summary>
        /// The four-argument constructor also sets this to Column, so any other kind must be
        /// assigned after construction.
        /// </summary>
        public ColumnKind kind = ColumnKind.Column;

        public ResultColumn(string name) : this(name, "")
        {
        }

        public ResultColumn(string name, string alias) : this(name, alias, Token.Empty)
        {
        }

        public ResultColumn(string name, string alias, Token token) : this("", name, alias, token)
        {
        }

        public ResultColumn(string qualifier, string name, string alias, Token token)
        {
            kind = ColumnKind.Column;
            this.qualifier = qualifier;
            this.name = name;
            this.alias = alias;
            this.token = token;
        }

        /// <summary>
        /// The copy holds the same Token object as the original.
        /// </summary>
        public virtual ResultColumn Clone()
        {
            var copy = new ResultColumn(qualifier, name, alias, token);
            // Needed because the constructor resets kind to Column; without it the copy of a
            // column with another kind would come back as Column.
            copy.kind = kind;
            return copy;
        }
    }

    /// <summary>
    /// A function call with its arguments
    /// </summary>
    public partial class FunctionCall : ResultColumn
    {
        public ValueList arguments = new ValueList();
        /// <summary>
        /// Reused by every ToSql call on this instance and emptied at the start of each call.
        /// Nested calls render into their own instance's buffer, so the outer text is not
        /// disturbed.
        /// </summary>
        private TextBuffer buffer = new TextBuffer();

        public FunctionCall(string name) : base(name)
        {
            kind = ColumnKind.Function;
        }

        public override ResultColumn Clone()
        {
            var copy = new FunctionCall("");
            copy.qualifier = qualifier;
            copy.name = name;
            copy.alias = alias;
            copy.token = token;
            // The copy gets a new ValueList object built from the original, so adding or removing
            // arguments on one call does not change the other's list.
            copy.arguments = new ValueList(arguments);
            copy.kind = ColumnKind.Function;
            return copy;
        }

        public string ToSql()
        {
            buffer.Truncate(0);
            buffer.Append(name);
            buffer.Append("(");
            // A comma goes before every argument but the first, so arguments a and 'x' give
            // "f(a,'x')".
            for (int index = 0; index < arguments.Size(); index++)
            {
                if (index > 0)
                {
                    buffer.Append(",");
                }
                object argument = arguments.GetAt(index);
                // FunctionCall is tested before ResultColumn because every FunctionCall is also a
                // ResultColumn; in the other order a nested call would be written as its bare
                // name.
                var call = argument as FunctionCall;
                if (call != null)
                {
                    buffer.Append(call.ToSql());
                }
                else if (argument is ResultColumn)
                {
                    // Only the name is written; the qualifier and alias of a column argument do
                    // not appear in the call text.
                    buffer.Append(((ResultColumn)argument).name);
                }
                else
                {
                    // Any argument that is neither kind of column is cast to Token, so an entry of
                    // another type makes this cast throw InvalidCastException.
                    var argumentToken = (Token)argument;
                    if (argumentToken.kind == TokenKind.StringLiteral)
                    {
                        // String literals are placed between single quotes exactly as their text
                        // stands. Quoted identifiers get double quotes, and all other tokens are
                        // written bare.
                        buffer.Append("'" + argumentToken.text + "'");
                    }
                    else if (argumentToken.isQuoted)
                    {
                        buffer.Append("\"" + argumentToken.text + "\"");
                    }
                    else
                    {
                        buffer.Append(argumentToken.text);
                    }
                }
            }
            buffer.Append(")");
            return buffer.ToText();
        }

        /// <summary>
        /// Token arguments are skipped. For example, f(g(x), 'lit', y) gives "f_g_x_y". A nested
        /// call's part is already reduced, and reducing it a second time leaves it unchanged.
        /// </summary>
        public static string BuildFlatName(FunctionCall call)
        {
            var flatName = new TextBuffer();
            flatName.Append(call.name);
            for (int index = 0; index < call.arguments.Size(); index++)
            {
                object argument = call.arguments.GetAt(index);
                if (argument is FunctionCall)
                {
                    flatName.Append("_" + BuildFlatName((FunctionCall)argument));
                }
                else if (argument is ResultColumn)
                {
                    flatName.Append("_" + ((ResultColumn)argument).name);
                }
            }
            return ToSafeName(flatName.ToText());
        }

        private static string ToSafeName(string value)
        {
            // Null and empty input are returned as they came.
            if (value == null || value.Length == 0)
            {
                return value;
            }
            var safeName = new TextBuffer();
            foreach (char ch in value)
            {
                // Only ASCII letters and digits pass through, so accented letters, dots, spaces
                // and existing underscores all count as separators.
                bool isPlain = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9');
                if (isPlain)
                {
                    safeName.Append(ch);
                }
                else if (safeName.Length() <= 0 || safeName.CharAt(safeName.Length() - 1) != '_')
                {
                    safeName.Append("_");
                }
            }
            return safeName.ToText();
        }
    }
}
