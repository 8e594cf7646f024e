/*
 * Implements ISDATE. The one argument is passed to DateArguments.TryParse, and the outcome is
 * returned as the text 1 or 0; the parsed date itself is discarded.
 */
using System;

namespace MelmeTro.Formatters
{
	public class isdate: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='ISDATE ( expression )' desc='Returns 1 if the expression is a valid date or time value; otherwise, 0.'>"
				+ FSQLDATE
				+ "<input name='expression' desc='A character string to test.' required='true' />"
				+ "<output desc='1 for a valid date, else 0.' xs:type='int'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("ISDATE", param, 1, 1);
			DateTime d;
			// The answer is always "1" or "0", never null, so callers can test it without a null
			// check.
			return (DateArguments.TryParse(param[0], out d) ? 1 : 0).ToString();
		}
	}
}
