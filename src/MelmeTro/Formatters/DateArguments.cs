using System;
using System.Globalization;

namespace MelmeTro.Formatters
{
	/// <summary>
	/// Date arguments and results of the SQL date functions: dates are read in the invariant
	/// culture, then in the current one, and written in SQL Server's ISO forms.
	/// </summary>
	public static class DateArguments
	{
		public const string DATE = "yyyy-MM-dd";
		public const string DATETIME = "yyyy-MM-dd HH:mm:ss.fff";
		public const string DATETIME2 = "yyyy-MM-dd HH:mm:ss.fffffff";
		public const string SMALLDATETIME = "yyyy-MM-dd HH:mm:ss";

		public static bool TryParse(string s, out DateTime d)
		{
			d = DateTime.MinValue;
			return s != null && (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
				|| DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d));
		}

		public static DateTime Date(string name, string s)
		{
			DateTime d;
			if(!TryParse(s, out d))
				throw new MIRORELException(name, "Conversion failed when converting date and/or time from character string: '" + s + "'.");
			return d;
		}

		public static string Write(DateTime d, string format)
		{
			return d.ToString(format, CultureInfo.InvariantCulture);
		}

		/// <summary>Builds a date from the first count parts (year, month, day, hour, minute, seconds,
		/// milliseconds); SQL raises an error where a part is out of range.</summary>
		public static DateTime FromParts(string name, string[] param, int count)
		{
			int[] p = new int[7];
			for(int i = 0; i < 7; i++)
				p[i] = i < count ? NumericArguments.Int(name, param[i]) : 0;
			try
			{
				return new DateTime(p[0], p[1], p[2], p[3], p[4], p[5], p[6]);
			}
			catch(ArgumentOutOfRangeException)
			{
				throw Invalid(name);
			}
		}

		/// <summary>Adds fractions of a second, given with precision digits, and writes the value with
		/// that many digits.</summary>
		public static string WriteFraction(string name, DateTime d, string fractions, string precision, string format)
		{
			int f = NumericArguments.Int(name, fractions);
			int p = NumericArguments.Int(name, precision);
			if(p < 0 || p > 7 || f < 0 || f >= Math.Pow(10, p))
				throw Invalid(name);
			return Write(d.AddTicks(f * (long)Math.Pow(10, 7 - p)), format + (p > 0 ? "." + new string('f', p) : ""));
		}

		private static MIRORELException Invalid(string name)
		{
			return new MIRORELException(name, "Cannot construct data type " + name.Replace("FROMPARTS", "").ToLower() + ", some of the arguments have values which are not valid.");
		}

		/// <summary>The datepart names and abbreviations that SQL Server accepts, as one canonical name each.</summary>
		public static string Unit(string name, string part)
		{
			switch(part == null ? "" : part.Trim().ToLowerInvariant())
			{
				case "year": case "yy": case "yyyy": return "year";
				case "quarter": case "qq": case "q": return "quarter";
				case "month": case "mm": case "m": return "month";
				case "dayofyear": case "dy": case "y": return "dayofyear";
				case "day": case "dd": case "d": return "day";
				case "week": case "wk": case "ww": return "week";
				case "weekday": case "dw": case "w": return "weekday";
				case "hour": case "hh": return "hour";
				case "minute": case "mi": case "n": return "minute";
				case "second": case "ss": case "s": return "second";
				case "millisecond": case "ms": return "millisecond";
				case "microsecond": case "mcs": return "microsecond";
				case "nanosecond": case "ns": return "nanosecond";
				case "iso_week": case "isowk": case "isoww": return "iso_week";
			}
			throw new MIRORELException(name, "'" + part + "' is not a recognized datepart option.");
		}

		/// <summary>DATEPART's value; weeks start on Sunday and weekday 1 is Sunday (DATEFIRST 7).</summary>
		public static int Part(string unit, DateTime d)
		{
			switch(unit)
			{
				case "year": return d.Year;
				case "quarter": return (d.Month + 2) / 3;
				case "month": return d.Month;
				case "dayofyear": return d.DayOfYear;
				case "day": return d.Day;
				case "week": return (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1;
				case "weekday": return (int)d.DayOfWeek + 1;
				case "hour": return d.Hour;
				case "minute": return d.Minute;
				case "second": return d.Second;
				case "millisecond": return d.Millisecond;
				case "microsecond": return (int)(d.Ticks % TimeSpan.TicksPerSecond / 10);
				case "nanosecond": return (int)(d.Ticks % TimeSpan.TicksPerSecond * 100);
				default: return (d.AddDays(3 - ((int)d.DayOfWeek + 6) % 7).DayOfYear - 1) / 7 + 1;
			}
		}
	}
}
