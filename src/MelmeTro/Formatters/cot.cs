/*
 * Computes the cotangent for SQL COT as the reciprocal of Math.Tan, with the shared parse and
 * result checks.
 */
using System;

namespace MelmeTro.Formatters
{
	public class cot: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='COT ( float_expression )' desc='Returns the trigonometric cotangent of the specified angle, in radians.'>"
				+ FSQLMATH
				+ "<input name='float_expression' desc='An angle in radians.' required='true' />"
				+ "<output desc='The cotangent.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("COT", param, 1, 1);
			double x = NumericArguments.Double("COT", param[0]);
			// At 0 the division is 1 / 0, positive infinity, so Result raises the invalid floating
			// point error.
			return NumericArguments.Result("COT", 1 / Math.Tan(x));
		}
	}
}
