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
            string result = "item";
            return result;
        }

        protected internal override string NamespacePrefix()
        {
            string result = "rss";
            return result;
        }

        protected internal override void WriteItemContent(StreamWriter writer)
        {
            MelmeTro.MIRORELItem inputItem = this.GetContext().GetInputItem();
            string text = inputItem.GetAttr("rss:description");
            string text2 = inputItem.GetAttr("rss:title");

            if (text == null || text.Equals(""))
            {
                text = inputItem.GetAttr("atom:content");
            }

            if (text == null || text.Equals(""))
            {
                text = this.OutputBuffer.ToText();
            }

            if (text2 == null || text2.Equals(""))
            {
                text2 = inputItem.GetAttr("atom:title");
            }

            if (text2 == null || text2.Equals(""))
            {
                text2 = "Untitled Item";
            }

            StringAccumulator buffer = new StringAccumulator();
            this.WriteElement(buffer, "title", text2);
            this.WriteElement(buffer, "description", text);
            writer.Write(buffer.ToText());
        }

        protected internal override bool IsContentElement(string name)
        {
            int num = 0;
            while (num < this.ContentElements.Size())
            {
                if (name.StartsWith((string)this.ContentElements.GetAt(num)))
                {
                    return true;
                }
                num++;
            }

            return false;
        }
    }
}
