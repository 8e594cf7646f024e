/*
 * Implements SMALLDATETIMEFROMPARTS. Exactly five arguments, year, month, day, hour and minute in
 * that order, are handed to DateArguments.FromParts, and the DateTime it returns is written in the
 * SMALLDATETIME form.
 */
using System;

namespace MelmeTro.Formatters
{
	public class smalldatetimefromparts: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='SMALLDATETIMEFROMPARTS ( year , month , day , hour , minute )' desc='Returns a smalldatetime value for the specified date and time.'>"
				+ FSQLDATE
				+ "<input name='year' desc='The year part.' required='true' />"
				+ "<input name='month' desc='The month part.' required='true' />"
				+ "<input name='day' desc='The day part.' required='true' />"
				+ "<input name='hour' desc='The hour part.' required='true' />"
				+ "<input name='minute' desc='The minute part.' required='true' />"
				+ "<output desc='The value built from the parts.' xs:type='datetime'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("SMALLDATETIMEFROMPARTS", param, 5, 5);
			// The 5 given to FromParts matches the five arguments allowed by Count. FromParts
			// receives the whole param array, so the argument order listed in Info must be kept.
			return DateArguments.Write(DateArguments.FromParts("SMALLDATETIMEFROMPARTS", param, 5), DateArguments.SMALLDATETIME);
		}
	}
}
