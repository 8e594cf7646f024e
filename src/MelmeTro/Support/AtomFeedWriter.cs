#region Imports

using System.IO;

#endregion

namespace MelmeTro.Support
{
    internal sealed class AtomFeedWriter : RssFeedWriter
    {
        public AtomFeedWriter()
            : base()
        {
            this.ContentElements.Add("atom:category");
            this.ContentElements.Add("atom:link");
        }

        protected internal override string ItemElementName()
        {
            string result = "entry";
            return result;
        }

        protected internal override string NamespacePrefix()
        {
            string result = "atom";
            return result;
        }

        protected internal override void WriteItemContent(StreamWriter writer)
        {
            MelmeTro.MIRORELItem inputItem = this.GetContext().GetInputItem();
            string text = inputItem.GetAttr("atom:content");
            string text2 = inputItem.GetAttr("atom:title");
            if (text == null || text.Equals(""))
            {
                text = inputItem.GetAttr("rss:description");
            }

            if (text == null || text.Equals(""))
            {
                text = this.OutputBuffer.ToText();
            }

            if (text2 == null || text2.Equals(""))
            {
                text2 = inputItem.GetAttr("rss:title");
            }

            if (text2 == null || text2.Equals(""))
            {
                text2 = "Untitled Item";
            }

            StringAccumulator buffer = new StringAccumulator();
            this.WriteElement(buffer, "title", text2);
            this.WriteElement(buffer, "content", text);
            this.WriteLinkElements(inputItem, buffer, "atom:category", new string[] { "label", "scheme", "term" });
            this.WriteLinkElements(inputItem, buffer, "atom:link", new string[] { "href", "rel", "type", "title" });
            writer.Write(buffer.ToText());
        }

        private void WriteLinkElements(MelmeTro.MIRORELItem item, StringAccumulator buffer, string name, string[] attributes)
        {
            int attrCount = item.GetAttrCount(name);
            if (attrCount > 1)
            {
                for (int i = 1; i <= attrCount; i++)
                {
                    this.WriteLinkElement(item, buffer, name, attributes, i);
                }
            }
            else if (attrCount == 1 || item.ListAttrs(name + "@*").Length > 0)
            {
                this.WriteLinkElement(item, buffer, name, attributes, 0);
            }
        }

        private void WriteLinkElement(MelmeTro.MIRORELItem item, StringAccumulator buffer, string name, string[] attributes, int index)
        {
            string text = StringUtils.Substring(name, 5);
            string str;
            if (index > 0)
            {
                str = item.GetAttr(name + "#" + index);
            }
            else
            {
                str = item.GetAttr(name);
            }

            buffer.Append("<" + text);
            for (int i = 0; i < attributes.Length; i++)
            {
                string str2;
                if (index > 0)
                {
                    str2 = item.GetAttr(name + "@" + attributes[i] + "#" + index);
                }
                else
                {
                    str2 = item.GetAttr(name + "@" + attributes[i]);
                }

                if (str2 != null && !str2.Equals(""))
                {
                    buffer.Append(string.Concat(new string[]
                    {
                        " ",
                        attributes[i],
                        "=\"",
                        XmlFeedWriter.EscapeXml(str2),
                        "\" "
                    }));
                }
            }

            buffer.Append(">");
            buffer.Append(XmlFeedWriter.EscapeXml(str));
            buffer.Append("</" + text + ">");
        }
    }
}
