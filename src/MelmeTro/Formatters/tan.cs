/*
 * Implements TAN. Format passes 1, 1 to NumericArguments.Count, which matches the single
 * documented input, parses that input as a double and hands Math.Tan's value to
 * NumericArguments.Result.
 */
using System;

namespace MelmeTro.Formatters
{
	public class tan: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='TAN ( float_expression )' desc='Returns the tangent of the input expression.'>"
				+ FSQLMATH
				+ "<input name='float_expression' desc='An angle in radians.' required='true' />"
				+ "<output desc='The tangent.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("TAN", param, 1, 1);
			// Math.Tan works in radians, so an angle of 45 degrees must arrive as about 0.7854 to
			// give 1.
			double x = NumericArguments.Double("TAN", param[0]);
			return NumericArguments.Result("TAN", Math.Tan(x));
		}
	}
}
