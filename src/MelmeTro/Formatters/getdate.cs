/*
 * Implements GETDATE. It accepts no arguments and writes the local DateTime.Now in the DATETIME
 * form of DateArguments.Write; GETUTCDATE differs only in using DateTime.UtcNow.
 */
using System;

namespace MelmeTro.Formatters
{
	public class getdate: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='GETDATE ( )' desc='Returns the current system timestamp as a datetime value, in local time.'>"
				+ FSQLDATE
				+ "<output desc='The current date and time.' xs:type='datetime'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("GETDATE", param, 0, 0);
			return DateArguments.Write(DateTime.Now, DateArguments.DATETIME);
		}
	}
}
