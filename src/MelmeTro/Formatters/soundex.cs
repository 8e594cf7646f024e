using System;

namespace MelmeTro.Formatters
{
	public class soundex: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='SOUNDEX ( character_expression )' desc='Returns a four-character code to evaluate the similarity of two strings.'>"
				+ FSQLSTRING
				+ "<input name='character_expression' desc='An alphanumeric expression of character data.' required='true' />"
				+ "<output desc='The first letter followed by three digits.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		// Codes of A to Z; 0 marks vowels and the letters H, W and Y, which are not coded.
		private const string CODES = "01230120022455012623010202";

		public override string Format(string[] param)
		{
			NumericArguments.Count("SOUNDEX", param, 1, 1);
			if(param[0] == null)
				return null;
			string s = "";
			char last = '0';
			foreach(char c in param[0].ToUpperInvariant())
			{
				if(c < 'A' || c > 'Z')
					continue;
				char code = CODES[c - 'A'];
				if(s.Length == 0)
					s += c;
				else if(code != '0' && code != last)
					s += code;
				// H and W do not separate two letters of the same code; vowels do.
				if(c != 'H' && c != 'W')
					last = code;
				if(s.Length == 4)
					break;
			}
			return s.Length == 0 ? "0000" : s.PadRight(4, '0');
		}
	}
}
