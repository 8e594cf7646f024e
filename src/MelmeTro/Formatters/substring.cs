/*
 * Implements SUBSTRING with the window from start to start+length-1 clipped to the string. A start
 * below 1 therefore shortens the result instead of failing, and only a negative length is an
 * error.
 */
using System;

namespace MelmeTro.Formatters
{
	public class substring: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='SUBSTRING ( expression , start , length )' desc='Returns part of a character expression.'>"
				+ FSQLSTRING
				+ "<input name='start' desc='The 1-based position of the first character to return; it may be below 1.' required='true' />"
				+ "<input name='length' desc='The number of characters to return, counted from start.' required='true' />"
				+ "<output desc='The characters from start to start + length - 1 that lie in the expression.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public substring() : base("SUBSTRING", 2, 2)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			int start = NumericArguments.Int("SUBSTRING", param[0]);
			int length = NumericArguments.Int("SUBSTRING", param[1]);
			if(length < 0)
				throw new MIRORELException("SUBSTRING", "Invalid length parameter passed to the substring function.");
			// first is start clamped to 1..Length+1, so a start past the end yields an empty
			// string.
			int first = Math.Min(Math.Max(start, 1), value.Length + 1);
			// The end is computed as a long so that start + length cannot overflow int, then
			// clamped to first..Length+1. For 'abcdef' with start 0 and length 3, first is 1 and
			// end is 3, giving 'ab'.
			int end = (int)Math.Min(Math.Max((long)start + length, first), value.Length + 1);
			return value.Substring(first - 1, end - first);
		}
	}
}
