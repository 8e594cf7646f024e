/*
 * Implements MONTH. A null argument gives null; otherwise DateArguments.Date parses the argument
 * and the month number, 1 to 12, is returned as text.
 */
using System;

namespace MelmeTro.Formatters
{
	public class month2: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='MONTH ( date )' desc='Returns an integer that represents the month of the specified date.'>"
				+ FSQLDATE
				+ "<input name='date' desc='An expression that resolves to a date or time value.' required='true' />"
				+ "<output desc='The month.' xs:type='int'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("MONTH", param, 1, 1);
			return param[0] == null ? null : DateArguments.Date("MONTH", param[0]).Month.ToString();
		}
	}
}
