/*
 * Returns the cosine of an angle given in radians for SQL COS, parsing the argument and checking
 * the result with NumericArguments.Result.
 */
using System;

namespace MelmeTro.Formatters
{
	public class cos: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='COS ( float_expression )' desc='Returns the trigonometric cosine of the specified angle, in radians.'>"
				+ FSQLMATH
				+ "<input name='float_expression' desc='An angle in radians.' required='true' />"
				+ "<output desc='The cosine.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("COS", param, 1, 1);
			double x = NumericArguments.Double("COS", param[0]);
			// An argument that parses as infinity gives NaN, which Result turns into an error.
			return NumericArguments.Result("COS", Math.Cos(x));
		}
	}
}
