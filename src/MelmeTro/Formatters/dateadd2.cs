/*
 * Adds a signed count of a datepart to a parsed date for SQL DATEADD and writes it in the DATETIME
 * form; the datepart is normalised by Unit, and a result past the range of DateTime becomes the
 * SQL overflow error.
 */
using System;

namespace MelmeTro.Formatters
{
	public class dateadd2: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='DATEADD ( datepart , number , date )' desc='Adds a number (a signed integer) to a datepart of an input date, and returns a modified date/time value.'>"
				+ FSQLDATE
				+ "<input name='datepart' desc='The part: year, quarter, month, dayofyear, day, week, weekday, hour, minute, second, millisecond, microsecond, nanosecond, iso_week, or an abbreviation such as yy or mm.' required='true' />"
				+ "<input name='number' desc='The number of parts to add; it may be negative.' required='true' />"
				+ "<input name='date' desc='The date or time to add to.' required='true' />"
				+ "<output desc='The modified date and time.' xs:type='datetime'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("DATEADD", param, 3, 3);
			// The datepart is checked before the nulls, so an unknown datepart is an error even
			// when number or date is null.
			string unit = DateArguments.Unit("DATEADD", param[0]);
			if(param[1] == null || param[2] == null)
				return null;
			int amount = NumericArguments.Int("DATEADD", param[1]);
			DateTime d = DateArguments.Date("DATEADD", param[2]);
			try
			{
				switch(unit)
				{
					case "year": d = d.AddYears(amount); break;
					case "quarter": d = d.AddMonths(3 * amount); break;
					case "month": d = d.AddMonths(amount); break;
					// Both week kinds add seven days per unit; dayofyear, day and weekday fall to
					// the default and add whole days.
					case "week": case "iso_week": d = d.AddDays(7.0 * amount); break;
					case "hour": d = d.AddHours(amount); break;
					case "minute": d = d.AddMinutes(amount); break;
					case "second": d = d.AddSeconds(amount); break;
					case "millisecond": d = d.AddMilliseconds(amount); break;
					// Ten ticks make a microsecond, computed in long.
					case "microsecond": d = d.AddTicks(10L * amount); break;
					// Integer division by the 100 ns of a tick: 250 adds 2 ticks and 99 adds none.
					case "nanosecond": d = d.AddTicks(amount / 100); break;
					default: d = d.AddDays(amount); break;
				}
			}
			catch(ArgumentOutOfRangeException)
			{
				throw new MIRORELException("DATEADD", "Adding a value to a 'datetime' column caused an overflow.");
			}
			return DateArguments.Write(d, DateArguments.DATETIME);
		}
	}
}
