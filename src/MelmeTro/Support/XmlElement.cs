/*
 * A minimal element record with two modes: with Attributes null it holds captured text and ToXml
 * returns Text unchanged; with an attribute list ToXml writes only an opening or self-closing tag
 * from Tag and the attributes. CreateWithText and CreateWithAttributes choose the mode,
 * ReadAttributes copies a parser's attributes into the list, and SetAttribute and RemoveAttribute
 * edit it by exact name.
 */
namespace MelmeTro.Support
{
	using System;

	using nsoftware.IPWorks;

	internal class XmlElement : IXmlNode
	{
		public string Tag;
		public bool IsSelfClosing;
		public ItemList<XmlAttribute> Attributes;
		public string Text;

		public static XmlElement CreateWithText(string tag, string text)
		{
			XmlElement element = new XmlElement();
			element.Tag = tag;
			element.Text = text;
			return element;
		}

		public static XmlElement CreateWithAttributes(string tag)
		{
			XmlElement element = new XmlElement();
			element.Tag = tag;
			element.Attributes = new ItemList<XmlAttribute>();
			return element;
		}

		public void ReadAttributes(EXMLp parser)
		{
			// Needs the list made by CreateWithAttributes. A non-empty prefix is joined to the
			// name with a colon, so prefix "a" and name "b" are stored as "a:b".
			for (int i = 0; i < parser.fV(); i++)
			{
				string prefix = parser.fD(i);
				string name = parser.fR(i);
				string value = parser.fV(i);
				XmlAttribute attribute = new XmlAttribute();
				attribute.Name = name;
				attribute.Value = value;
				if (prefix.Length > 0)
				{
					attribute.Name = prefix + ":" + name;
				}

				this.Attributes.Add(attribute);
			}
		}

		public void SetAttribute(string name, string value)
		{
			// The first attribute with exactly this name is updated in place; otherwise a new one
			// is appended, so existing order is kept.
			using (ItemEnumerator<XmlAttribute> enumerator = this.Attributes.GetItemEnumerator())
			{
				XmlAttribute attribute;
				while (enumerator.MoveNext())
				{
					attribute = enumerator.get_Current();
					if (!attribute.Name.Equals(name))
					{
						continue;
					}

					attribute.Value = value;
					return ;
				}
			}

			XmlAttribute added = new XmlAttribute();
			added.Name = name;
			added.Value = value;
			this.Attributes.Add(added);
		}

		public void RemoveAttribute(string name)
		{
			// Only the first attribute with the name is removed.
			int index = -1;
			for (int i = 0; i < this.Attributes.Size(); i++)
			{
				if (!this.Attributes.Get(i).Name.Equals(name))
				{
					continue;
				}

				index = i;
				break;
			}

			if (index > -1)
			{
				this.Attributes.RemoveAt(index);
			}
		}

		public string ToXml()
		{
			// In attribute mode no closing tag, text or children are written, and Text is ignored.
			if (this.Attributes == null)
			{
				return this.Text;
			}
			StringAccumulator buffer = new StringAccumulator();
			buffer.Append("<");
			buffer.Append(Tag);
			using (ItemEnumerator<XmlAttribute> enumerator = this.Attributes.GetItemEnumerator())
			{
				XmlAttribute attribute;
				while (enumerator.MoveNext())
				{
					attribute = enumerator.get_Current();
					buffer.Append(" " + attribute.ToString());
				}
			}

			if (IsSelfClosing)
			{
				buffer.Append("/>");
			}
			else
			{
				buffer.Append(">");
			}

			return buffer.ToText();
		}
	}
}
