/*
 * Implements NCHAR, turning an integer code into the single UTF-16 char with that value.
 */
using System;

namespace MelmeTro.Formatters
{
	public class nchar: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='NCHAR ( integer_expression )' desc='Returns the Unicode character with the specified integer code.'>"
				+ FSQLSTRING
				+ "<input name='integer_expression' desc='An integer from 0 through 65535.' required='true' />"
				+ "<output desc='The character; NULL for a code outside 0 to 65535.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("NCHAR", param, 1, 1);
			int code = NumericArguments.Int("NCHAR", param[0]);
			// Codes outside 0 to 65535 give null instead of an error. Codes inside the range are
			// cast directly, so 65 gives 'A', and a surrogate code yields a lone surrogate char.
			if(code < 0 || code > 65535)
				return null;
			return ((char)code).ToString();
		}
	}
}
