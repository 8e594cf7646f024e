/*
 * Writes one input item as an Atom entry element, reusing the RSS writer's item layout but
 * changing the item tag to entry and the stripped prefix to atom. WriteItemContent picks the title
 * and content with Atom attributes first and RSS ones as fallback. It then adds category and link
 * elements built from indexed attribute names. The constructor puts atom:category and atom:link on
 * the content-element list, so the generic pass of the base writer skips them.
 */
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
            // Registering these prefixes makes IsContentElement true for every atom:category and
            // atom:link attribute, so only WriteLinkElements emits them as elements.
            this.ContentElements.Add("atom:category");
            this.ContentElements.Add("atom:link");
        }

        protected internal override string ItemElementName()
        {
            return "entry";
        }

        protected internal override string NamespacePrefix()
        {
            return "atom";
        }

        protected internal override void WriteItemContent(StreamWriter writer)
        {
            MelmeTro.MIRORELItem inputItem = this.GetContext().GetInputItem();
            string content = inputItem.GetAttr("atom:content");
            string title = inputItem.GetAttr("atom:title");
            // The fallback order is atom:content, then rss:description, then the HTML attribute
            // table that the base WriteTo built in OutputBuffer before it called this method.
            if (content == null || content.Equals(""))
            {
                content = inputItem.GetAttr("rss:description");
            }

            if (content == null || content.Equals(""))
            {
                content = this.OutputBuffer.ToText();
            }

            if (title == null || title.Equals(""))
            {
                title = inputItem.GetAttr("rss:title");
            }

            if (title == null || title.Equals(""))
            {
                title = "Untitled Item";
            }

            StringAccumulator buffer = new StringAccumulator();
            this.WriteElement(buffer, "title", title);
            this.WriteElement(buffer, "content", content);
            this.WriteLinkElements(inputItem, buffer, "atom:category", new string[] { "label", "scheme", "term" });
            this.WriteLinkElements(inputItem, buffer, "atom:link", new string[] { "href", "rel", "type", "title" });
            writer.Write(buffer.ToText());
        }

        private void WriteLinkElements(MelmeTro.MIRORELItem item, StringAccumulator buffer, string name, string[] attributes)
        {
            // More than one value means indexed names name#1 to name#n. A single value, or
            // attributes such as atom:link@href with no text, uses the bare name. With neither,
            // nothing is written.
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
            // Drops the five-character atom: prefix, so atom:link becomes link and atom:category
            // becomes category.
            string elementName = StringUtils.Substring(name, 5);
            string value;
            if (index > 0)
            {
                value = item.GetAttr(name + "#" + index);
            }
            else
            {
                value = item.GetAttr(name);
            }

            buffer.Append("<" + elementName);
            for (int i = 0; i < attributes.Length; i++)
            {
                string attributeValue;
                if (index > 0)
                {
                    // For index 2 and attribute href this reads atom:link@href#2.
                    attributeValue = item.GetAttr(name + "@" + attributes[i] + "#" + index);
                }
                else
                {
                    attributeValue = item.GetAttr(name + "@" + attributes[i]);
                }

                // Empty or missing attributes are left off. Each written one is a space,
                // name="escaped value" and a trailing space, giving for example <link href="x" >.
                if (attributeValue != null && !attributeValue.Equals(""))
                {
                    buffer.Append(string.Concat(new string[]
                    {
                        " ",
                        attributes[i],
                        "=\"",
                        XmlFeedWriter.EscapeXml(attributeValue),
                        "\" "
                    }));
                }
            }

            buffer.Append(">");
            buffer.Append(XmlFeedWriter.EscapeXml(value));
            buffer.Append("</" + elementName + ">");
        }
    }
}
