/*
 * Returns the last day of a date's month, optionally shifted by a number of months, for SQL
 * EOMONTH; the base class checks the count and turns a null value into null.
 */
using System;

namespace MelmeTro.Formatters
{
	public class eomonth: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='EOMONTH ( start_date [ , month_to_add ] )' desc='Returns the last day of the month containing a specified date, with an optional offset.'>"
				+ FSQLDATE
				+ "<input name='month_to_add' desc='The number of months to add to start_date first.' required='false' />"
				+ "<output desc='The last day of the month.' xs:type='date'/>"
				+ "</mirorel:info>";
		}

		public eomonth() : base("EOMONTH", 0, 1)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			DateTime d = DateArguments.Date("EOMONTH", value);
			// It goes to the 1st, adds the offset plus one month, and steps back a day: 31 January
			// with offset 1 goes to 1 March, then to the last day of February.
			d = new DateTime(d.Year, d.Month, 1).AddMonths(param.Length > 0 ? NumericArguments.Int("EOMONTH", param[0]) + 1 : 1).AddDays(-1);
			return DateArguments.Write(d, DateArguments.DATE);
		}
	}
}
