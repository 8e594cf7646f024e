/*
 * Builds a datetime from seven parts for SQL DATETIMEFROMPARTS and writes it with three fraction
 * digits in the DATETIME form.
 */
using System;

namespace MelmeTro.Formatters
{
	public class datetimefromparts: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='DATETIMEFROMPARTS ( year , month , day , hour , minute , seconds , milliseconds )' desc='Returns a datetime value for the specified date and time arguments.'>"
				+ FSQLDATE
				+ "<input name='year' desc='The year part.' required='true' />"
				+ "<input name='month' desc='The month part.' required='true' />"
				+ "<input name='day' desc='The day part.' required='true' />"
				+ "<input name='hour' desc='The hour part.' required='true' />"
				+ "<input name='minute' desc='The minute part.' required='true' />"
				+ "<input name='seconds' desc='The seconds part.' required='true' />"
				+ "<input name='milliseconds' desc='The milliseconds part.' required='true' />"
				+ "<output desc='The value built from the parts.' xs:type='datetime'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("DATETIMEFROMPARTS", param, 7, 7);
			// Each part is truncated by Int first, so a minute of 12.7 is 12; a millisecond of
			// 1000 or above, like a day of 32, raises "Cannot construct data type datetime".
			return DateArguments.Write(DateArguments.FromParts("DATETIMEFROMPARTS", param, 7), DateArguments.DATETIME);
		}
	}
}
