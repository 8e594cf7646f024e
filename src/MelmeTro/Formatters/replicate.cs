/*
 * Implements REPLICATE, repeating the value param[0] times.
 */
using System;
using System.Text;

namespace MelmeTro.Formatters
{
	public class replicate: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='REPLICATE ( string_expression , integer_expression )' desc='Repeats a string value a specified number of times.'>"
				+ FSQLSTRING
				+ "<input name='integer_expression' desc='The number of times to repeat the string.' required='true' />"
				+ "<output desc='The repeated string; NULL for a negative count.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public replicate() : base("REPLICATE", 1, 1)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			int count = NumericArguments.Int("REPLICATE", param[0]);
			// A negative count gives null rather than an error.
			if(count < 0)
				return null;
			// StringBuilder.Insert with a count inserts the string that many times in one call. So
			// REPLICATE('ab', 3) gives 'ababab', and a count of 0 gives an empty string.
			return new StringBuilder().Insert(0, value, count).ToString();
		}
	}
}
