namespace MelmeTro.Support
{
	using System;

	/// <summary>
	/// Hands sheet XML to the push parser one token at a time: Mo() there is more (and Mn() was not
	/// called), MU() the next tag or text run, MH() the raw text read since the previous MH().
	/// </summary>
	internal sealed class XmlPullReader
	{
		private string xml;
		private int position;
		private int mark;
		private bool stopped;

		public XmlPullReader(string xml)
		{
			this.xml = xml;
		}

		public bool Mo()
		{
			return !stopped && position < xml.Length;
		}

		public string MU()
		{
			int start = position;
			position = TokenEnd(start);
			return xml.Substring(start, position - start);
		}

		public string MH()
		{
			string text = xml.Substring(mark, position - mark);
			mark = position;
			return text;
		}

		public void Mn()
		{
			stopped = true;
		}

		private int TokenEnd(int start)
		{
			int end;
			if (xml[start] != '<')
			{
				end = xml.IndexOf('<', start);
			}
			else if (string.CompareOrdinal(xml, start, "<!--", 0, 4) == 0 || string.CompareOrdinal(xml, start, "<![CDATA[", 0, 9) == 0)
			{
				string close = xml[start + 2] == '-' ? "-->" : "]]>";
				end = xml.IndexOf(close, start, StringComparison.Ordinal);
				end = end < 0 ? end : end + close.Length;
			}
			else
			{
				// A '>' inside a quoted attribute value does not end the tag.
				char quote = '\0';
				for (end = start + 1; end < xml.Length; end++)
				{
					char c = xml[end];
					if (quote != '\0')
						quote = c == quote ? '\0' : quote;
					else if (c == '"' || c == '\'')
						quote = c;
					else if (c == '>')
						break;
				}
				end = end < xml.Length ? end + 1 : -1;
			}

			return end < 0 ? xml.Length : end;
		}
	}
}
