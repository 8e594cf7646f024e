/*
 * Implements RADIANS. One argument in degrees is read as a double and multiplied by pi over 180,
 * so 180 gives Math.PI and 90 gives half of it.
 */
using System;

namespace MelmeTro.Formatters
{
	public class radians: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='RADIANS ( numeric_expression )' desc='Returns radians when a numeric expression, in degrees, is entered.'>"
				+ FSQLMATH
				+ "<input name='numeric_expression' desc='An angle in degrees.' required='true' />"
				+ "<output desc='The angle in radians.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("RADIANS", param, 1, 1);
			double x = NumericArguments.Double("RADIANS", param[0]);
			// The result stays a double; no rounding is applied before it reaches Result.
			return NumericArguments.Result("RADIANS", x * Math.PI / 180);
		}
	}
}
