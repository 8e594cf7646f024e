/*
 * Implements LOWER. Null stays null, and any other string is lowered with invariant-culture rules.
 */
using System;

namespace MelmeTro.Formatters
{
	public class lower: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='LOWER ( character_expression )' desc='Returns a character expression after converting uppercase character data to lowercase.'>"
				+ FSQLSTRING
				+ "<input name='character_expression' desc='An expression of character data.' required='true' />"
				+ "<output desc='The expression in lowercase.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("LOWER", param, 1, 1);
			return param[0] == null ? null : param[0].ToLowerInvariant();
		}
	}
}
