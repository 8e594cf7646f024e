/*
 * Represents one token as a kind, its text and a quoted flag, with shared Empty, Null and
 * Placeholder instances. Equality against another Token ignores case in the text but requires the
 * same kind. Against a string it compares the text alone. IsEmpty, IsPlaceholder and ToValue are
 * built on that equality.
 */
namespace SqlQueryBuilder
{
    /// <summary>
    /// A single token read from SQL source text
    /// </summary>
    public partial class Token
    {
        public TokenKind kind;
        public string text;
        public bool isQuoted;

        /// <summary>
        /// The tokenizer compares against this instance with ReferenceEquals, so its identity
        /// matters as well as its value.
        /// </summary>
        public static Token Empty = new Token("", TokenKind.Identifier);
        public static Token Null = new Token("NULL", TokenKind.Null);
        public static Token Placeholder = new Token("?", TokenKind.Identifier);

        public Token(string text, TokenKind kind) : this(text, false, kind)
        {
        }

        public Token(string text, bool isQuoted, TokenKind kind)
        {
            this.kind = kind;
            this.text = text;
            this.isQuoted = isQuoted;
        }

        public bool IsEmpty()
        {
            // Any Identifier token with empty text counts as empty, including a quoted "[]".
            return Equals(Empty);
        }

        public override string ToString()
        {
            return text;
        }

        public bool MatchesIdentifier(string value)
        {
            if (kind != TokenKind.Identifier)
            {
                return false;
            }
            // Quoted tokens never match, so a quoted word can't be taken for a keyword or
            // operator.
            if (isQuoted)
            {
                return false;
            }
            return StringUtil.EqualsIgnoreCase(text, value);
        }

        public bool MatchesOperator(string value)
        {
            if (kind != TokenKind.Operator)
            {
                return false;
            }
            if (isQuoted)
            {
                return false;
            }
            return StringUtil.EqualsIgnoreCase(text, value);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Token;
            if (other != null)
            {
                // Both sides of & are evaluated; a token equals another only if the texts match
                // ignoring case and the kinds are the same.
                return StringUtil.EqualsIgnoreCase(text, other.text) & other.kind == kind;
            }
            var value = obj as string;
            if (value != null)
            {
                // Kind is ignored for strings, so an Identifier "select" equals "SELECT".
                return StringUtil.EqualsIgnoreCase(text, value);
            }
            return false;
        }

        public bool IsPlaceholder()
        {
            // True for the "?" placeholder or any identifier whose text starts with "@", such as
            // "@id".
            return Equals(Placeholder) || kind == TokenKind.Identifier & text.StartsWith("@");
        }

        public object ToValue()
        {
            // Any Null-kind token with text "null" in any case yields null. Booleans become bool,
            // and every other token, numbers included, returns its text string.
            if (Equals(Null))
            {
                return null;
            }
            if (kind == TokenKind.Boolean)
            {
                if (text == null)
                {
                    return false;
                }
                return StringUtil.EqualsIgnoreCase("true", text.Trim());
            }
            return text;
        }
    }
}
