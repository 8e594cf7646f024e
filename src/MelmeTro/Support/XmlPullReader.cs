namespace MelmeTro.Support
{
	using System;

	/// <summary>
	/// Hands sheet XML to the push parser one token at a time: HasMore() there is more (and Stop()
	/// was not called), NextToken() the next tag or text run, TakeText() the raw text read since the
	/// previous TakeText().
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

		public bool HasMore()
		{
			return !stopped && position < xml.Length;
		}

		public string NextToken()
		{
			int start = position, end = TokenEnd(xml, start);
			position = end < 0 ? xml.Length : end;
			return xml.Substring(start, position - start);
		}

		public string TakeText()
		{
			string text = xml.Substring(mark, position - mark);
			mark = position;
			return text;
		}

		public void Stop()
		{
			stopped = true;
		}

		/// <summary>
		/// The end of the token at start (a text run ends before the next '<'), or -1 when the xml
		/// holds only part of a tag.
		/// </summary>
		internal static int TokenEnd(string xml, int start)
		{
			if (xml[start] != '<')
			{
				int next = xml.IndexOf('<', start);
				return next < 0 ? xml.Length : next;
			}
			string close = string.CompareOrdinal(xml, start, "<!--", 0, 4) == 0 ? "-->" : string.CompareOrdinal(xml, start, "<![CDATA[", 0, 9) == 0 ? "]]>" : null;
			if (close != null)
			{
				int end = xml.IndexOf(close, start, StringComparison.Ordinal);
				return end < 0 ? -1 : end + close.Length;
			}
			// A '>' inside a quoted attribute value does not end the tag.
			char quote = '\0';
			for (int i = start + 1; i < xml.Length; i++)
			{
				char c = xml[i];
				if (quote != '\0')
					quote = c == quote ? '\0' : quote;
				else if (c == '"' || c == '\'')
					quote = c;
				else if (c == '>')
					return i + 1;
			}
			return -1;
		}
	}
}
