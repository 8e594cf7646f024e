/*
 * Implements TIMEFROMPARTS. Format passes 5, 5 to NumericArguments.Count, builds a DateTime from
 * the hour, minute and seconds, and writes only its time of day together with the fractions and
 * precision.
 */
using System;

namespace MelmeTro.Formatters
{
	public class timefromparts: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='TIMEFROMPARTS ( hour , minute , seconds , fractions , precision )' desc='Returns a time value for the specified time and with the specified precision.'>"
				+ FSQLDATE
				+ "<input name='hour' desc='The hour part.' required='true' />"
				+ "<input name='minute' desc='The minute part.' required='true' />"
				+ "<input name='seconds' desc='The seconds part.' required='true' />"
				+ "<input name='fractions' desc='The fractions of a second, in units of the precision.' required='true' />"
				+ "<input name='precision' desc='The number of fraction digits, from 0 to 7.' required='true' />"
				+ "<output desc='The value built from the parts.' xs:type='time'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("TIMEFROMPARTS", param, 5, 5);
			// FromParts takes six parts, so year 1, month 1 and day 1 are placed before the three
			// time parts. That date is never written, because the output pattern is HH:mm:ss.
			DateTime d = DateArguments.FromParts("TIMEFROMPARTS", new string[] { "1", "1", "1", param[0], param[1], param[2] }, 6);
			// HH is the 24-hour form, so an hour of 14 is written as 14, not 2.
			return DateArguments.WriteFraction("TIMEFROMPARTS", d, param[3], param[4], "HH:mm:ss");
		}
	}
}
