/*
 * Rounds a parsed number up to the nearest whole value for SQL CEILING and writes it with
 * ToString.
 */
using System;

namespace MelmeTro.Formatters
{
	public class ceiling2: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='CEILING ( numeric_expression )' desc='Returns the smallest integer greater than, or equal to, the specified numeric expression.'>"
				+ FSQLMATH
				+ "<input name='numeric_expression' desc='An expression of the exact numeric or approximate numeric data type category.' required='true' />"
				+ "<output desc='The smallest integer not below the expression.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("CEILING", param, 1, 1);
			double x = NumericArguments.Double("CEILING", param[0]);
			// Ceiling moves toward positive infinity, so -1.5 gives -1 and 2.1 gives 3; an
			// argument that parses as infinity is rejected by Result.
			return NumericArguments.Result("CEILING", Math.Ceiling(x));
		}
	}
}
