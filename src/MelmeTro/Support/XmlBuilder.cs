namespace MelmeTro.Support
{
	using System.Collections.Generic;
	using System.Text;

	/// <summary>
	/// Writes XML under a root whose start tag the caller supplies as raw text: StartElement opens a child,
	/// AddAttribute adds an attribute, EndEmptyElement ends the open tag as empty, AppendRaw appends
	/// raw text, EndElement closes the innermost open element (the root last).
	/// </summary>
	internal sealed class XmlBuilder
	{
		private StringBuilder text = new StringBuilder();
		private Stack<string> openElements = new Stack<string>();
		private bool tagOpen;

		public XmlBuilder(string root)
		{
			openElements.Push(root);
		}

		public void StartElement(string tag)
		{
			EndTag();
			text.Append('<').Append(tag);
			openElements.Push(tag);
			tagOpen = true;
		}

		public void AddAttribute(string name, string value)
		{
			text.Append(' ').Append(name).Append("=\"").Append(FeedHelper.EscapeXml(value)).Append('"');
		}

		public void EndEmptyElement()
		{
			text.Append("/>");
			openElements.Pop();
			tagOpen = false;
		}

		public void AppendRaw(string raw)
		{
			EndTag();
			text.Append(raw);
		}

		public void EndElement()
		{
			EndTag();
			text.Append("</").Append(openElements.Pop()).Append('>');
		}

		public override string ToString()
		{
			return text.ToString();
		}

		private void EndTag()
		{
			if (tagOpen)
			{
				text.Append('>');
				tagOpen = false;
			}
		}
	}
}
