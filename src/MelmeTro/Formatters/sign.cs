/*
 * Implements SIGN. One argument read as a double is mapped by Math.Sign to -1, 0 or 1 and passed
 * to NumericArguments.Result.
 */
using System;

namespace MelmeTro.Formatters
{
	public class sign: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='SIGN ( numeric_expression )' desc='Returns the positive (+1), zero (0), or negative (-1) sign of the specified expression.'>"
				+ FSQLMATH
				+ "<input name='numeric_expression' desc='An expression of the exact numeric or approximate numeric data type category.' required='true' />"
				+ "<output desc='1, 0 or -1.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("SIGN", param, 1, 1);
			double x = NumericArguments.Double("SIGN", param[0]);
			// Math.Sign throws ArithmeticException for NaN, so a NaN from Double surfaces as that
			// exception rather than as a result. Negative zero gives 0.
			return NumericArguments.Result("SIGN", Math.Sign(x));
		}
	}
}
