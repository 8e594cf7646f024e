/*
 * Returns the local date and time for CURRENT_TIMESTAMP in the DATETIME form, so the value carries
 * three fraction digits.
 */
using System;

namespace MelmeTro.Formatters
{
	public class current_timestamp: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='CURRENT_TIMESTAMP' desc='Returns the current system timestamp as a datetime value, in local time; the same as GETDATE.'>"
				+ FSQLDATE
				+ "<output desc='The current date and time.' xs:type='datetime'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			// Any parameter at all is an error, since both bounds are zero.
			NumericArguments.Count("CURRENT_TIMESTAMP", param, 0, 0);
			return DateArguments.Write(DateTime.Now, DateArguments.DATETIME);
		}
	}
}
