/*
 * Implements STR. The value is read as a number and written with invariant formatting,
 * right-aligned to param[0] characters (10 by default) with param[1] decimal places (0 by default,
 * at most 15).
 */
using System;
using System.Globalization;

namespace MelmeTro.Formatters
{
	public class str: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='STR ( float_expression [ , length [ , decimal ] ] )' desc='Returns character data converted from numeric data, right-justified to the specified length.'>"
				+ FSQLSTRING
				+ "<input name='length' desc='The total length, including the decimal point, sign, digits and spaces; 10 by default.' required='false' />"
				+ "<input name='decimal' desc='The number of places to the right of the decimal point, at most 15; 0 by default.' required='false' />"
				+ "<output desc='The number as text; asterisks when it does not fit the length.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public str() : base("STR", 0, 2)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			double number = NumericArguments.Double("STR", value);
			int length = param.Length > 0 ? NumericArguments.Int("STR", param[0]) : 10;
			int places = param.Length > 1 ? Math.Min(NumericArguments.Int("STR", param[1]), 15) : 0;
			// A width of 0 or less, or a negative number of places, gives null.
			if(length <= 0 || places < 0)
				return null;
			// Decimal places are dropped until the number fits; if even the integer part does not,
			// the result is all asterisks.
			string s;
			// Each pass rounds half away from zero and formats with F; if the text is too wide,
			// places drops by one and the pass repeats. For example, 3.14159 with length 4 and 3
			// places first gives 3.142 (5 chars), then 3.14, which fits.
			do
				s = Math.Round(number, places, MidpointRounding.AwayFromZero).ToString("F" + places, CultureInfo.InvariantCulture);
			while(s.Length > length && places-- > 0);
			// When even zero places do not fit, the whole width is filled with asterisks, so 12345
			// with length 3 gives ***. Otherwise the text is padded on the left.
			return s.Length > length ? new string('*', length) : s.PadLeft(length);
		}
	}
}
