/*
 * Implements LOG10. One argument is read as a double, and its base-10 logarithm from Math.Log10 is
 * passed to NumericArguments.Result, so 1000 gives 3.
 */
using System;

namespace MelmeTro.Formatters
{
	public class log10: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='LOG10 ( float_expression )' desc='Returns the base-10 logarithm of the specified float expression.'>"
				+ FSQLMATH
				+ "<input name='float_expression' desc='An expression of type float, greater than 0.' required='true' />"
				+ "<output desc='The base-10 logarithm.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("LOG10", param, 1, 1);
			double x = NumericArguments.Double("LOG10", param[0]);
			// Math.Log10 yields negative infinity for 0 and NaN for a negative number; these go to
			// Result unchanged.
			return NumericArguments.Result("LOG10", Math.Log10(x));
		}
	}
}
