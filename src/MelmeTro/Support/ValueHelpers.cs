/*
 * Small static helpers for strings and values: an empty check that treats null and "" alike, a
 * double parser with a default for missing input, and a ToString that maps null to an empty
 * string.
 */
using System;

namespace MelmeTro.Support
{
	internal class ValueHelpers
	{
		public static bool IsNullOrEmpty(String value)
		{
            return value == null || !(value.Length > 0);
		}

		/// <summary>
		/// Null or empty input returns defaultValue, while unparsable text such as "abc" throws.
		/// double.TryParse here uses the current culture's number format.
		/// </summary>
		public static double ParseDouble(String value, double defaultValue)
		{
			double parsed;
			double result;

            bool ok = !IsNullOrEmpty(value);
			if (!ok)
			{
				result = defaultValue;
			}
			else
			{

				ok = double.TryParse(value,out parsed);
				if (!ok)
				{
					throw new System.Exception("Error parsing double value [" + value + "].");
				}
				result = parsed;
			}

			return result;
		}

        public static string ToStringOrEmpty(Object value)
        {
            string result;
            bool present = !(value == null);
            if (!present)
            {
                result = "";
            }
            else
            {
                // Any non-null object is converted through its own ToString.
                result = value.ToString();
            }
            return result;
        }
	}
}
