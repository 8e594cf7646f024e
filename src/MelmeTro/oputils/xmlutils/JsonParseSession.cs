using System;
using System.Text;
using System.Text.RegularExpressions;

namespace MelmeTro.oputils.xmlutils
{
    /// <summary>
    /// The events of the JSON push reader. Text comes as UTF-8 bytes.
    /// </summary>
    public interface IJsonContentHandler
    {
        void StartElement(string element);

        void AppendCharacters(byte[] text);

        void EndElement(string element);

        void HandleError(int code, string description);
    }

    /// <summary>
    /// A push reader for JSON, read as elements: the document's value is the element "json", each
    /// member an element of its name, and each value of an array an element of the array's name
    /// (so a top-level array of objects gives one "json" element per object). A scalar's text is
    /// passed as written (a string with its quotes and escapes) unless unquoting is on. Errors go to
    /// HandleError and end the reading.
    /// </summary>
    public sealed class JsonParseSession
    {
        private readonly IJsonContentHandler handler;
        private bool unquote;
        private bool strict;
        private string text;
        private int pos;

        /// <summary>
        /// handler must be an IJsonContentHandler; owner is not used.
        /// </summary>
        public JsonParseSession(object handler, object owner)
        {
            this.handler = (IJsonContentHandler)handler;
        }

        /// <summary>
        /// true: a string's text is passed without its quotes, escapes decoded.
        /// </summary>
        public void SetUnquoteStrings(bool unquoteStrings) { unquote = unquoteStrings; }

        /// <summary>
        /// true: text after the document's value is an error; false: it is ignored.
        /// </summary>
        public void SetRejectTrailingText(bool rejectTrailingText) { strict = rejectTrailingText; }

        public void Parse(string json)
        {
            text = json.TrimStart('\uFEFF');
            pos = 0;
            try
            {
                Value("json");
                if (strict && Skip() < text.Length)
                    throw new FormatException("Unexpected text after the value");
            }
            catch (FormatException e)
            {
                handler.HandleError(1, e.Message + " at offset " + pos + ".");
            }
        }

        private void Value(string name)
        {
            if (Skip() >= text.Length)
                throw new FormatException("Unexpected end of the document");
            char c = text[pos];
            if (c == '[')
            {
                Items(']', () => Value(name));
                return;
            }
            handler.StartElement(name);
            if (c == '{')
                Items('}', () =>
                {
                    Skip();
                    string member = Scalar(true);
                    if (Skip() >= text.Length || text[pos++] != ':')
                        throw new FormatException("':' expected");
                    Value(member);
                });
            else
                handler.AppendCharacters(Encoding.UTF8.GetBytes(Scalar(unquote)));
            handler.EndElement(name);
        }

        /// <summary>
        /// Reads "open item, item, ... close" from the bracket at pos.
        /// </summary>
        private void Items(char close, Action item)
        {
            pos++;
            if (Skip() < text.Length && text[pos] == close)
            {
                pos++;
                return;
            }
            while (true)
            {
                item();
                char c = Skip() < text.Length ? text[pos++] : '\0';
                if (c == close)
                    return;
                if (c != ',')
                    throw new FormatException("',' or '" + close + "' expected");
            }
        }

        /// <summary>
        /// A string, number or literal as written; unquoted: a string's content, escapes decoded.
        /// </summary>
        private string Scalar(bool unquoted)
        {
            int start = pos;
            if (pos < text.Length && text[pos] == '"')
            {
                for (pos++; pos < text.Length && text[pos] != '"'; pos++)
                    if (text[pos] == '\\')
                        pos++;
                if (pos++ >= text.Length)
                    throw new FormatException("Unterminated string");
                return unquoted ? Regex.Unescape(text.Substring(start + 1, pos - start - 2)) : text.Substring(start, pos - start);
            }
            while (pos < text.Length && ",:]}\"{[".IndexOf(text[pos]) < 0 && !char.IsWhiteSpace(text[pos]))
                pos++;
            if (pos == start)
                throw new FormatException("Value expected");
            return text.Substring(start, pos - start);
        }

        private int Skip()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
            return pos;
        }
    }
}
