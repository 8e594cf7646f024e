/*
 * Joins all its arguments into one string for SQL CONCAT; it takes any count from two upward and
 * needs no conversion, since every argument is already text.
 */
using System;

namespace MelmeTro.Formatters
{
	public class concat: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='CONCAT ( string_value1 , string_value2 [ , string_valueN ] )' desc='Returns a string that is the result of concatenating two or more string values; NULL values count as empty strings.'>"
				+ FSQLSTRING
				+ "<input name='string_value1' desc='A string value to concatenate.' required='true' />"
				+ "<input name='string_value2' desc='A string value to concatenate.' required='true' />"
				+ "<input name='*' desc='Further string values to concatenate.' required='false' />"
				+ "<output desc='The concatenated string.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			if(param.Length < 2)
				throw new MIRORELException("CONCAT", "Formatter accepts at least 2 valued parameters.");
			// String.Concat treats null elements as empty, so CONCAT('a', NULL, 'b') gives "ab"
			// rather than null.
			return string.Concat(param);
		}
	}
}
