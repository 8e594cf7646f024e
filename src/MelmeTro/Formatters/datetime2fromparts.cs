/*
 * Builds a datetime2 value for SQL DATETIME2FROMPARTS from six date and time parts plus fractions
 * at a given precision, and writes it with exactly that many fraction digits.
 */
using System;

namespace MelmeTro.Formatters
{
	public class datetime2fromparts: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='DATETIME2FROMPARTS ( year , month , day , hour , minute , seconds , fractions , precision )' desc='Returns a datetime2 value for the specified date and time arguments, with the specified precision.'>"
				+ FSQLDATE
				+ "<input name='year' desc='The year part.' required='true' />"
				+ "<input name='month' desc='The month part.' required='true' />"
				+ "<input name='day' desc='The day part.' required='true' />"
				+ "<input name='hour' desc='The hour part.' required='true' />"
				+ "<input name='minute' desc='The minute part.' required='true' />"
				+ "<input name='seconds' desc='The seconds part.' required='true' />"
				+ "<input name='fractions' desc='The fractions of a second, in units of the precision.' required='true' />"
				+ "<input name='precision' desc='The number of fraction digits, from 0 to 7.' required='true' />"
				+ "<output desc='The value built from the parts.' xs:type='datetime'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("DATETIME2FROMPARTS", param, 8, 8);
			// Only six parts go to FromParts, leaving its milliseconds at zero so the fraction
			// comes solely from WriteFraction.
			DateTime d = DateArguments.FromParts("DATETIME2FROMPARTS", param, 6);
			// With fractions 5 and precision 3 the value gains 5 * 10^4 ticks, 5 ms, written
			// ".005"; precision 0 needs fractions 0 and writes no dot.
			return DateArguments.WriteFraction("DATETIME2FROMPARTS", d, param[6], param[7], "yyyy-MM-dd HH:mm:ss");
		}
	}
}
