/*
 * Implements PI. It accepts no arguments and returns Math.PI as text in the current culture's
 * number format, without going through NumericArguments.Result.
 */
using System;

namespace MelmeTro.Formatters
{
	public class pi: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='PI ( )' desc='Returns the constant value of PI.'>"
				+ FSQLMATH
				+ "<output desc='The value of PI.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("PI", param, 0, 0);
			return Math.PI.ToString();
		}
	}
}
