/*
 * Evaluates an arithmetic expression for EXPR with DataTable.Compute after substituting @p1, @p2,
 * ... with the values that follow it. Numbers go in as parenthesised invariant literals and other
 * text as quoted strings; any referenced null makes the result null.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelmeTro.Formatters
{
	public class expr2: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='EXPR ( expression [ , value ]* )' desc='Evaluates an expression over the values that follow it; a NULL value gives NULL.'>"
				+ FSQLMATH
				+ "<input name='expression' desc='An arithmetic expression (+, -, *, /, %, comparisons, parentheses) in which @p1, @p2, ... stand for the values.' required='true' />"
				+ "<input name='*' desc='The values of @p1, @p2, ...; numbers are used as numbers, other text as strings.' required='false' />"
				+ "<output desc='The value of the expression.' xs:type='string'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			if(param.Length == 0 || param[0] == null)
				throw new MIRORELException("EXPR", "Formatter accepts an expression and its values.");
			bool isNull = false;
			string expression = Regex.Replace(param[0], "@p([0-9]+)", delegate(Match m)
			{
				int i = int.Parse(m.Groups[1].Value);
				if(i < 1 || i >= param.Length)
					throw new MIRORELException("EXPR", "No value is given for " + m.Value + ".");
				double[] d = new double[1];
				isNull |= param[i] == null;
				if(NumericArguments.TryParseDouble(param[i], d))
					return "(" + d[0].ToString("R", CultureInfo.InvariantCulture) + ")";
				// Doubling apostrophes keeps a value such as it's inside its string literal.
				return "'" + (param[i] ?? "").Replace("'", "''") + "'";
			}, RegexOptions.IgnoreCase);
			// Null is checked only after every placeholder is replaced; values the expression
			// never mentions do not affect the result.
			if(isNull)
				return null;
			try
			{
				return new DataTable().Compute(expression, null).ToString();
			}
			catch(Exception e) when(e is DataException || e is ArithmeticException)
			{
				throw new MIRORELException("EXPR", e.Message);
			}
		}
	}
}
