/*
 * Implements GETUTCDATE. It accepts no arguments and writes DateTime.UtcNow through
 * DateArguments.Write in the DATETIME form, so its result differs from GETDATE's by the local UTC
 * offset.
 */
using System;

namespace MelmeTro.Formatters
{
	public class getutcdate: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='GETUTCDATE ( )' desc='Returns the current system timestamp as a datetime value, in UTC.'>"
				+ FSQLDATE
				+ "<output desc='The current date and time.' xs:type='datetime'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("GETUTCDATE", param, 0, 0);
			return DateArguments.Write(DateTime.UtcNow, DateArguments.DATETIME);
		}
	}
}
