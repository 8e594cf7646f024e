/*
 * Turns an integer code into a one-character string for SQL CHAR, answering null instead of an
 * error when the code lies outside 0 to 255.
 */
using System;

namespace MelmeTro.Formatters
{
	public class char2: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='CHAR ( integer_expression )' desc='Returns the single-byte character with the specified integer code.'>"
				+ FSQLSTRING
				+ "<input name='integer_expression' desc='An integer from 0 through 255.' required='true' />"
				+ "<output desc='The character; NULL for a code outside 0 to 255.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("CHAR", param, 1, 1);
			// Int truncates, so 65.9 becomes 65 and gives "A".
			int code = NumericArguments.Int("CHAR", param[0]);
			if(code < 0 || code > 255)
				return null;
			return ((char)code).ToString();
		}
	}
}
