using System;

namespace MelmeTro.Formatters
{
	/// <summary>
	/// Implements LOG, with the value as the number and an optional param[0] as the base; without a
	/// base, Math.Log gives the natural logarithm.
	/// </summary>
	public class log: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='LOG ( float_expression [ , base ] )' desc='Returns the natural logarithm of the specified float expression, or its logarithm to the given base.'>"
				+ FSQLMATH
				+ "<input name='base' desc='The base of the logarithm; e by default.' required='false' />"
				+ "<output desc='The logarithm.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public log() : base("LOG", 0, 1)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			double x = NumericArguments.Double("LOG", value);
			// The two-argument Math.Log(x, b) handles a base, so LOG(8, 2) gives 3. Inputs such as
			// 0 or a negative number give infinity or NaN, which reach NumericArguments.Result as
			// they are.
			return NumericArguments.Result("LOG", param.Length > 0 ? Math.Log(x, NumericArguments.Double("LOG", param[0])) : Math.Log(x));
		}
	}
}
