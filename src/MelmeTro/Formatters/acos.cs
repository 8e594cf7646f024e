/*
 * Implements the ACOS formatter. It parses exactly one argument as a float and returns its
 * arccosine in radians as text, or null when the value lies outside [-1, 1].
 */
using System;
using MelmeTro.Support;

namespace MelmeTro.Formatters
{
	public class acos: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='ACOS ( float_expression )' desc='Returns the angle, in radians, whose cosine is the specified float expression; also called arccosine.'>"
				+ FSQLMATH
				+ "<input name='float_expression' desc='A float number with a value from -1 to 1. Values outside this range return NULL.' req=true />"
				+ "<output desc='The angle in radians.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			if(param.Length!=1)
				throw new MIRORELException("ACOS", "Formatter accepts 1 valued parameter.");
			
			float[] number = new float[1];
			if(!NumericArguments.TryParseFloat(param[0], number))
				NumericArguments.ThrowInvalidFloat("ACOS", param[0]);

			// Out-of-range input gives null rather than an error. For example, "1.5" returns null,
			// while "-1" returns the text of Math.Acos(-1), which is π.
			if( -1 > number[0] || number[0] > 1 )
				return null;

			return Math.Acos(number[0]).ToString();
		}
	}
}
