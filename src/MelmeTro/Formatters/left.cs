/*
 * Implements LEFT over the value supplied through SingleValueNotNullFormatter, with param[0] as
 * the number of characters to keep from the start.
 */
using System;

namespace MelmeTro.Formatters
{
	public class left: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='LEFT ( character_expression , integer_expression )' desc='Returns the left part of a character string with the specified number of characters.'>"
				+ FSQLSTRING
				+ "<input name='integer_expression' desc='The number of characters to return.' required='true' />"
				+ "<output desc='The leftmost characters.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public left() : base("LEFT", 1, 1)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			int count = NumericArguments.Int("LEFT", param[0]);
			// A negative count is an error here, whereas REPLICATE and SPACE return null for one.
			if(count < 0)
				throw new MIRORELException("LEFT", "Invalid length parameter passed to the left function.");
			// The count is capped at the string length, so LEFT('abc', 5) gives 'abc' and a count
			// of 0 gives an empty string.
			return value.Substring(0, Math.Min(count, value.Length));
		}
	}
}
