/*
 * Computes the SQL ATN2 angle from two numeric strings, passing the first as y and the second as x
 * to Math.Atan2 and sending the result through the shared NaN and infinity check.
 */
using System;

namespace MelmeTro.Formatters
{
	public class atn2: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='ATN2 ( float_expression , float_expression )' desc='Returns the angle, in radians, between the positive x-axis and the ray from the origin to the point (y, x).'>"
				+ FSQLMATH
				+ "<input name='float_expression' desc='The y-coordinate of a point.' required='true' />"
				+ "<input name='float_expression2' desc='The x-coordinate of a point.' required='true' />"
				+ "<output desc='The angle in radians.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("ATN2", param, 2, 2);
			// Argument order matters: ATN2(1, -1) gives Atan2(1, -1), about 2.356 (3π/4).
			return NumericArguments.Result("ATN2", Math.Atan2(NumericArguments.Double("ATN2", param[0]), NumericArguments.Double("ATN2", param[1])));
		}
	}
}
