/*
 * Implements UNICODE. Format takes one input and returns the numeric value of its first char as
 * decimal text, or null when the input is null or empty.
 */
using System;

namespace MelmeTro.Formatters
{
	public class unicode: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='UNICODE ( ncharacter_expression )' desc='Returns the integer value, as defined by the Unicode standard, for the first character of the input expression.'>"
				+ FSQLSTRING
				+ "<input name='ncharacter_expression' desc='A character expression.' required='true' />"
				+ "<output desc='The code of the first character; NULL for an empty expression.' xs:type='int'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("UNICODE", param, 1, 1);
			if(param[0] == null || param[0].Length == 0)
				return null;
			// A string indexer yields one UTF-16 code unit, so a character beyond U+FFFF gives its
			// high surrogate: U+1F600 gives 55357, not 128512.
			return ((int)param[0][0]).ToString();
		}
	}
}
