using System;

namespace MelmeTro.Formatters
{
	public class quotename: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='QUOTENAME ( character_string [ , quote_character ] )' desc='Returns a Unicode string with the delimiters added to make the input string a valid delimited identifier.'>"
				+ FSQLSTRING
				+ "<input name='quote_character' desc='A one-character string to use as the delimiter: a single quote, a double quote, a bracket, a parenthesis, an angle bracket, a brace or a backtick; [ by default.' required='false' />"
				+ "<output desc='The delimited string; NULL for a string over 128 characters or an unknown delimiter.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		// A delimiter in QUOTES opens with the character at the same place in OPENS and closes
		// with the one in CLOSES.
		private const string QUOTES = "'\"[]()<>{}`";
		private const string OPENS = "'\"[[((<<{{`";
		private const string CLOSES = "'\"]]))>>}}`";

		public quotename() : base("QUOTENAME", 0, 1)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			string quote = param.Length > 0 ? param[0] : "[";
			int i = quote == null || quote.Length != 1 ? -1 : QUOTES.IndexOf(quote[0]);
			if(value.Length > 128 || i < 0)
				return null;
			// The closing delimiter is doubled inside the string.
			string close = CLOSES[i].ToString();
			return OPENS[i] + value.Replace(close, close + close) + close;
		}
	}
}
