/*
 * Implements SYSUTCDATETIME. Format writes DateTime.UtcNow in the DATETIME2 form, so it differs
 * from SYSDATETIME only in using UTC rather than local time.
 */
using System;

namespace MelmeTro.Formatters
{
	public class sysutcdatetime: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='SYSUTCDATETIME ( )' desc='Returns the current system timestamp as a datetime2(7) value, in UTC.'>"
				+ FSQLDATE
				+ "<output desc='The current date and time.' xs:type='datetime'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("SYSUTCDATETIME", param, 0, 0);
			return DateArguments.Write(DateTime.UtcNow, DateArguments.DATETIME2);
		}
	}
}
