/*
 * Implements REPLACE with a case-insensitive regular expression built from the literal search
 * text, replacing every occurrence in the value.
 */
using System;
using System.Text.RegularExpressions;

namespace MelmeTro.Formatters
{
	public class replace: SingleValueNotNullFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='REPLACE ( string_expression , string_pattern , string_replacement )' desc='Replaces all occurrences of a specified string value with another string value.'>"
				+ FSQLSTRING
				+ "<input name='string_pattern' desc='The substring to find; case is ignored.' required='true' />"
				+ "<input name='string_replacement' desc='The replacement string.' required='true' />"
				+ "<output desc='The string with every occurrence replaced.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public replace() : base("REPLACE", 2, 2)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			// A null pattern or a null replacement makes the whole result null.
			if(param[0] == null || param[1] == null)
				return null;
			// An empty pattern returns the value unchanged, since an empty regex would match
			// between every pair of characters.
			if(param[0].Length == 0)
				return value;
			// Regex.Escape makes the pattern literal, and doubling $ stops the replacement from
			// being read as a group reference. So REPLACE('aXa', 'x', '$1') gives 'a$1a'.
			return Regex.Replace(value, Regex.Escape(param[0]), param[1].Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		}
	}
}
