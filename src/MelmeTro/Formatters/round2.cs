/*
 * Implements ROUND. The value is converted to decimal, rounded half away from zero or truncated to
 * param[0] places, and converted back to double for output. A nonzero optional second parameter
 * selects truncation.
 */
using System;

namespace MelmeTro.Formatters
{
	public class round2: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='ROUND ( numeric_expression , length [ , function ] )' desc='Returns a numeric value, rounded (half away from zero) or truncated to the specified length or precision.'>"
				+ FSQLMATH
				+ "<input name='length' desc='The precision: decimal places when positive, places left of the decimal point when negative.' required='true' />"
				+ "<input name='function' desc='When not 0, the value is truncated instead of rounded.' required='false' />"
				+ "<output desc='The rounded value.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public round2() : base("ROUND", 1, 2)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			// Decimal arithmetic keeps a value such as 2.675 from rounding down.
			decimal x = (decimal)NumericArguments.Double("ROUND", value);
			// The length is clamped to -28..28, the widest span of places that decimal can hold.
			int length = Math.Max(Math.Min(NumericArguments.Int("ROUND", param[0]), 28), -28);
			// unit is the step to round to, so a length of 2 gives 0.01 and a length of -2 gives
			// 100.
			decimal unit = length >= 0 ? 1m / (decimal)Math.Pow(10, length) : (decimal)Math.Pow(10, -length);
			if(param.Length > 1 && param[1] != null && NumericArguments.Double("ROUND", param[1]) != 0)
				x -= x % unit;
			else
				x = length >= 0 ? Math.Round(x, length, MidpointRounding.AwayFromZero) : Math.Round(x / unit, MidpointRounding.AwayFromZero) * unit;
			return ((double)x).ToString();
		}
	}
}
