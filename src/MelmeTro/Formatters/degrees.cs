/*
 * Converts radians to degrees for SQL DEGREES by multiplying by 180 / π and checking the result.
 */
using System;

namespace MelmeTro.Formatters
{
	public class degrees: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='DEGREES ( numeric_expression )' desc='Returns the corresponding angle in degrees for an angle specified in radians.'>"
				+ FSQLMATH
				+ "<input name='numeric_expression' desc='An angle in radians.' required='true' />"
				+ "<output desc='The angle in degrees.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("DEGREES", param, 1, 1);
			double x = NumericArguments.Double("DEGREES", param[0]);
			// π radians gives 180; an input near double's maximum overflows to infinity on the
			// multiply and is rejected by Result.
			return NumericArguments.Result("DEGREES", x * 180 / Math.PI);
		}
	}
}
