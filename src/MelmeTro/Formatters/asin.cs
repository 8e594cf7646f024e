/*
 * Returns the arcsine of one numeric argument, in radians, as text, and describes the call through
 * Info markup under the shared FSQLMATH element. Any argument count other than one throws before
 * parsing starts.
 */
using System;
using MelmeTro.Support;

namespace MelmeTro.Formatters
{
	public class asin: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='ASIN ( float_expression )' desc='Returns the angle, in radians, whose sine is the specified float expression. This is also called arcsine.'>"
				+ FSQLMATH 
				+ "<input name='float_expression' desc='An expression of a float number with a value from -1 to 1. Values outside this range return NULL.' required='true' />"
				+ "<output desc='The angle in radians.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			if(param.Length!=1)
				throw new MIRORELException("ASIN", "Formatter accepts 1 valued parameter.");

			double[] number = new double[1];
			// No range check is made, so inputs outside -1 to 1 give NaN as text rather than null.
			if(!NumericArguments.TryParseDouble(param[0], number))
				NumericArguments.ThrowInvalidDouble("ASIN", param[0]);

			// Math.Asin maps inputs from -1 to 1 onto -pi/2 to pi/2; for example, an input of 1
			// gives about 1.5708.
			return Math.Asin(number[0]).ToString();
		}
	}
}
