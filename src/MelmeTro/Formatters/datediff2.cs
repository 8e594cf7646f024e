using System;

namespace MelmeTro.Formatters
{
	public class datediff2: function, MIRORELFormatter
	{
		public string Info()
		{
			string s="<mirorel:info title='DATEDIFF ( datepart , startdate , enddate )' desc='Returns the count of the specified datepart boundaries crossed between the specified startdate and enddate.'>"
				+ FSQLDATE
				+ "<input name='datepart' desc='The part: year, quarter, month, dayofyear, day, week, weekday, hour, minute, second, millisecond, microsecond, nanosecond, iso_week, or an abbreviation such as yy or mm.' required='true' />"
				+ "<input name='startdate' desc='The start date or time.' required='true' />"
				+ "<input name='enddate' desc='The end date or time.' required='true' />"
				+ "<output desc='The number of boundaries crossed; negative when enddate is earlier.' xs:type='int'/>"
				+ "</mirorel:info>";
			return s;
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("DATEDIFF", param, 3, 3);
			string unit = DateArguments.Unit("DATEDIFF", param[0]);
			if(param[1] == null || param[2] == null)
				return null;
			DateTime s = DateArguments.Date("DATEDIFF", param[1]);
			DateTime e = DateArguments.Date("DATEDIFF", param[2]);
			long ticks = 0;
			switch(unit)
			{
				case "year": return (e.Year - s.Year).ToString();
				case "quarter": return (e.Year * 4 + (e.Month - 1) / 3 - s.Year * 4 - (s.Month - 1) / 3).ToString();
				case "month": return (e.Year * 12 + e.Month - s.Year * 12 - s.Month).ToString();
				// Day 0 (1 January of year 1) is a Monday, so Sunday-based weeks start on days 6, 13, ...
				case "week": case "iso_week": return ((e.Ticks / TimeSpan.TicksPerDay + 1) / 7 - (s.Ticks / TimeSpan.TicksPerDay + 1) / 7).ToString();
				case "hour": ticks = TimeSpan.TicksPerHour; break;
				case "minute": ticks = TimeSpan.TicksPerMinute; break;
				case "second": ticks = TimeSpan.TicksPerSecond; break;
				case "millisecond": ticks = TimeSpan.TicksPerMillisecond; break;
				case "microsecond": ticks = 10; break;
				case "nanosecond": return ((e.Ticks - s.Ticks) * 100).ToString();
				default: ticks = TimeSpan.TicksPerDay; break;
			}
			return (e.Ticks / ticks - s.Ticks / ticks).ToString();
		}
	}
}
