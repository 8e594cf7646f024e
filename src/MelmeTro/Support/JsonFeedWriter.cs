/*
 * Converts between one item's attributes and a flat JSON object of string pairs. ReadFrom loads
 * the whole stream into memory and hands it to a JsonParseSession, which calls back StartElement,
 * AppendCharacters and EndElement. These collect each value in valueBuffer, store it as an output
 * attribute and push the item when the root element ends. The callbacks record failures in
 * parseError instead of throwing, and ReadFrom rethrows that error after parsing. WriteTo goes the
 * other way, writing the attributes chosen by the optional prefix attribute as escaped
 * "name":"value" pairs.
 */
#region Imports

using System;
using System.Globalization;
using System.IO;
using System.Text;

#endregion

namespace MelmeTro.Support
{
    internal sealed class JsonFeedWriter : ItemFormat, IJsonContentHandler
    {
        #region Fields

        /// <summary>
        /// Holds the latest failure seen by a parser callback; ReadFrom turns it into a
        /// mirorel:read exception once Parse returns.
        /// </summary>
        private Exception parseError = null;
        private static string RootElementName = "json";
        private static string EmptyValue = "";
        /// <summary>
        /// Text of the element being parsed; StartElement replaces it and AppendCharacters adds to
        /// it.
        /// </summary>
        private StringAccumulator valueBuffer;

        #endregion

        #region Methods

        /// <summary>
        /// Clears an error left by an earlier read and creates valueBuffer, so AppendCharacters has
        /// a buffer even before the first StartElement.
        /// </summary>
        public override void Initialize()
        {
            this.parseError = null;
            this.valueBuffer = new StringAccumulator();
        }

        public override void ReadFrom(StreamReader reader)
        {
            this.EnsureContext();
            JsonParseSession session = new JsonParseSession(this, new Object());

            // String values are decoded later by UnquoteJson, which strips a leading quote and
            // resolves escapes itself.
            session.SetUnquoteStrings(false);
            session.SetRejectTrailingText(false);

            Char[] chunk = new char[1024];
            StringAccumulator buffer = new StringAccumulator();
            int length = 0;
            try
            {
                // Reads in 1024-character chunks until Read returns 0. Any read failure loses its
                // detail and becomes a generic mirorel:read exception.
                while ((length = reader.Read(chunk, 0, 1024)) > 0)
                {
                    buffer.AppendChars(chunk, 0, length);
                }
            }
            catch (System.Exception )
            {
                throw new MelmeTro.MIRORELException("mirorel:read", "Unable to read from the file.");
            }

            session.Parse(buffer.ToText());

            // Failures stored by the callbacks surface here, after the whole text has been parsed.
            if (this.parseError != null)
            {
                throw new MelmeTro.MIRORELException("mirorel:read", this.parseError.Message);
            }
        }

        public override void WriteTo(StreamWriter writer)
        {
            this.EnsureContext();
            MelmeTro.MIRORELItem inputItem = this.GetContext().GetInputItem();

            try
            {
                writer.Write("{");
                // A prefix without a colon selects a namespace, so rss becomes the pattern rss:*,
                // while a value such as rss:title is passed to ListAttrs unchanged.
                string prefix = inputItem.GetAttr("prefix");
                String[] names = new string[0];
                if (prefix == null || prefix.Equals(""))
                {
                    names = inputItem.ListAttrs();
                }
                else
                {
                    if (prefix.IndexOf(":") == -1)
                    {
                        prefix += ":*";
                    }

                    names = inputItem.ListAttrs(prefix);
                }

                for (int i = 0; i < names.Length; i++)
                {
                    string name = names[i];
                    string value = "";
                    // A comma goes before every pair except the very first, here and between
                    // indexed pairs, so the object never has a trailing comma.
                    if (i > 0)
                    {
                        writer.Write(',');
                    }

                    int attrCount = inputItem.GetAttrCount(name);
                    // Example: a with one value and b with two give {"a":"x","b#1":"y","b#2":"z"}.
                    if (attrCount > 1)
                    {
                        for (int j = 0; j < attrCount; j++)
                        {
                            if (j > 0)
                            {
                                writer.Write(',');
                            }

                            string indexedName = name + '#' + (j + 1);
                            value = inputItem.GetAttr(indexedName);
                            JsonFeedWriter.WritePair(writer, indexedName, value);
                        }
                    }
                    else
                    {
                        value = inputItem.GetAttr(name);
                        JsonFeedWriter.WritePair(writer, name, value);
                    }
                }

                writer.Write("}");
            }
            catch (System.Exception )
            {
                // Any failure, including one from escaping, is reported as mirorel:write without
                // the original message.
                throw new MelmeTro.MIRORELException("mirorel:write", "Unable to write to file.");
            }
        }

        /// <summary>
        /// Name and value are both written as JSON strings; a null value becomes EmptyValue through
        /// EscapeJson.
        /// </summary>
        private static void WritePair(StreamWriter writer, string name, string value)
        {
            writer.Write('\"');
            writer.Write(JsonFeedWriter.EscapeJson(name));
            writer.Write('\"');
            writer.Write(":");
            writer.Write('\"');
            writer.Write(JsonFeedWriter.EscapeJson(value));
            writer.Write('\"');
        }


        private static string EscapeJson(string text)
        {
            StringAccumulator buffer = null;
            string result;
            if (text == null || text.Equals(""))
            {
                result = EmptyValue;
            }
            else
            {
                int runStart = 0;
                int runLength = 0;
                int k = 0;
                while (k < text.Length)
                {
                    char c = text[k];
                    if (c != '\r' && c != '\t' && c != '\"' && c != '\'' && c != '<' && c != '>' && c != '\\' && c != '\n' && c != '\b' && c != '\f' && c >= ' ')
                    {
                        runLength++;
                    }
                    else
                    {
                        if (buffer == null)
                        {
                            buffer = new StringAccumulator();
                        }

                        if (runLength > 0)
                        {
                            buffer.AppendChars(text.ToCharArray(), runStart, runLength);
                        }

                        // The special character itself is consumed here, so the next plain run
                        // starts just after it.
                        runStart = k + 1;
                        runLength = 0;
                        switch (c)
                        {
                            case '\b':
                                buffer.Append("\\b");
                                break;
                            case '\t':
                                buffer.Append("\\t");
                                break;
                            case '\n':
                                buffer.Append("\\n");
                                break;
                            case '\f':
                                buffer.Append("\\f");
                                break;
                            case '\r':
                                buffer.Append("\\r");
                                break;
                            case '\"':
                                buffer.Append("\\");
                                buffer.Append('\"');
                                break;
                            case '<':
                            case '>':
                            case '\'':
                                JsonFeedWriter.AppendUnicodeEscape(buffer, c);
                                break;
                            case '\\':
                                buffer.Append("\\\\");
                                break;
                            default:
                                if (c < ' ')
                                {
                                    JsonFeedWriter.AppendUnicodeEscape(buffer, c);
                                }
                                else
                                {
                                    runLength++;
                                }

                                break;
                        }
                    }

                    k++;
                }

                if (buffer == null)
                {
                    result = text;
                }
                else
                {
                    // Copies the plain run that follows the last escape.
                    if (runLength > 0)
                    {
                        buffer.AppendChars(text.ToCharArray(), runStart, runLength);
                    }

                    result = buffer.ToText();
                }
            }

            return result;
        }

        private static string UnquoteJson(string text)
        {
            StringAccumulator buffer = new StringAccumulator();
            if (text.StartsWith("\""))
                text = StringUtils.Substring(text, 1, text.Length - 1);
            bool escaped = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\')
                {
                    if (escaped)
                    {
                        buffer.Append("\\");
                        escaped = false;
                    }
                    else
                    {
                        escaped = true;
                    }

                    continue;
                }

                if (escaped)
                {
                    if (c != '\"' && c != '\'' && c != '/')
                    {
                        if (c == 'b')
                        {
                            buffer.Append('\b');
                        }
                        else if (c == 'f')
                        {
                            buffer.Append('\f');
                        }
                        else if (c == 'n')
                        {
                            buffer.Append('\n');
                        }
                        else if (c == 'r')
                        {
                            buffer.Append('\r');
                        }
                        else if (c == 't')
                        {
                            buffer.Append('\t');
                        }
                        else
                        {
                            if (c != 'u' || i + 4 >= text.Length)
                            {
                                throw new MelmeTro.MIRORELException("mirorel:read", "Bad escape character.");
                            }

                            string hex = StringUtils.Substring(text, i + 1, i + 5);
                            buffer.Append((Char)int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            // Skips the four hex digits; the loop's i++ then moves past the last
                            // one.
                            i += 4;
                        }
                    }
                    else
                    {
                        buffer.Append(c);
                    }

                    escaped = false;
                }
                else
                {
                    buffer.Append(c);
                }
            }

            return buffer.ToText();
        }

        private static void AppendUnicodeEscape(StringAccumulator buffer, char c)
        {
            buffer.Append("\\u");
            buffer.Append(string.Format("{0:x4}", (int)c));
        }

        public void AppendCharacters(byte[] text)
        {
            try
            {
                // Appends rather than replaces, so several calls for one value are joined. A UTF-8
                // decoding failure is stored, not thrown.
                this.valueBuffer.Append(System.Text.Encoding.UTF8.GetString(text));
            }
            catch (Exception ex)
            {
                this.parseError = ex;
            }
        }

        public void EndElement(string element)
        {
            MelmeTro.MIRORELContext context = this.GetContext();
            try
            {
                // The root name is matched case-insensitively, so JSON and Json also count as the
                // root.
                if (!element.ToLower().Equals(JsonFeedWriter.RootElementName))
                {
                    // An array's values become name#1, name#2, ...; a "name#n" is set as it is.
                    context.SetOutput(element.IndexOf('#') < 0 ? element + "#" : element, JsonFeedWriter.UnquoteJson(this.valueBuffer.ToText()));
                }
                else
                {
                    // The end of the root element finishes the item and pushes it; ReadFrom itself
                    // never pushes.
                    context.PushItem();
                }
            }
            catch (Exception ex)
            {
                this.parseError = ex;
            }
        }

        public void HandleError(int code, string description)
        {
            // Only stored. Parsing still runs to its end before ReadFrom throws, and a later error
            // replaces an earlier one.
            this.parseError = new MelmeTro.MIRORELException("mirorel:read", code + ":" + description);
        }

        public void EndPrefixMapping(string prefix)
        {
        }

        public void StartElement(string element)
        {
            MelmeTro.MIRORELContext context = this.GetContext();
            // Each element starts with an empty buffer, so text from the previous element does not
            // carry into the next.
            this.valueBuffer = new StringAccumulator();
            try
            {
                if (element.ToLower().Equals(JsonFeedWriter.RootElementName))
                {
                    // Opening the root wipes every attribute of the output item, so a new object
                    // starts empty; failures here are ignored.
                    context.GetOutputItem().ClearAttrs("*");
                }
            }
            catch (Exception )
            {
            }
        }
        #endregion
    }
}
