using System;
using System.Globalization;

namespace MelmeTro.Formatters
{
	/// <summary>
	/// Argument checks shared by the SQL function formatters. Numbers are read in the invariant
	/// culture, then in the current one (the formatters write results with ToString()).
	/// </summary>
	public static class NumericArguments
	{
		public static bool TryParseDouble(string s, double[] result)
		{
			return s != null && (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result[0])
				|| double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out result[0]));
		}

		public static bool TryParseFloat(string s, float[] result)
		{
			double[] d = new double[1];
			if(!TryParseDouble(s, d))
				return false;
			result[0] = (float)d[0];
			return true;
		}

		public static void ThrowInvalidDouble(string name, string s)
		{
			throw new MIRORELException(name, "Invalid numeric value: '" + s + "'.");
		}

		public static void ThrowInvalidFloat(string name, string s)
		{
			ThrowInvalidDouble(name, s);
		}

		public static double Double(string name, string s)
		{
			double[] d = new double[1];
			if(!TryParseDouble(s, d))
				ThrowInvalidDouble(name, s);
			return d[0];
		}

		/// <summary>Integer arguments are truncated toward zero, as SQL converts float to int.</summary>
		public static int Int(string name, string s)
		{
			return (int)Double(name, s);
		}

		public static void Count(string name, string[] param, int min, int max)
		{
			if(param.Length < min || param.Length > max)
				throw new MIRORELException(name, "Formatter accepts " + (min == max ? min.ToString() : min + " to " + max) + " valued parameter" + (max == 1 ? "." : "s."));
		}

		/// <summary>SQL raises an error where the math gives NaN or an infinity.</summary>
		public static string Result(string name, double d)
		{
			if(double.IsNaN(d) || double.IsInfinity(d))
				throw new MIRORELException(name, "An invalid floating point operation occurred.");
			return d.ToString();
		}
	}
}
