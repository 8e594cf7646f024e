/*
 * Returns the English name of the month or weekday for SQL DATENAME, and for every other datepart
 * the number DATEPART gives, as text.
 */
using System;
using System.Globalization;

namespace MelmeTro.Formatters
{
	public class datename: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='DATENAME ( datepart , date )' desc='Returns a character string representing the specified datepart of the specified date.'>"
				+ FSQLDATE
				+ "<input name='datepart' desc='The part: year, quarter, month, dayofyear, day, week, weekday, hour, minute, second, millisecond, or an abbreviation such as yy or mm.' required='true' />"
				+ "<input name='date' desc='An expression that resolves to a date or time value.' required='true' />"
				+ "<output desc='The English name of the month or weekday, else the number of the part.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("DATENAME", param, 2, 2);
			// The datepart is checked before the null date, so an unknown one errors even then.
			string unit = DateArguments.Unit("DATENAME", param[0]);
			if(param[1] == null)
				return null;
			DateTime d = DateArguments.Date("DATENAME", param[1]);
			if(unit == "month")
				return d.ToString("MMMM", CultureInfo.InvariantCulture);
			if(unit == "weekday")
				return d.ToString("dddd", CultureInfo.InvariantCulture);
			// Any other normalised unit, including week and iso_week, goes through Part.
			return DateArguments.Part(unit, d).ToString();
		}
	}
}
