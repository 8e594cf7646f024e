/*
 * Implements FLOOR. A single argument is read as a double, rounded down with Math.Floor and handed
 * to NumericArguments.Result, so -2.5 becomes -3 and 2.5 becomes 2.
 */
using System;

namespace MelmeTro.Formatters
{
	public class floor2: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='FLOOR ( numeric_expression )' desc='Returns the largest integer less than or equal to the specified numeric expression.'>"
				+ FSQLMATH
				+ "<input name='numeric_expression' desc='An expression of the exact numeric or approximate numeric data type category.' required='true' />"
				+ "<output desc='The largest integer not above the expression.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("FLOOR", param, 1, 1);
			double x = NumericArguments.Double("FLOOR", param[0]);
			// Math.Floor returns a double, so the value Result receives stays floating-point and
			// is not turned into an integer type.
			return NumericArguments.Result("FLOOR", Math.Floor(x));
		}
	}
}
