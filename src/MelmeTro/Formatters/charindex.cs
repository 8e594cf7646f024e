/*
 * Finds the 1-based position of one string inside another for SQL CHARINDEX, comparing ordinally
 * without case, with an optional start position.
 */
using System;

namespace MelmeTro.Formatters
{
	public class charindex: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='CHARINDEX ( expressionToFind , expressionToSearch [ , start_location ] )' desc='Searches for one character expression inside a second character expression, ignoring case.'>"
				+ FSQLSTRING
				+ "<input name='expressionToFind' desc='The character expression to find.' required='true' />"
				+ "<input name='expressionToSearch' desc='The character expression to search.' required='true' />"
				+ "<input name='start_location' desc='The 1-based position at which the search starts.' required='false' />"
				+ "<output desc='The 1-based position of the first match; 0 when it is not found.' xs:type='int'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("CHARINDEX", param, 2, 3);
			if(param[0] == null || param[1] == null)
				return null;
			// A start of zero or below is raised to 1, the beginning of the string.
			int start = param.Length > 2 ? Math.Max(NumericArguments.Int("CHARINDEX", param[2]), 1) : 1;
			if(param[0].Length == 0 || start > param[1].Length)
				return 0.ToString();
			// IndexOf takes a 0-based index, hence start - 1 and the + 1 after: finding "b" in
			// "abcb" from start 3 searches from index 2, hits index 3 and returns 4, while a miss
			// gives -1 + 1 = 0.
			return (param[1].IndexOf(param[0], start - 1, StringComparison.OrdinalIgnoreCase) + 1).ToString();
		}
	}
}
