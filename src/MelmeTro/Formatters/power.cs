/*
 * Implements POWER. The value is the base and param[0] the exponent; both are read as doubles and
 * combined with Math.Pow, so POWER(2, 10) gives 1024.
 */
using System;

namespace MelmeTro.Formatters
{
	public class power: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='POWER ( float_expression , y )' desc='Returns the value of the specified expression to the specified power.'>"
				+ FSQLMATH
				+ "<input name='y' desc='The power to which to raise float_expression.' required='true' />"
				+ "<output desc='float_expression raised to the power y.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public power() : base("POWER", 1, 1)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			// Math.Pow returns NaN for cases such as a negative base with a fractional exponent,
			// and that NaN reaches Result unchanged.
			return NumericArguments.Result("POWER", Math.Pow(NumericArguments.Double("POWER", value), NumericArguments.Double("POWER", param[0])));
		}
	}
}
