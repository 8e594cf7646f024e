/*
 * Raises e to a parsed number for SQL EXP and checks the result.
 */
using System;

namespace MelmeTro.Formatters
{
	public class exp: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='EXP ( float_expression )' desc='Returns the exponential value of the specified float expression.'>"
				+ FSQLMATH
				+ "<input name='float_expression' desc='The power to raise e to.' required='true' />"
				+ "<output desc='e raised to the expression.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("EXP", param, 1, 1);
			double x = NumericArguments.Double("EXP", param[0]);
			// Math.Exp overflows to infinity above about 709.78, so EXP(710) is rejected by
			// Result, while very negative inputs give 0.
			return NumericArguments.Result("EXP", Math.Exp(x));
		}
	}
}
