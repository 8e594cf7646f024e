#region Imports

using System;
using System.IO;

#endregion

namespace MelmeTro.Support
{
    internal class XmlFeedWriter : ItemFormat, IXmlContentHandler
    {
        #region Fields

        static private string[] EntityPairs = { "<", "&lt;", ">", "&gt;", "\"", "&quot;", "'", "&apos;", "&", "&amp;" };

        private static readonly char[] SpecialChars = { '<', '>', '"', '\'', '&' };

        private Exception parseError;

        private ColumnSet elementCounts;

        protected internal StringAccumulator OutputBuffer;

        internal XmlParseSession ParseSession;

        #endregion

        #region Methods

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

            session.PV(false);
            session.Pc(false);
            this.ParseSession = session;

            char[] array = new char[1024];
            StringAccumulator buffer = new StringAccumulator();
            int length = 0;
            try
            {
                while ((length = reader.Read(array, 0, 1024)) > 0)
                {
                    buffer.AppendChars(array, 0, length);
                }
            }
            catch (System.Exception )
            {
                throw new MelmeTro.MIRORELException("mirorel:read", "Unable to read from the file.");
            }

            session.PR(buffer.ToText());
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
                string attr = inputItem.GetAttr("prefix");
                string[] array = new string[0];
                if (attr == null || attr.Equals(""))
                {
                    array = inputItem.ListAttrs();
                }
                else
                {
                    if (attr.IndexOf(":") == -1)
                    {
                        attr += ":*";
                    }

                    array = inputItem.ListAttrs(attr);
                }

                StringAccumulator content = new StringAccumulator();
                this.OutputBuffer.Append("<table>");
                for (int i = 0; i < array.Length; i++)
                {
                    string text = array[i];
                    string value = "";
                    this.OutputBuffer.Append("<tr>");
                    int attrCount = inputItem.GetAttrCount(text);
                    if (attrCount > 1)
                    {
                        for (int j = 0; j < attrCount; j++)
                        {
                            string key = text + "#" + (j + 1);
                            value = inputItem.GetAttr(key);
                            this.WriteElement(content, key, value);
                        }
                    }
                    else
                    {
                        value = inputItem.GetAttr(text);
                        this.WriteElement(content, text, value);
                    }

                    this.OutputBuffer.Append("");
                }

                this.OutputBuffer.Append("</table>");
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

        protected internal virtual void WriteItemContent(StreamWriter writer)
        {
        }

        protected internal virtual bool IsContentElement(string name)
        {
            bool result = false;
            return result;
        }

        protected internal virtual string NamespacePrefix()
        {
            string result = "";
            return result;
        }

        protected internal virtual void WriteElement(StringAccumulator buffer, string name, string value)
        {
            this.OutputBuffer.Append("<td>" + XmlFeedWriter.EscapeXml(name) + "</td>");
            this.OutputBuffer.Append("<td>" + XmlFeedWriter.EscapeXml(value) + "</td>");
            if (!this.IsContentElement(name))
            {
                name = name.Replace('@', '_');
                int num = name.IndexOf('#');
                if (num > -1)
                {
                    name = StringUtils.Substring(name, 0, num);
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
                    int num = text.IndexOfAny(XmlFeedWriter.SpecialChars, i);
                    if (num == -1)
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

                    buffer.AppendChars(text.ToCharArray(), i, num - i);
                    buffer.Append(XmlFeedWriter.GetEntity(text[num]));
                    i = num + 1;
                }
            }

            return result;
        }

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
                    int num = text.IndexOf('&', i);
                    if (num == -1)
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

                    buffer.AppendChars(text.ToCharArray(), i, num - i);
                    buffer.Append(XmlFeedWriter.ReadEntity(text, num, out i));
                }
            }

            return result;
        }

        private static string GetEntity(char c)
        {
            int num = XmlFeedWriter.EntityPairs.Length;
            int i = 0;
            while (i < num)
            {
                string text = XmlFeedWriter.EntityPairs[i];
                string value = XmlFeedWriter.EntityPairs[i + 1];
                string result;
                if (text[0] == c)
                {
                    result = value;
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

        protected internal virtual string ItemElementName()
        {
            string result = "mirorel:item";
            return result;
        }

        private static string ReadEntity(string text, int index, out int next)
        {
            int num = text.Length - index;
            int i = XmlFeedWriter.EntityPairs.Length;
            int j = 0;
            while (j < i)
            {
                string text1 = XmlFeedWriter.EntityPairs[j];
                string text2 = XmlFeedWriter.EntityPairs[j + 1];
                int length = text2.Length;
                if (length <= num && string.Compare(text2, 0, text, index, length, System.StringComparison.Ordinal) == 0)
                {
                    next = index + text2.Length;
                    return text1;
                }

                j += 2;
            }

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
                int value = (int)this.elementCounts.Get(element);
                if (this.OutputBuffer != null)
                {
                    context.SetOutput(element + "#" + value, XmlFeedWriter.UnescapeXml(this.OutputBuffer.ToText()));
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
            if (sectionId.Equals("CDATA") && this.OutputBuffer != null)
            {
                this.OutputBuffer.Append(text);
            }
        }

        public void FireStartElement(string namespaceUri, string element, string qualifiedName, bool isEmpty)
        {
            MelmeTro.MIRORELContext context = this.GetContext();
            this.OutputBuffer = new StringAccumulator();
            try
            {
                if (!element.ToLower().Equals("StartTag"))
                {
                    int num = 1;
                    if (!this.elementCounts.ContainsKey(element))
                    {
                        this.elementCounts.Put(element, 1);
                    }
                    else
                    {
                        num = (int)this.elementCounts.Get(element) + 1;
                        this.elementCounts.Remove(element);
                        this.elementCounts.Put(element, num);
                    }

                    ObjectList attributes = this.ParseSession.Ml();
                    if (attributes.Size() > 0)
                    {
                        for (int i = 0; i < attributes.Size(); i++)
                        {
                            ElementValue attribute = (ElementValue)attributes.GetAt(i);
                            string text = element + "_" + attribute.PD() + "#" + num;
                            context.SetOutput(text, attribute.PT());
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
