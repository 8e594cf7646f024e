/*
 * Implements PATINDEX by translating a LIKE pattern into a regular expression and searching the
 * second argument with it, ignoring case. If either argument is null the result is null; otherwise
 * it is the 1-based position of the first match, or 0 when nothing matches.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace MelmeTro.Formatters
{
	public class patindex: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='PATINDEX ( %pattern% , expression )' desc='Returns the starting position of the first occurrence of a pattern in a specified expression, ignoring case.'>"
				+ FSQLSTRING
				+ "<input name='pattern' desc='A LIKE pattern: % is any string, _ one character, [ ] a set of characters.' required='true' />"
				+ "<input name='expression' desc='The character expression to search.' required='true' />"
				+ "<output desc='The 1-based position of the first match; 0 when it is not found.' xs:type='int'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count("PATINDEX", param, 2, 2);
			if(param[0] == null || param[1] == null)
				return null;
			// A leading or trailing % lets the match start or end anywhere; without it, the pattern is
			// anchored to the start or the end.
			string pattern = param[0].Trim('%');
			// The anchors are chosen from the untrimmed param[0], because Trim has already removed
			// the % signs that decide them.
			StringBuilder regex = new StringBuilder(param[0].StartsWith("%") ? "" : "^");
			for(int i = 0; i < pattern.Length; i++)
			{
				// A [ with a later ] is copied as a regex character class. A [ with no closing
				// bracket falls to the else branch and is escaped as a literal.
				int close = pattern[i] == '[' ? pattern.IndexOf(']', i + 1) : -1;
				if(close > i)
				{
					// Backslashes inside the set are doubled so the regex reads them as literal
					// characters rather than escapes.
					regex.Append(pattern.Substring(i, close - i + 1).Replace("\\", "\\\\"));
					i = close;
				}
				else
					regex.Append(pattern[i] == '%' ? ".*" : pattern[i] == '_' ? "." : Regex.Escape(pattern[i].ToString()));
			}
			regex.Append(param[0].EndsWith("%") ? "" : "$");
			// Singleline lets . and .* also match newlines in the searched text.
			Match m = Regex.Match(param[1], regex.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
			return (m.Success ? m.Index + 1 : 0).ToString();
		}
	}
}
