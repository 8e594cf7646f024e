/*
 * Implements LTRIM. A null argument returns null; any other string is returned without its leading
 * spaces.
 */
using System;

namespace MelmeTro.Formatters
{
	public class ltrim: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='LTRIM ( character_expression )' desc='Returns a character expression after it removes leading blanks.'>"
				+ FSQLSTRING
				+ "<input name='character_expression' desc='An expression of character data.' required='true' />"
				+ "<output desc='The expression without leading spaces.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("LTRIM", param, 1, 1);
			// Only ' ' is trimmed; leading tabs and newlines stay, so ' \tx' becomes '\tx'.
			return param[0] == null ? null : param[0].TrimStart(' ');
		}
	}
}
