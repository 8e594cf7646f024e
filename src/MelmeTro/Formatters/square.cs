/*
 * Implements SQUARE by multiplying the one numeric argument by itself, so -3 gives 9.
 */
using System;

namespace MelmeTro.Formatters
{
	public class square: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='SQUARE ( float_expression )' desc='Returns the square of the specified float value.'>"
				+ FSQLMATH
				+ "<input name='float_expression' desc='An expression of type float.' required='true' />"
				+ "<output desc='The square.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("SQUARE", param, 1, 1);
			double x = NumericArguments.Double("SQUARE", param[0]);
			// For very large inputs the product overflows to positive infinity, which Result
			// receives as it is.
			return NumericArguments.Result("SQUARE", x * x);
		}
	}
}
