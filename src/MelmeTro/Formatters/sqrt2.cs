/*
 * Implements SQRT. One argument is read as a double, its square root is taken with Math.Sqrt, and
 * the result goes to NumericArguments.Result.
 */
using System;

namespace MelmeTro.Formatters
{
	public class sqrt2: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='SQRT ( float_expression )' desc='Returns the square root of the specified float value.'>"
				+ FSQLMATH
				+ "<input name='float_expression' desc='An expression of type float, not negative.' required='true' />"
				+ "<output desc='The square root.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("SQRT", param, 1, 1);
			double x = NumericArguments.Double("SQRT", param[0]);
			// Math.Sqrt returns NaN for a negative input instead of throwing, so SQRT(-4) hands
			// NaN to Result, while SQRT(16) gives 4.
			return NumericArguments.Result("SQRT", Math.Sqrt(x));
		}
	}
}
