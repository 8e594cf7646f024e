/*
 * Implements RIGHT, the mirror of LEFT. param[0] is the number of characters taken from the end of
 * the value.
 */
using System;

namespace MelmeTro.Formatters
{
	public class right: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='RIGHT ( character_expression , integer_expression )' desc='Returns the right part of a character string with the specified number of characters.'>"
				+ FSQLSTRING
				+ "<input name='integer_expression' desc='The number of characters to return.' required='true' />"
				+ "<output desc='The rightmost characters.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public right() : base("RIGHT", 1, 1)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			int count = NumericArguments.Int("RIGHT", param[0]);
			// A negative count raises MIRORELException rather than returning null.
			if(count < 0)
				throw new MIRORELException("RIGHT", "Invalid length parameter passed to the right function.");
			// The start index is the length minus the capped count, so RIGHT('abcde', 2) starts at
			// index 3 and gives 'de'. A count larger than the length gives the whole string.
			return value.Substring(value.Length - Math.Min(count, value.Length));
		}
	}
}
