/*
 * Counts datepart boundaries crossed between two parsed dates for SQL DATEDIFF. Calendar units
 * compare year, quarter and month numbers; time units divide each date's tick count by the unit
 * length and subtract.
 */
using System;

namespace MelmeTro.Formatters
{
	public class datediff2: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='DATEDIFF ( datepart , startdate , enddate )' desc='Returns the count of the specified datepart boundaries crossed between the specified startdate and enddate.'>"
				+ FSQLDATE
				+ "<input name='datepart' desc='The part: year, quarter, month, dayofyear, day, week, weekday, hour, minute, second, millisecond, microsecond, nanosecond, iso_week, or an abbreviation such as yy or mm.' required='true' />"
				+ "<input name='startdate' desc='The start date or time.' required='true' />"
				+ "<input name='enddate' desc='The end date or time.' required='true' />"
				+ "<output desc='The number of boundaries crossed; negative when enddate is earlier.' xs:type='int'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("DATEDIFF", param, 3, 3);
			string unit = DateArguments.Unit("DATEDIFF", param[0]);
			if(param[1] == null || param[2] == null)
				return null;
			DateTime startDate = DateArguments.Date("DATEDIFF", param[1]);
			DateTime endDate = DateArguments.Date("DATEDIFF", param[2]);
			long ticks = 0;
			switch(unit)
			{
				// Only the years are compared: 31 December to 1 January of the next year gives 1.
				case "year": return (endDate.Year - startDate.Year).ToString();
				// Quarters are numbered year * 4 + (month - 1) / 3, so March to April of one year
				// gives 1.
				case "quarter": return (endDate.Year * 4 + (endDate.Month - 1) / 3 - startDate.Year * 4 - (startDate.Month - 1) / 3).ToString();
				case "month": return (endDate.Year * 12 + endDate.Month - startDate.Year * 12 - startDate.Month).ToString();
				// Day 0 (1 January of year 1) is a Monday, so Sunday-based weeks start on days 6, 13, ...
				case "week": case "iso_week": return ((endDate.Ticks / TimeSpan.TicksPerDay + 1) / 7 - (startDate.Ticks / TimeSpan.TicksPerDay + 1) / 7).ToString();
				case "hour": ticks = TimeSpan.TicksPerHour; break;
				case "minute": ticks = TimeSpan.TicksPerMinute; break;
				case "second": ticks = TimeSpan.TicksPerSecond; break;
				case "millisecond": ticks = TimeSpan.TicksPerMillisecond; break;
				case "microsecond": ticks = 10; break;
				// Nanoseconds are the tick difference times 100, as each tick is 100 ns.
				case "nanosecond": return ((endDate.Ticks - startDate.Ticks) * 100).ToString();
				default: ticks = TimeSpan.TicksPerDay; break;
			}
			// Both tick counts are divided before subtracting: 10:59:59 to 11:00:00 in hours gives
			// 11 - 10 = 1 though one second passed; dayofyear, day and weekday use whole days.
			return (endDate.Ticks / ticks - startDate.Ticks / ticks).ToString();
		}
	}
}
