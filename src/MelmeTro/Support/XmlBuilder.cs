namespace MelmeTro.Support
{
	using System.Collections.Generic;
	using System.Text;

	/// <summary>
	/// Writes XML under a root whose start tag the caller supplies as raw text: MG opens a child,
	/// PT adds an attribute, Mn() ends the open tag as empty, Mn(text) appends raw text, Mo() closes
	/// the innermost open element (the root last).
	/// </summary>
	internal sealed class XmlBuilder
	{
		private StringBuilder text = new StringBuilder();
		private Stack<string> open = new Stack<string>();
		private bool tagOpen;

		public XmlBuilder(string root)
		{
			open.Push(root);
		}

		public void MG(string tag)
		{
			EndTag();
			text.Append('<').Append(tag);
			open.Push(tag);
			tagOpen = true;
		}

		public void PT(string name, string value)
		{
			text.Append(' ').Append(name).Append("=\"").Append(FeedHelper.W(value)).Append('"');
		}

		public void Mn()
		{
			text.Append("/>");
			open.Pop();
			tagOpen = false;
		}

		public void Mn(string raw)
		{
			EndTag();
			text.Append(raw);
		}

		public void Mo()
		{
			EndTag();
			text.Append("</").Append(open.Pop()).Append('>');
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
