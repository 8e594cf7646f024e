/*
 * Implements UPPER. Format takes one input and returns it in upper case; a null input passes
 * through as null.
 */
using System;

namespace MelmeTro.Formatters
{
	public class upper: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='UPPER ( character_expression )' desc='Returns a character expression with lowercase character data converted to uppercase.'>"
				+ FSQLSTRING
				+ "<input name='character_expression' desc='An expression of character data.' required='true' />"
				+ "<output desc='The expression in uppercase.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("UPPER", param, 1, 1);
			// ToUpperInvariant uses culture-independent casing, so 'i' becomes 'I' whatever the
			// current culture is.
			return param[0] == null ? null : param[0].ToUpperInvariant();
		}
	}
}
