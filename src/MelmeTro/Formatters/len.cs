/*
 * Implements LEN. A null argument yields null; otherwise the result is the number of characters
 * left after trailing spaces are removed.
 */
using System;

namespace MelmeTro.Formatters
{
	public class len: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='LEN ( string_expression )' desc='Returns the number of characters of the specified string expression, excluding trailing spaces.'>"
				+ FSQLSTRING
				+ "<input name='string_expression' desc='The string expression to measure.' required='true' />"
				+ "<output desc='The number of characters.' xs:type='int'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("LEN", param, 1, 1);
			// Only the space character is trimmed, and leading spaces still count, so ' ab  '
			// gives 3 and a trailing tab is counted.
			return param[0] == null ? null : param[0].TrimEnd(' ').Length.ToString();
		}
	}
}
