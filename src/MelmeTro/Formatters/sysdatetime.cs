/*
 * Implements the SYSDATETIME function. Info describes it with the shared FSQLDATE block. Format
 * passes 0, 0 to NumericArguments.Count, because the function documents no inputs, and writes the
 * local clock's current time in the DATETIME2 form.
 */
using System;

namespace MelmeTro.Formatters
{
	public class sysdatetime: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='SYSDATETIME ( )' desc='Returns the current system timestamp as a datetime2(7) value, in local time.'>"
				+ FSQLDATE
				+ "<output desc='The current date and time.' xs:type='datetime'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("SYSDATETIME", param, 0, 0);
			return DateArguments.Write(DateTime.Now, DateArguments.DATETIME2);
		}
	}
}
