/*
 * Returns the day of the month of a parsed date for SQL DAY, or null for a null argument.
 */
using System;

namespace MelmeTro.Formatters
{
	public class day2: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='DAY ( date )' desc='Returns an integer that represents the day of the month of the specified date.'>"
				+ FSQLDATE
				+ "<input name='date' desc='An expression that resolves to a date or time value.' required='true' />"
				+ "<output desc='The day of the month.' xs:type='int'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("DAY", param, 1, 1);
			// A string that parses in neither the invariant nor the current culture raises the
			// conversion error.
			return param[0] == null ? null : DateArguments.Date("DAY", param[0]).Day.ToString();
		}
	}
}
