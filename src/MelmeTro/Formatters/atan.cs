/*
 * Returns the arctangent of one numeric argument, in radians, as text, and describes the call
 * through Info markup with the shared FSQLMATH element. A wrong argument count throws, and parsing
 * uses the same one-slot array as the ABS and ASIN formatters.
 */
using System;
using MelmeTro.Support;

namespace MelmeTro.Formatters
{
	public class atan: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='ATAN ( float_expression )' desc='Returns the angle in radians whose tangent is a specified float expression. This is also called arctangent.'>"
				+ FSQLMATH 
				+ "<input name='float_expression' desc='An expression of a float.' required='true' />"
				+ "<output desc='The angle in radians.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			if(param.Length!=1)
				throw new MIRORELException("ATAN", "Formatter accepts 1 valued parameter.");

			double[] number = new double[1];
			if(!NumericArguments.TryParseDouble(param[0], number))
				NumericArguments.ThrowInvalidDouble("ATAN", param[0]);

			// Any finite input is valid; the result lies between -pi/2 and pi/2.
			return Math.Atan(number[0]).ToString();
		}
	}
}
