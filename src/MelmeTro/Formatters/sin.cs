/*
 * Implements SIN. One argument, taken as radians, is read as a double, and its sine from Math.Sin
 * goes to NumericArguments.Result.
 */
using System;

namespace MelmeTro.Formatters
{
	public class sin: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='SIN ( float_expression )' desc='Returns the trigonometric sine of the specified angle, in radians.'>"
				+ FSQLMATH
				+ "<input name='float_expression' desc='An angle in radians.' required='true' />"
				+ "<output desc='The sine.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("SIN", param, 1, 1);
			double x = NumericArguments.Double("SIN", param[0]);
			// Degrees must be converted first, for example with RADIANS. SIN(PI) gives a tiny
			// nonzero value, not exactly 0.
			return NumericArguments.Result("SIN", Math.Sin(x));
		}
	}
}
