/*
 * Implements FORMAT. The value comes first, param[0] is a .NET format string and param[1] is an
 * optional culture name. The value is tried as a number first and only then as a date, so text
 * that parses as a number is never formatted as a date.
 */
using System;
using System.Globalization;

namespace MelmeTro.Formatters
{
	public class format: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='FORMAT ( value , format [ , culture ] )' desc='Returns a value formatted with the specified format and optional culture; the value is read as a number, else as a date.'>"
				+ FSQLSTRING
				+ "<input name='format' desc='A .NET format string, standard or custom.' required='true' />"
				+ "<input name='culture' desc='A culture name such as en-US; the current culture by default.' required='false' />"
				+ "<output desc='The formatted value; NULL for a value that is neither a number nor a date.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public format() : base("FORMAT", 1, 2)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			// CurrentCulture is kept when no culture argument is given or when that argument is
			// null.
			CultureInfo culture = CultureInfo.CurrentCulture;
			try
			{
				if(param.Length > 1 && param[1] != null)
					culture = CultureInfo.GetCultureInfo(param[1]);
			}
			catch(ArgumentException)
			{
				// GetCultureInfo reports an unknown name with an ArgumentException, which
				// CultureNotFoundException derives from. That exception is turned into a
				// MIRORELException that quotes the culture given.
				throw new MIRORELException("FORMAT", "The culture parameter '" + param[1] + "' provided in the function call is not supported.");
			}
			// The parsed number comes back through this one-element array rather than through an
			// out parameter.
			double[] number = new double[1];
			DateTime date;
			// An invalid format string gives NULL.
			try
			{
				if(NumericArguments.TryParseDouble(value, number))
					return number[0].ToString(param[0], culture);
				return DateArguments.TryParse(value, out date) ? date.ToString(param[0], culture) : null;
			}
			catch(FormatException)
			{
				return null;
			}
		}
	}
}
