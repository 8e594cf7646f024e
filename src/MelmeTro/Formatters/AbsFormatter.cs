/*
 * Returns the absolute value of a single numeric argument as text, and describes the function
 * through Info markup that embeds the shared FSQLMATH element. Callers of the base class's
 * two-array Format get the values and params joined into one list first.
 */
using System;

using MelmeTro.Support;

namespace MelmeTro.Formatters
{
	public class AbsFormatter: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='ABS ( numeric_expression )' desc='Returns the absolute (positive) value of the specified numeric expression.'>"
				+ FSQLMATH
				+ "<input name='numeric_expression' desc='An expression of the exact numeric or approximate numeric data type category, except for the bit data type.' required='true' />"
				+ "<output desc='The absolute (positive) value of the specified numeric expression.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			// Exactly one argument is accepted; the result is the absolute value written with the
			// current culture's number format.
			if(param.Length!=1)
				throw new MIRORELException("ABS", "Formatter accepts 1 valued parameter.");
			
			// One-element array that the parse call fills; the parsed value is read back from
			// index 0.
			double[] number = new double[1];
			if(!NumericArguments.TryParseDouble(param[0], number))
				NumericArguments.ThrowInvalidDouble("ABS", param[0]);

			return System.Math.Abs(number[0]).ToString();
		}
	}
}
