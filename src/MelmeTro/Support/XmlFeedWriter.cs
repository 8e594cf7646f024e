/*
 * Reads an XML document into one item's attributes, and writes an item's attributes back out as an
 * XML element together with an HTML table of all values. On read, the parser callbacks collect
 * each element's text in OutputBuffer, number repeated names through elementCounts and store
 * element#n and element_attribute#n outputs. Parse failures are kept in parseError and rethrown
 * when parsing ends; the single item is pushed last. On write, WriteElement fills both the table
 * and the child elements, and virtual hooks let subclasses set the item tag, prefix and title
 * content.
 */
#region Imports

using System;
using System.IO;

#endregion

namespace MelmeTro.Support
{
    internal class XmlFeedWriter : ItemFormat, IXmlContentHandler
    {
        #region Fields

        /// <summary>
        /// Flat character and entity pairs: each even index holds a character and the next index
        /// its entity, so GetEntity and ReadEntity both step by two.
        /// </summary>
        static private string[] EntityPairs = { "<", "&lt;", ">", "&gt;", "\"", "&quot;", "'", "&apos;", "&", "&amp;" };

        /// <summary>
        /// Holds the same five characters as EntityPairs, so every IndexOfAny match has an entity.
        /// </summary>
        private static readonly char[] SpecialChars = { '<', '>', '"', '\'', '&' };

        private Exception parseError;

        /// <summary>
        /// Counts how often each element name has started, giving the n in element#n, and keeps
        /// counting for the whole read.
        /// </summary>
        private ColumnSet elementCounts;

        /// <summary>
        /// Shared by read and write. While parsing it holds the current element's text and is null
        /// after an element ends. While writing it collects the HTML attribute table that
        /// subclasses use as fallback content.
        /// </summary>
        protected internal StringAccumulator OutputBuffer;

        /// <summary>
        /// Kept so FireStartElement can fetch the attributes of the element being opened.
        /// </summary>
        internal XmlParseSession ParseSession;

        #endregion

        #region Methods

        /// <summary>
        /// Read and write both depend on the state created here: WriteTo appends to OutputBuffer
        /// without clearing it, and FireStartElement needs elementCounts.
        /// </summary>
        public override void Initialize()
        {
            this.OutputBuffer = new StringAccumulator();
            this.parseError = null;
            this.ParseSession = null;
            this.elementCounts = new ColumnSet();
        }

        public override void ReadFrom(StreamReader reader)
        {
            this.EnsureContext();
            XmlParseSession session = new XmlParseSession(this, new object());

            session.SetProcessNamespaces(false);
            session.SetKeepChildren(false);
            this.ParseSession = session;

            char[] chunk = new char[1024];
            StringAccumulator buffer = new StringAccumulator();
            int length = 0;
            try
            {
                while ((length = reader.Read(chunk, 0, 1024)) > 0)
                {
                    buffer.AppendChars(chunk, 0, length);
                }
            }
            catch (System.Exception )
            {
                throw new MelmeTro.MIRORELException("mirorel:read", "Unable to read from the file.");
            }

            // The text is parsed only after the whole stream is read. A stored callback error
            // throws here, so the item is not pushed.
            session.Parse(buffer.ToText());
            if (this.parseError != null)
            {
                throw new MelmeTro.MIRORELException("mirorel:read", this.parseError.Message);
            }

            this.GetContext().PushItem();
        }

        public override void WriteTo(StreamWriter writer)
        {
            this.EnsureContext();
            MelmeTro.MIRORELItem inputItem = this.GetContext().GetInputItem();

            try
            {
                // No prefix lists all attributes; a bare namespace such as rss becomes the pattern
                // rss:*.
                string prefix = inputItem.GetAttr("prefix");
                string[] names = new string[0];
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

                // content receives the child elements while OutputBuffer receives the table;
                // WriteElement fills both in one pass.
                StringAccumulator content = new StringAccumulator();
                this.OutputBuffer.Append("<table>");
                for (int i = 0; i < names.Length; i++)
                {
                    string name = names[i];
                    string value = "";
                    this.OutputBuffer.Append("<tr>");
                    int attrCount = inputItem.GetAttrCount(name);
                    if (attrCount > 1)
                    {
                        // A multi-valued attribute is written once per value as name#1, name#2 and
                        // so on. WriteElement strips the #n, so each value becomes a repeated
                        // element.
                        for (int j = 0; j < attrCount; j++)
                        {
                            string key = name + "#" + (j + 1);
                            value = inputItem.GetAttr(key);
                            this.WriteElement(content, key, value);
                        }
                    }
                    else
                    {
                        value = inputItem.GetAttr(name);
                        this.WriteElement(content, name, value);
                    }

                    this.OutputBuffer.Append("");
                }

                // The table is closed before WriteItemContent runs, because RSS and Atom fall back
                // to OutputBuffer's text when no description or content attribute exists.
                this.OutputBuffer.Append("</table>");
                // The output order is the item start tag, the subclass title and content, the
                // generic child elements, then the end tag.
                writer.Write("<" + this.ItemElementName() + ">");
                this.WriteItemContent(writer);
                writer.Write(content.ToText());
                writer.Write("</" + this.ItemElementName() + ">");
            }
            catch (System.Exception )
            {
                throw new MelmeTro.MIRORELException("mirorel:write", "Unable to write to file.");
            }
        }

        /// <summary>
        /// Hook for subclasses to write elements right after the item start tag; it does nothing
        /// here.
        /// </summary>
        protected internal virtual void WriteItemContent(StreamWriter writer)
        {
        }

        /// <summary>
        /// Names for which this returns true are left to WriteItemContent and produce only table
        /// cells.
        /// </summary>
        protected internal virtual bool IsContentElement(string name)
        {
            return false;
        }

        protected internal virtual string NamespacePrefix()
        {
            return "";
        }

        /// <summary>
        /// Every call adds a name cell and a value cell to the table, even for content elements.
        /// Other names are mapped to an element name: @ becomes _, a #n suffix is dropped and the
        /// writer's own prefix is removed. In the RSS writer, rss:enclosure@url#2 becomes
        /// &lt;enclosure_url&gt;.
        /// </summary>
        protected internal virtual void WriteElement(StringAccumulator buffer, string name, string value)
        {
            this.OutputBuffer.Append("<td>" + XmlFeedWriter.EscapeXml(name) + "</td>");
            this.OutputBuffer.Append("<td>" + XmlFeedWriter.EscapeXml(value) + "</td>");
            if (!this.IsContentElement(name))
            {
                name = name.Replace('@', '_');
                int hashIndex = name.IndexOf('#');
                if (hashIndex > -1)
                {
                    name = StringUtils.Substring(name, 0, hashIndex);
                }

                if (name.StartsWith(this.NamespacePrefix() + ":"))
                {
                    name = StringUtils.Substring(name, this.NamespacePrefix().Length + 1);
                }

                buffer.Append("<" + name + ">");
                buffer.Append(XmlFeedWriter.EscapeXml(value));
                buffer.Append("</" + name + ">");
            }
        }

        /// <summary>
        /// Returns null for null, and the same string when none of the five special characters
        /// occurs. Otherwise it copies the text between matches and replaces each match with its
        /// entity, so a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c.
        /// </summary>
        protected internal static string EscapeXml(string text)
        {
            string result;
            if (text == null)
            {
                result = null;
            }
            else
            {
                StringAccumulator buffer = null;
                int length = text.Length;
                int i = 0;
                while (true)
                {
                    int specialIndex = text.IndexOfAny(XmlFeedWriter.SpecialChars, i);
                    if (specialIndex == -1)
                    {
                        if (buffer == null)
                        {
                            result = text;
                            break;
                        }

                        buffer.AppendChars(text.ToCharArray(), i, length - i);
                        result = buffer.ToText();
                        break;
                    }

                    if (buffer == null)
                    {
                        buffer = new StringAccumulator();
                    }

                    buffer.AppendChars(text.ToCharArray(), i, specialIndex - i);
                    buffer.Append(XmlFeedWriter.GetEntity(text[specialIndex]));
                    i = specialIndex + 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Each &amp; either starts one of the five known entities, which is replaced by its
        /// character, or stays as a plain &amp;. Example: &amp;lt;x&amp;y becomes &lt;x&amp;y, and
        /// &amp;#60; stays as written.
        /// </summary>
        protected internal static string UnescapeXml(string text)
        {
            string result;
            if (text == null)
            {
                result = null;
            }
            else
            {
                StringAccumulator buffer = null;
                int length = text.Length;
                int i = 0;
                while (true)
                {
                    int ampIndex = text.IndexOf('&', i);
                    if (ampIndex == -1)
                    {
                        if (buffer == null)
                        {
                            result = text;
                            break;
                        }

                        buffer.AppendChars(text.ToCharArray(), i, length - i);
                        result = buffer.ToText();
                        break;
                    }

                    if (buffer == null)
                    {
                        buffer = new StringAccumulator();
                    }

                    buffer.AppendChars(text.ToCharArray(), i, ampIndex - i);
                    // ReadEntity sets i past what it consumed, always at least one character, so
                    // the loop advances.
                    buffer.Append(XmlFeedWriter.ReadEntity(text, ampIndex, out i));
                }
            }

            return result;
        }

        private static string GetEntity(char c)
        {
            int pairCount = XmlFeedWriter.EntityPairs.Length;
            int i = 0;
            while (i < pairCount)
            {
                string character = XmlFeedWriter.EntityPairs[i];
                string entity = XmlFeedWriter.EntityPairs[i + 1];
                string result;
                if (character[0] == c)
                {
                    result = entity;
                }
                else
                {
                    i += 2;
                    continue;
                }

                return result;
            }

            return c.ToString();
        }

        /// <summary>
        /// The item tag used when no subclass overrides it; the RSS and Atom writers use item and
        /// entry.
        /// </summary>
        protected internal virtual string ItemElementName()
        {
            return "mirorel:item";
        }

        private static string ReadEntity(string text, int index, out int next)
        {
            int remaining = text.Length - index;
            int pairCount = XmlFeedWriter.EntityPairs.Length;
            int j = 0;
            while (j < pairCount)
            {
                string character = XmlFeedWriter.EntityPairs[j];
                string entity = XmlFeedWriter.EntityPairs[j + 1];
                int length = entity.Length;
                // The length check keeps the compare from reading past the end, for example for a
                // lone & at the end of the text.
                if (length <= remaining && string.Compare(entity, 0, text, index, length, System.StringComparison.Ordinal) == 0)
                {
                    next = index + entity.Length;
                    return character;
                }

                j += 2;
            }

            // No entity matched, so only the & is consumed.
            next = index + 1;
            return text[index].ToString();
        }

        public void FireCharacters(byte[] text)
        {
            try
            {
                // Text after a closed child element belongs to no element that is read.
                if (this.OutputBuffer != null)
                {
                    // Text is decoded as UTF-8 and appended, so an element's text may arrive in
                    // several calls.
                    this.OutputBuffer.Append(System.Text.Encoding.UTF8.GetString(text));
                }
            }
            catch (System.Exception ex)
            {
                this.parseError = ex;
            }
        }

        public void FireComment(string text)
        {
        }

        public void FireEndElement(string namespaceUri, string element, string qualifiedName, bool isEmpty)
        {
            MelmeTro.MIRORELContext context = this.GetContext();
            try
            {
                // Uses the count from the most recent start of this name, so the nth <link> stores
                // link#n.
                int occurrence = (int)this.elementCounts.Get(element);
                if (this.OutputBuffer != null)
                {
                    // Only a leaf element still has a buffer here. A parent loses its buffer when
                    // its first child ends, so it stores no value. The text is entity-decoded
                    // before it is stored.
                    context.SetOutput(element + "#" + occurrence, XmlFeedWriter.UnescapeXml(this.OutputBuffer.ToText()));
                }

                this.OutputBuffer = null;
            }
            catch (System.Exception ex)
            {
                this.parseError = ex;
            }
        }

        public void FireEndPrefixMapping(string prefix)
        {
        }

        public void FireError(int code, string description)
        {
        }

        public void FireEvalEntity(string entity, string[] value)
        {
        }

        public void FireIgnorableWhitespace(string text)
        {
        }

        public void FireMeta(string text)
        {
        }

        public void FirePI(string text)
        {
        }

        public void FireSpecialSection(string sectionId, string text)
        {
            // CDATA text joins the element's text unchanged; other special sections are ignored.
            if (sectionId.Equals("CDATA") && this.OutputBuffer != null)
            {
                this.OutputBuffer.Append(text);
            }
        }

        public void FireStartElement(string namespaceUri, string element, string qualifiedName, bool isEmpty)
        {
            MelmeTro.MIRORELContext context = this.GetContext();
            // A new buffer per element drops any text the parent collected before this child.
            this.OutputBuffer = new StringAccumulator();
            try
            {
                if (!element.ToLower().Equals("StartTag"))
                {
                    // The first <link> gets 1 and each later one increments, so the third is 3.
                    int occurrence = 1;
                    if (!this.elementCounts.ContainsKey(element))
                    {
                        this.elementCounts.Put(element, 1);
                    }
                    else
                    {
                        occurrence = (int)this.elementCounts.Get(element) + 1;
                        this.elementCounts.Remove(element);
                        this.elementCounts.Put(element, occurrence);
                    }

                    // Attributes are stored as element_attribute#n, so href on the second <link>
                    // becomes link_href#2.
                    ObjectList attributes = this.ParseSession.GetAttributes();
                    if (attributes.Size() > 0)
                    {
                        for (int i = 0; i < attributes.Size(); i++)
                        {
                            ElementValue attribute = (ElementValue)attributes.GetAt(i);
                            string name = element + "_" + attribute.GetName() + "#" + occurrence;
                            context.SetOutput(name, attribute.GetValue());
                        }
                    }
                }
                else
                {
                    context.GetOutputItem().ClearAttrs("*");
                }
            }
            catch (System.Exception )
            {
            }
        }

        public void FireStartPrefixMapping(string prefix, string uri)
        {
        }
        #endregion
    }
}
