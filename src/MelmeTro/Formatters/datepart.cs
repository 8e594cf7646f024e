/*
 * Returns one numeric datepart of a parsed date for SQL DATEPART, normalising the datepart name
 * with Unit and computing the value with DateArguments.Part.
 */
using System;

namespace MelmeTro.Formatters
{
	public class datepart: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='DATEPART ( datepart , date )' desc='Returns an integer representing the specified datepart of the specified date.'>"
				+ FSQLDATE
				+ "<input name='datepart' desc='The part: year, quarter, month, dayofyear, day, week, weekday, hour, minute, second, millisecond, microsecond, nanosecond, iso_week, or an abbreviation such as yy or mm.' required='true' />"
				+ "<input name='date' desc='An expression that resolves to a date or time value.' required='true' />"
				+ "<output desc='The part; weekday 1 is Sunday.' xs:type='int'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("DATEPART", param, 2, 2);
			string unit = DateArguments.Unit("DATEPART", param[0]);
			// A null date gives null, but only after the datepart has been validated; a date
			// string that fails to parse raises the conversion error.
			return param[1] == null ? null : DateArguments.Part(unit, DateArguments.Date("DATEPART", param[1])).ToString();
		}
	}
}
