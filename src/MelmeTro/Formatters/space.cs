/*
 * Implements SPACE, producing a string of spaces whose length is the one integer argument.
 */
using System;

namespace MelmeTro.Formatters
{
	public class space: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='SPACE ( integer_expression )' desc='Returns a string of repeated spaces.'>"
				+ FSQLSTRING
				+ "<input name='integer_expression' desc='A positive integer that indicates the number of spaces.' required='true' />"
				+ "<output desc='The spaces; NULL for a negative count.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("SPACE", param, 1, 1);
			int count = NumericArguments.Int("SPACE", param[0]);
			// A negative count gives null, 0 gives an empty string and 3 gives three spaces. The
			// string is built in one step by the repeat-char constructor.
			return count < 0 ? null : new string(' ', count);
		}
	}
}
