/*
 * Splits SQL text into tokens one at a time, reading characters at a shared position. NextToken
 * skips whitespace and chooses a reader from the first character: placeholder, an optional
 * fixed-operator match, identifier, string literal, number, operator, statement end or block
 * comment. Each reader advances the position and may step back one character so that a delimiter
 * is left for the next call. PeekToken saves and restores the position and current token around a
 * NextToken call. MarkTokenStart and StatementText mark out the current statement's text, and the
 * Expect methods throw through CreateMalformedException when the next token is not the required
 * one.
 */
using System;
using System.Text;

namespace SqlQueryBuilder
{
    /// <summary>
    /// Represents a lexical SQL parsing tool that returns a string of tokens given an input string from SQL source code
    /// </summary>
    public partial class SqlTokenizer
    {
        /// <summary>
        /// Each entry is tried in list order and the first match wins, so "&gt;=" and "&lt;=" are
        /// listed before "&gt;" and "&lt;" to be matched whole.
        /// </summary>
        private static string[] operators = new string[] { "==", ">=", "<=", "!=", "+", "-", "*", "/", ">", "<" };

        private string text;

        // Current position in the text
        private int position;

        // Current token
        private Token currentToken;

        // Whether the last token read was quoted
        private bool lastTokenQuoted;

        // Position within the text where the current statement begins
        private int tokenStart;

        /// <summary>
        /// When true, NextToken tries the operator list first and identifiers and numbers stop
        /// before an operator. With it, "a+1" gives a, +, 1 and "a-b" gives a, -, b. Without it,
        /// "a-b" is one identifier and "a+1" fails at "+".
        /// </summary>
        internal bool splitOperators;

        public SqlTokenizer(string text)
        {
            this.text = text;
            position = 0;
            tokenStart = 0;
            currentToken = Token.Empty;
        }

        public string NextTokenText()
        {
            return NextToken().text;
        }

        public Token CurrentToken()
        {
            return currentToken;
        }

        public string StatementText()
        {
            // The result covers tokenStart up to the current position, trimmed at both ends of
            // spaces, tabs, CR, LF and ';', so " SELECT 1;" yields "SELECT 1".
            int end = position;
            if (end > text.Length)
            {
                end--;
            }
            return StringUtil.Substring(text, tokenStart, end).Trim(' ', '\t', '\r', '\n', ';');
        }

        public void MarkTokenStart()
        {
            // Skipping whitespace first keeps leading blanks out of the statement start.
            SkipWhitespace();
            tokenStart = position;
        }

        public Token ExpectIdentifier()
        {
            Token token = NextToken();
            // Reaching the end returns the empty token without an error, so callers must test
            // IsEmpty themselves. Null and boolean words fail here because their kinds differ.
            if (!token.IsEmpty() && token.kind != TokenKind.Identifier)
            {
                throw CreateMalformedException("Expecting identifier but found " + token.kind + " with value \"" + token.text + "\" instead.");
            }
            return token;
        }

        public void ExpectKeyword(string keyword)
        {
            Token token = NextToken();
            if (token.IsEmpty())
            {
                throw CreateMalformedException("Expected \"" + keyword + "\" but found end of statement instead.");
            }
            // The match ignores case, and a quoted identifier such as [select] never matches a
            // keyword.
            if (!token.MatchesIdentifier(keyword))
            {
                throw CreateMalformedException("Expecting identifier \"" + keyword + "\" but found " + token.kind + " with value \"" + token.text + "\" instead.");
            }
        }

        /// <summary>
        /// Reads the next token from the input string
        /// </summary>
        public Token NextToken()
        {
            SkipWhitespace();
            if (IsAtEnd())
            {
                currentToken = Token.Empty;
                lastTokenQuoted = false;
                return Token.Empty;
            }

            char ch = PeekChar();
            // Cleared before dispatch so that a branch which reads nothing leaves the empty token.
            currentToken = Token.Empty;
            lastTokenQuoted = false;
            // '?' is tested before everything else and always becomes the shared placeholder
            // token.
            if (ch == '?')
            {
                ReadChar();
                currentToken = Token.Placeholder;
            }
            else if (splitOperators && !ReferenceEquals(currentToken = MatchOperator(), Token.Empty))
            {
                return currentToken;
            }
            else if (IsIdentifierStart(ch))
            {
                currentToken = ReadIdentifier();
            }
            else if (IsStringStart(ch))
            {
                currentToken = ReadStringLiteral();
            }
            else if (char.IsDigit(ch) || ch == '-')
            {
                currentToken = ReadNumber();
            }
            else if (IsOperatorChar(ch))
            {
                currentToken = ReadOperator();
            }
            else if (ch == ';')
            {
                ReadChar();
                currentToken = Token.Empty;
            }
            else if (ch == '/' && PeekSecondChar() == '*')
            {
                ReadChar();
                ReadChar();
                currentToken = ReadComment();
            }
            else
            {
                // CreateMalformedException throws the exception itself.
                throw CreateMalformedException("Unknown token " + ch + " encountered during parsing at position " + position);
            }
            return currentToken;
        }

        /// <summary>
        /// Returns the next token without consuming any input
        /// </summary>
        public Token PeekToken()
        {
            // Only position and currentToken are saved and restored, so peeking consumes no input.
            int savedPosition = position;
            Token savedToken = currentToken;
            Token token = NextToken();
            position = savedPosition;
            currentToken = savedToken;
            return token;
        }

        private Token MatchOperator()
        {
            Token token = OperatorAt(position);
            // A miss returns the shared Token.Empty instance, which makes the reference check
            // reliable; every match is a new Token object.
            if (ReferenceEquals(token, Token.Empty))
            {
                return Token.Empty;
            }
            currentToken = token;
            position += token.text.Length;
            return currentToken;
        }

        private Token OperatorAt(int index)
        {
            foreach (string op in operators)
            {
                // The bounds check makes an index at or past the end return Token.Empty.
                if (index < text.Length && StringUtil.Substring(text, index).StartsWith(op))
                {
                    return new Token(op, TokenKind.Operator);
                }
            }
            return Token.Empty;
        }

        /// <summary>
        /// Identifiers are bracketed, and numbers, booleans and null are written raw. Every other
        /// kind is single-quoted with backslash and quote prefixed by a backslash, so it's becomes
        /// 'it\'s'.
        /// </summary>
        internal static string FormatToken(Token token)
        {
            string result;
            switch (token.kind)
            {
                case TokenKind.Identifier:
                    result = QuoteIdentifier(token.text);
                    break;
                case TokenKind.Number:
                case TokenKind.Boolean:
                case TokenKind.Null:
                    result = token.text;
                    break;
                default:
                    var builder = new StringBuilder("'");
                    foreach (char ch in token.text)
                    {
                        if (ch == '\\' || ch == '\'')
                        {
                            builder.Append('\\');
                        }
                        builder.Append(ch);
                    }
                    builder.Append("'");
                    result = builder.ToString();
                    break;
            }
            return result;
        }

        internal static string QuoteIdentifier(string name)
        {
            // Surrounding whitespace is trimmed and a lone "*" is left bare, so " name " becomes
            // "[name]", while a dotted "t.c" becomes the single bracketed name "[t.c]".
            string trimmed = name.Trim();
            if (trimmed != "*")
            {
                return "[" + trimmed + "]";
            }
            return trimmed;
        }

        private void SkipWhitespace()
        {
            while (!IsAtEnd())
            {
                // Reads one character and steps back on the first non-whitespace, leaving the
                // position on it.
                char ch = ReadChar();
                if (!char.IsWhiteSpace(ch))
                {
                    Unread();
                    break;
                }
            }
        }

        private Token ReadIdentifier()
        {
            char ch = PeekChar();
            bool isDelimited = false;
            Token token;
            // Bracketed, double-quoted and backtick names are marked as quoted; a lone '*' is an
            // unquoted one-character identifier.
            if (ch == '[')
            {
                token = new Token(ReadDelimited(), true, TokenKind.Identifier);
                isDelimited = true;
            }
            else if (ch == '"')
            {
                token = new Token(ReadDoubleQuoted(), true, TokenKind.Identifier);
                isDelimited = true;
            }
            else if (ch == '`')
            {
                token = new Token(ReadBacktickQuoted(), true, TokenKind.Identifier);
                isDelimited = true;
            }
            else if (ch == '*')
            {
                token = new Token(ReadChar().ToString(), TokenKind.Identifier);
                isDelimited = true;
            }
            else
            {
                var builder = new StringBuilder();
                while (!IsAtEnd())
                {
                    ch = ReadChar();
                    if (char.IsWhiteSpace(ch))
                    {
                        Unread();
                        break;
                    }
                    // A dot reads the rest by recursion and ends the word, so "t.col" is one
                    // identifier. For "t.[col]" the brackets are dropped and the quoted flag is
                    // lost.
                    if (ch == '.')
                    {
                        string rest = ReadIdentifier().text;
                        builder.Append(ch);
                        if (rest.Length > 0)
                        {
                            builder.Append(rest);
                        }
                        break;
                    }
                    if (IsIdentifierBreak(ch))
                    {
                        Unread();
                        break;
                    }
                    builder.Append(ch);
                }

                string word = builder.ToString();
                // These words are matched ignoring case. "NULL" becomes the shared Null token, and
                // "TRUE" becomes a Boolean token with text "true".
                if (StringUtil.EqualsIgnoreCase(word, "null"))
                {
                    token = Token.Null;
                }
                else if (StringUtil.EqualsIgnoreCase(word, "true") || StringUtil.EqualsIgnoreCase(word, "false"))
                {
                    token = new Token(word.ToLower(), TokenKind.Boolean);
                }
                else
                {
                    token = new Token(word, TokenKind.Identifier);
                }
            }

            // Identifier-start characters directly after a delimited name are appended. For
            // example, "[a].[b]" reads "a", then ".b", and gives the single unquoted identifier
            // "a.b".
            while (isDelimited && !IsAtEnd() && IsIdentifierStart(PeekChar()) && token.kind == TokenKind.Identifier)
            {
                Token next = ReadIdentifier();
                token = new Token(token.text + next.text, TokenKind.Identifier);
            }
            return token;
        }

        private Token ReadStringLiteral()
        {
            char ch = PeekChar();
            if (ch == '\'' || ch == '"')
            {
                return new Token(ReadDelimited(), TokenKind.StringLiteral);
            }

            // An unquoted literal starting with '#' or a letter runs until whitespace, which is
            // consumed, or a break character, which is pushed back. For example, "#a1 x" reads
            // "#a1".
            var builder = new StringBuilder();
            while (!IsAtEnd())
            {
                ch = ReadChar();
                if (char.IsWhiteSpace(ch))
                {
                    break;
                }
                if (IsWordBreak(ch))
                {
                    Unread();
                    break;
                }
                builder.Append(ch);
            }
            return builder.Length > 0 ? new Token(builder.ToString(), TokenKind.StringLiteral) : Token.Empty;
        }

        private Token ReadNumber()
        {
            Token token = Token.Empty;
            var builder = new StringBuilder();
            while (!IsAtEnd())
            {
                char ch = ReadChar();
                // These characters are pushed back so that list separators, closing parentheses,
                // "=" and the statement's closing ";" become their own tokens.
                if (ch == ',' || ch == ')' || ch == '=' || ch == ';')
                {
                    Unread();
                    break;
                }
                if (char.IsWhiteSpace(ch))
                {
                    break;
                }
                builder.Append(ch);
                // PeekToken consumes nothing, so "1+2" stops after "1" and leaves "+" for the next
                // call.
                if (splitOperators && PeekToken().kind == TokenKind.Operator)
                {
                    break;
                }
            }
            if (builder.Length > 0)
            {
                // Only the text is kept. If ValueConverter.ParseDoubleOrDefault throws, the same
                // text is returned as a string literal instead of a number.
                try
                {
                    ValueConverter.ParseDoubleOrDefault(builder.ToString(), 0d);
                    token = new Token(builder.ToString(), TokenKind.Number);
                }
                catch (Exception)
                {
                    token = new Token(builder.ToString(), TokenKind.StringLiteral);
                }
            }
            return token;
        }

        private Token ReadComment()
        {
            Token token = Token.Empty;
            var builder = new StringBuilder();
            while (!IsAtEnd())
            {
                char ch = ReadChar();
                if (ch == '*' && PeekChar() == '/')
                {
                    ReadChar();
                    break;
                }
                builder.Append(ch);
            }
            if (builder.Length > 0)
            {
                token = new Token(builder.ToString(), TokenKind.Comment);
            }
            return token;
        }

        private Token ReadOperator()
        {
            if (IsAtEnd())
            {
                return Token.Empty;
            }
            char first = ReadChar();
            // Only these first characters can start a two-character operator. The pairs kept are
            // !=, <>, <=, >= and ==; any other second character is pushed back, so "<(" gives "<".
            bool mayCombine = first == '!' || first == '<' || first == '>' || first == '=';
            if (mayCombine && !IsAtEnd())
            {
                char second = ReadChar();
                if ((first == '!' && second == '=') ||
                    (first == '<' && second == '>') ||
                    (first == '<' && second == '=') ||
                    (first == '>' && second == '=') ||
                    (first == '=' && second == '='))
                {
                    return new Token(first.ToString() + second, TokenKind.Operator);
                }
                Unread();
            }
            return new Token(first.ToString(), TokenKind.Operator);
        }

        private string ReadDoubleQuoted()
        {
            // Consumes the opening quote before reading up to its match.
            ReadChar();
            lastTokenQuoted = true;
            return ReadUntilClosing('"');
        }

        private string ReadBacktickQuoted()
        {
            ReadChar();
            lastTokenQuoted = true;
            return ReadUntilClosing('`');
        }

        private string ReadDelimited()
        {
            char ch = ReadChar();
            // '[' closes with ']', and a double or single quote closes with the same character.
            char closing = ']';
            if (ch == '"' || ch == '\'')
            {
                closing = ch;
            }
            lastTokenQuoted = true;
            return ReadUntilClosing(closing);
        }

        private string ReadUntilClosing(char closing)
        {
            var builder = new StringBuilder();
            // Records where the opening character sits, for the error message.
            int start = position - 1;
            bool closed = false;
            bool escaped = false;
            bool doubledQuote = false;
            while (!IsAtEnd())
            {
                char ch = ReadChar();
                if (escaped)
                {
                    builder.Append(ch);
                    escaped = false;
                }
                else if (ch == closing)
                {
                    // Doubled single quotes are unescaped by toggling doubledQuote. For 'it''s',
                    // the first inner quote sets the flag and is dropped, the second appends one
                    // quote, and the text becomes "it's".
                    if (closing == '\'' && !IsAtEnd() && (PeekChar() == '\'' || doubledQuote))
                    {
                        if (doubledQuote)
                        {
                            builder.Append(ch);
                        }
                        doubledQuote = !doubledQuote;
                        continue;
                    }
                    closed = true;
                    break;
                }
                else if (ch == '\\')
                {
                    // A backslash is dropped and the next character is kept literally, whatever
                    // the delimiter.
                    escaped = true;
                }
                else
                {
                    builder.Append(ch);
                }
            }
            if (!closed)
            {
                throw CreateMalformedException("Could not find expected closing quote character " + closing + " matching the one found at position " + start);
            }
            return builder.ToString();
        }

        private char PeekChar()
        {
            // No bounds check; callers test IsAtEnd first.
            return text[position];
        }

        private bool IsWordBreak(char ch)
        {
            if (char.IsLetterOrDigit(ch))
            {
                return false;
            }
            // Letters, digits, '#' and quote characters continue a word; anything else ends it.
            return !IsStringStart(ch);
        }

        private bool IsIdentifierBreak(char ch)
        {
            if (char.IsLetterOrDigit(ch))
            {
                return false;
            }
            // position - 1 is the character just read, so with splitting on, an operator starting
            // there ends the identifier.
            if (splitOperators && OperatorAt(position - 1).kind == TokenKind.Operator)
            {
                return true;
            }
            // Besides letters and digits, only these characters continue an unquoted identifier.
            return "$@:_-#.*".IndexOf(ch) < 0;
        }

        private bool IsIdentifierStart(char ch)
        {
            if (char.IsLetter(ch))
            {
                return true;
            }
            if (ch == '"')
            {
                return true;
            }
            return "$@:_[*`.".IndexOf(ch) >= 0;
        }

        private bool IsStringStart(char ch)
        {
            if (char.IsLetter(ch))
            {
                return true;
            }
            if (ch == '#')
            {
                return true;
            }
            return ch == '\'' || ch == '"';
        }

        private bool IsOperatorChar(char ch)
        {
            // '*' and '.' are listed but also start identifiers, and that test runs first in
            // NextToken.
            return "!<=>()*,.".IndexOf(ch) >= 0;
        }

        /// <summary>
        /// Returns true if the input text has been completely consumed
        /// </summary>
        public bool IsAtEnd()
        {
            return position >= text.Length;
        }

        private char PeekSecondChar()
        {
            // Steps forward and back again, so it needs a character after the current one.
            ReadChar();
            char ch = PeekChar();
            Unread();
            return ch;
        }

        private char ReadChar()
        {
            if (IsAtEnd())
            {
                // Reading past the end raises the malformed-statement exception instead of an
                // index error.
                throw CreateMalformedException("Tried to read from input text when it was ended.");
            }
            return text[position++];
        }

        private void Unread()
        {
            // Moves back exactly one character without checks; every caller uses it right after a
            // ReadChar.
            position--;
        }

        public Exception CreateMalformedException(string message)
        {
            // Throws instead of returning, with the whole input text appended to the message.
            string fullMessage = "Malformed SQL Statement: " + message + "\r\nStatement: " + text;
            throw new Exception(fullMessage);
        }
    }
}
