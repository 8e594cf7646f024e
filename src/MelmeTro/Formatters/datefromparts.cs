/*
 * Builds a date from year, month and day for SQL DATEFROMPARTS and writes it as yyyy-MM-dd;
 * FromParts fills the time parts with zero.
 */
using System;

namespace MelmeTro.Formatters
{
	public class datefromparts: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='DATEFROMPARTS ( year , month , day )' desc='Returns a date value that maps to the specified year, month and day values.'>"
				+ FSQLDATE
				+ "<input name='year' desc='The year part.' required='true' />"
				+ "<input name='month' desc='The month part.' required='true' />"
				+ "<input name='day' desc='The day part.' required='true' />"
				+ "<output desc='The value built from the parts.' xs:type='date'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("DATEFROMPARTS", param, 3, 3);
			// An impossible date such as month 2, day 30 raises "Cannot construct data type date",
			// the name with FROMPARTS removed.
			return DateArguments.Write(DateArguments.FromParts("DATEFROMPARTS", param, 3), DateArguments.DATE);
		}
	}
}
