/*
 * Writes an input item as an RSS item element. The base XML writer emits each ordinary attribute
 * as a child element with the rss: prefix removed, while this class writes the title and
 * description itself. ContentElements holds name prefixes that IsContentElement matches, so the
 * base pass skips those names; subclasses add more in their constructors.
 */
#region Imports

using System.IO;

#endregion

namespace MelmeTro.Support
{
    internal class RssFeedWriter : XmlFeedWriter
    {
        protected internal ObjectList ContentElements = new ObjectList();

        internal RssFeedWriter()
        {
            this.ContentElements.Add("rss:title");
            this.ContentElements.Add("rss:description");
            this.ContentElements.Add("atom:content");
            this.ContentElements.Add("atom:title");
        }

        protected internal override string ItemElementName()
        {
            return "item";
        }

        protected internal override string NamespacePrefix()
        {
            return "rss";
        }

        protected internal override void WriteItemContent(StreamWriter writer)
        {
            MelmeTro.MIRORELItem inputItem = this.GetContext().GetInputItem();
            string description = inputItem.GetAttr("rss:description");
            string title = inputItem.GetAttr("rss:title");

            // The description falls back to atom:content and then to the HTML attribute table that
            // the base WriteTo has already placed in OutputBuffer. The title falls back to
            // atom:title and then to a fixed text.
            if (description == null || description.Equals(""))
            {
                description = inputItem.GetAttr("atom:content");
            }

            if (description == null || description.Equals(""))
            {
                description = this.OutputBuffer.ToText();
            }

            if (title == null || title.Equals(""))
            {
                title = inputItem.GetAttr("atom:title");
            }

            if (title == null || title.Equals(""))
            {
                title = "Untitled Item";
            }

            StringAccumulator buffer = new StringAccumulator();
            this.WriteElement(buffer, "title", title);
            this.WriteElement(buffer, "description", description);
            writer.Write(buffer.ToText());
        }

        protected internal override bool IsContentElement(string name)
        {
            int i = 0;
            // This is a prefix match, so rss:title#2 or atom:title@type also count as content
            // elements.
            while (i < this.ContentElements.Size())
            {
                if (name.StartsWith((string)this.ContentElements.GetAt(i)))
                {
                    return true;
                }
                i++;
            }

            return false;
        }
    }
}
