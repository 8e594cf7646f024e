/*
 * Implements STUFF. Within the value, the run of length characters starting at the 1-based
 * position param[0] is removed, and param[2] is inserted in its place.
 */
using System;

namespace MelmeTro.Formatters
{
	public class stuff: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='STUFF ( character_expression , start , length , replaceWith_expression )' desc='Deletes a specified length of characters in the first string at the start position and then inserts the second string into the first string at the start position.'>"
				+ FSQLSTRING
				+ "<input name='start' desc='The 1-based position at which deletion and insertion start.' required='true' />"
				+ "<input name='length' desc='The number of characters to delete.' required='true' />"
				+ "<input name='replaceWith_expression' desc='The characters to insert at start.' required='true' />"
				+ "<output desc='The changed string; NULL for a start outside the string or a negative length.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public stuff() : base("STUFF", 3, 3)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			int start = NumericArguments.Int("STUFF", param[0]);
			int length = NumericArguments.Int("STUFF", param[1]);
			// start must point at an existing character, so an empty value always gives null; a
			// negative length also gives null.
			if(start < 1 || start > value.Length || length < 0)
				return null;
			// The deletion is capped at the characters left from start, and a null replacement
			// counts as empty. For example, STUFF('abcdef', 2, 3, 'XY') removes 'bcd' and inserts
			// 'XY', giving 'aXYef'.
			return value.Remove(start - 1, Math.Min(length, value.Length - start + 1)).Insert(start - 1, param[2] ?? "");
		}
	}
}
