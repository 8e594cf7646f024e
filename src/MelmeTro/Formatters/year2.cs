/*
 * Implements YEAR. Format takes one input, parses it with DateArguments.Date and returns the year
 * as decimal text; a null input gives null.
 */
using System;

namespace MelmeTro.Formatters
{
	public class year2: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='YEAR ( date )' desc='Returns an integer that represents the year of the specified date.'>"
				+ FSQLDATE
				+ "<input name='date' desc='An expression that resolves to a date or time value.' required='true' />"
				+ "<output desc='The year.' xs:type='int'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("YEAR", param, 1, 1);
			// Null is tested first, so DateArguments.Date is never handed a null value.
			return param[0] == null ? null : DateArguments.Date("YEAR", param[0]).Year.ToString();
		}
	}
}
