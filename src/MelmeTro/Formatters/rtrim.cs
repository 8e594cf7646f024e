/*
 * Implements RTRIM. A null argument gives null, and any other string loses its trailing spaces.
 */
using System;

namespace MelmeTro.Formatters
{
	public class rtrim: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='RTRIM ( character_expression )' desc='Returns a character string after truncating all trailing spaces.'>"
				+ FSQLSTRING
				+ "<input name='character_expression' desc='An expression of character data.' required='true' />"
				+ "<output desc='The expression without trailing spaces.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("RTRIM", param, 1, 1);
			// Only ' ' is removed, as in LEN, so trailing tabs and newlines are kept and 'a \t'
			// stays unchanged.
			return param[0] == null ? null : param[0].TrimEnd(' ');
		}
	}
}
