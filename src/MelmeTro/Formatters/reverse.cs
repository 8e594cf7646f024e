/*
 * Implements REVERSE. Null stays null; otherwise the UTF-16 chars of the string are returned in
 * reverse order.
 */
using System;

namespace MelmeTro.Formatters
{
	public class reverse: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='REVERSE ( string_expression )' desc='Returns the reverse order of a string value.'>"
				+ FSQLSTRING
				+ "<input name='string_expression' desc='An expression of a string.' required='true' />"
				+ "<output desc='The characters in reverse order.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("REVERSE", param, 1, 1);
			if(param[0] == null)
				return null;
			// Reversal works per char, so a character stored as a surrogate pair ends up with its
			// two halves swapped, and combining marks move to the other side of their base letter.
			char[] chars = param[0].ToCharArray();
			Array.Reverse(chars);
			return new string(chars);
		}
	}
}
