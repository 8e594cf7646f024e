/*
 * Evaluates parsed spreadsheet formulas against cells and defined names from an IFormulaSource,
 * with a built-in function library. A static table maps each function name to its allowed argument
 * count and a body. Calc.Eval walks the node tree and evaluates every argument before the body
 * runs, so IF and IFERROR see all branches already computed. Values stay loosely typed (double,
 * string, bool, FormulaError, null for blank, or Ref). Coercion helpers such as Scalar, Num, Int,
 * Text and Bool convert them and raise errors by throwing ErrorValue, which Eval catches at the
 * nearest node.
 */
namespace MelmeTro.ExcelOps.calc
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;

	/// <summary>
	/// The evaluator and its function library. Dates are serial numbers in the 1900 system, where
	/// serial 60 is the nonexistent 29 February 1900 and 61 is 1 March 1900.
	/// </summary>
	internal static partial class FormulaEngine
	{
		/// <summary>
		/// FromSerial counts from this base, adding one extra day below serial 61: serial 1 gives 1
		/// January 1900, and serial 61 gives 30 December 1899 plus 61 days, which is 1 March 1900.
		/// </summary>
		private static readonly DateTime dateBase = new DateTime(1899, 12, 30);
		/// <summary>
		/// Eval looks functions up by node.Name exactly as it stands, and Define overwrites an
		/// entry with the same name.
		/// </summary>
		private static readonly Dictionary<string, Function> functions = new Dictionary<string, Function>();

		static FormulaEngine()
		{
			// The two numbers in each entry are the minimum and maximum argument counts that Eval
			// checks. Bodies receive evaluated arguments in which references are still Ref values.
			Define("SUM", 1, 255, (c, a) => c.Numbers(a).Sum());
			// A NaN placeholder marks an empty sequence, so AVERAGE over a range that holds only
			// text or blanks gives #DIV/0! rather than an exception.
			Define("AVERAGE", 1, 255, (c, a) => c.Numbers(a).DefaultIfEmpty(double.NaN).Average() is double d && !double.IsNaN(d) ? d : throw Fail(FormulaError.Div0));
			// With no numbers at all, MIN and MAX give 0.
			Define("MIN", 1, 255, (c, a) => c.Numbers(a).DefaultIfEmpty(0).Min());
			Define("MAX", 1, 255, (c, a) => c.Numbers(a).DefaultIfEmpty(0).Max());
			// Inside references only number cells count. Direct arguments count when they are
			// numbers, logicals or numeric text, so COUNT(1, "2", "x") is 2.
			Define("COUNT", 1, 255, (c, a) => (double)a.Sum(x => x is Ref r ? c.Values(r).Count(v => v is double) : x is double || x is bool || x is string s && TryNumber(s, out _) ? 1 : 0));
			// Every non-blank value counts, including error values.
			Define("COUNTA", 1, 255, (c, a) => (double)a.Sum(x => x is Ref r ? c.Values(r).Count(v => v != null) : x != null ? 1 : 0));
			Define("ABS", 1, 1, (c, a) => Math.Abs(c.Num(a[0])));
			Define("ROUND", 2, 2, (c, a) => Round(c.Num(a[0]), c.Int(a[1]), 0));
			Define("ROUNDUP", 2, 2, (c, a) => Round(c.Num(a[0]), c.Int(a[1]), 1));
			Define("ROUNDDOWN", 2, 2, (c, a) => Round(c.Num(a[0]), c.Int(a[1]), -1));
			Define("INT", 1, 1, (c, a) => Math.Floor(c.Num(a[0])));
			// The result takes the divisor's sign: MOD(-3, 2) = -3 - 2*floor(-1.5) = -3 + 4 = 1.
			Define("MOD", 2, 2, (c, a) => c.Num(a[0]) is double n && c.Num(a[1]) is double d && d != 0 ? n - d * Math.Floor(n / d) : throw Fail(FormulaError.Div0));
			// Going through Binary gives POWER the same #DIV/0! and #NUM! rules as the ^ operator.
			Define("POWER", 2, 2, (c, a) => c.Binary("^", c.Scalar(a[0]), c.Scalar(a[1])));
			Define("SQRT", 1, 1, (c, a) => Finite(Math.Sqrt(c.Num(a[0]))));
			// A blank chosen branch becomes 0, and a missing else branch gives FALSE. A chosen Ref
			// is returned as the reference itself.
			Define("IF", 2, 3, (c, a) => c.Bool(a[0]) ? a[1] ?? 0d : a.Length > 2 ? a[2] ?? 0d : false);
			Define("AND", 1, 255, (c, a) => c.Logicals(a).All(b => b));
			Define("OR", 1, 255, (c, a) => c.Logicals(a).Any(b => b));
			Define("NOT", 1, 1, (c, a) => !c.Bool(a[0]));
			// An error in the first argument reaches here as a FormulaError value, because Eval
			// already caught it while evaluating that argument.
			Define("IFERROR", 2, 2, (c, a) => c.Scalar(a[0]) is FormulaError ? a[1] ?? 0d : c.Scalar(a[0]));
			Define("CONCATENATE", 1, 255, (c, a) => string.Concat(a.Select(c.Text)));
			// The count defaults to 1. A negative count fails Int's minimum of 0 and gives
			// #VALUE!.
			Define("LEFT", 1, 2, (c, a) => c.Text(a[0]) is string s ? s.Substring(0, Math.Min(s.Length, a.Length > 1 ? c.Int(a[1], 0) : 1)) : null);
			Define("RIGHT", 1, 2, (c, a) => c.Text(a[0]) is string s ? s.Substring(s.Length - Math.Min(s.Length, a.Length > 1 ? c.Int(a[1], 0) : 1)) : null);
			// The start must be at least 1 and the length at least 0. For example, MID("abc", 2,
			// 5) takes Math.Min(5, 3 - 2 + 1) = 2 characters, giving "bc". A start past the end
			// gives "".
			Define("MID", 3, 3, (c, a) => c.Text(a[0]) is string s && c.Int(a[1], 1) is int i && c.Int(a[2], 0) is int n ? (i > s.Length ? "" : s.Substring(i - 1, Math.Min(n, s.Length - i + 1))) : null);
			Define("LEN", 1, 1, (c, a) => (double)c.Text(a[0]).Length);
			Define("UPPER", 1, 1, (c, a) => c.Text(a[0]).ToUpperInvariant());
			Define("LOWER", 1, 1, (c, a) => c.Text(a[0]).ToLowerInvariant());
			// Only space characters are trimmed and collapsed; tabs and other whitespace stay.
			Define("TRIM", 1, 1, (c, a) => Regex.Replace(c.Text(a[0]).Trim(' '), " {2,}", " "));
			Define("TEXT", 2, 2, (c, a) => c.Format(a[0], c.Text(a[1])));
			Define("VALUE", 1, 1, (c, a) => c.Num(a[0]));
			Define("DATE", 3, 3, (c, a) => Date(c.Int(a[0]), c.Int(a[1]), c.Int(a[2])));
			Define("YEAR", 1, 1, (c, a) => (double)c.DateParts(a[0])[0]);
			Define("MONTH", 1, 1, (c, a) => (double)c.DateParts(a[0])[1]);
			Define("DAY", 1, 1, (c, a) => (double)c.DateParts(a[0])[2]);
			Define("TODAY", 0, 0, (c, a) => Serial(DateTime.Today));
			Define("NOW", 0, 0, (c, a) => Serial(DateTime.Now));
			Define("VLOOKUP", 3, 4, (c, a) => c.Lookup(a, 0));
			Define("HLOOKUP", 3, 4, (c, a) => c.Lookup(a, 1));
			Define("MATCH", 2, 3, (c, a) => c.Match(a));
			Define("INDEX", 2, 3, (c, a) => c.Index(a));
			Define("SUMIF", 2, 3, (c, a) => c.SumIf(a));
			// The range argument must be a reference, and each of its cells is tested by the
			// compiled criterion.
			Define("COUNTIF", 2, 2, (c, a) => (double)c.Values(c.Area(a[0])).Count(c.Criteria(a[1])));
			// A blank cell, or an argument left empty, evaluates to null.
			Define("ISBLANK", 1, 1, (c, a) => c.Scalar(a[0]) == null);
			Define("ISNUMBER", 1, 1, (c, a) => c.Scalar(a[0]) is double);
			Define("ISERROR", 1, 1, (c, a) => c.Scalar(a[0]) is FormulaError);
		}

		private sealed class Function
		{
			public int Min, Max;
			public Func<Calc, object[], object> Body;
		}

		private static void Define(string name, int min, int max, Func<Calc, object[], object> body)
		{
			functions[name] = new Function { Min = min, Max = max, Body = body };
		}

		/// <summary>
		/// An error value raised inside an evaluation; Calc.Eval turns it back into the value.
		/// </summary>
		private sealed class ErrorValue : Exception
		{
			public readonly FormulaError Error;

			public ErrorValue(FormulaError error)
			{
				Error = error;
			}
		}

		/// <summary>
		/// Fail returns the exception instead of throwing it, so callers can write throw Fail(...)
		/// inside conditional expressions.
		/// </summary>
		private static ErrorValue Fail(FormulaError error)
		{
			return new ErrorValue(error);
		}

		private static double Finite(double value)
		{
			// Overflow to infinity and undefined results such as 0^0 both become #NUM!.
			return double.IsNaN(value) || double.IsInfinity(value) ? throw Fail(FormulaError.Num) : value;
		}

		/// <summary>
		/// Rounds half away from zero (mode 0), away from zero (1) or toward zero (-1), on the
		/// 15-digit decimal value as Excel does.
		/// </summary>
		private static double Round(double value, int digits, int mode)
		{
			try
			{
				// The scale is capped at 10^28, the largest power of ten a decimal holds.
				// Converting the double to decimal gives the 15-digit value.
				decimal scale = (decimal)Math.Pow(10, Math.Min(Math.Abs(digits), 28)), scaled = (decimal)value;
				scaled = digits >= 0 ? scaled * scale : scaled / scale;
				// ROUND(2.345, 2) scales to 234.5 and rounds to 235, giving 2.35. ROUNDUP(-1.21,
				// 1) scales to -12.1, which Floor takes away from zero to -13, giving -1.3.
				// ROUND(1234, -2) divides to 12.34, truncates to 12, then gives 1200.
				scaled = mode == 0 ? Math.Round(scaled, MidpointRounding.AwayFromZero) : mode > 0 ? (scaled < 0 ? Math.Floor(scaled) : Math.Ceiling(scaled)) : decimal.Truncate(scaled);
				return (double)(digits >= 0 ? scaled / scale : scaled * scale);
			}
			catch (OverflowException)
			{
				// A value or scaled product beyond the decimal range is returned unrounded.
				return value;
			}
		}

		private static double Serial(DateTime date)
		{
			return CellAddress.ToSerial(date, false);
		}

		private static DateTime FromSerial(double serial)
		{
			return dateBase.AddDays(serial < 61 ? serial + 1 : serial);
		}

		private static double Date(int year, int month, int day)
		{
			// Years below 1900 are taken as offsets from 1900, so DATE(99,1,1) is in 1999.
			year += year < 1900 ? 1900 : 0;
			try
			{
				// Month and day overflow roll over through AddMonths and AddDays: DATE(2020,13,1)
				// is 1 January 2021, and DATE(2020,3,0) is 29 February 2020.
				double serial = Serial(new DateTime(year, 1, 1).AddMonths(month - 1).AddDays(day - 1));
				return serial >= 0 ? serial : throw Fail(FormulaError.Num);
			}
			catch (ArgumentOutOfRangeException)
			{
				// Dates outside DateTime's range surface as #NUM! instead of an exception.
				throw Fail(FormulaError.Num);
			}
		}

		/// <summary>
		/// Text to number as Excel coerces it: "1,000", "50%", "1e3", or a date or time text.
		/// </summary>
		private static bool TryNumber(string text, out double number)
		{
			text = text.Trim();
			bool percent = text.EndsWith("%");
			// With a trailing percent sign the rest is parsed and then divided by 100, so "50%"
			// gives 0.5. AllowThousands lets "1,000" give 1000.
			string digits = percent ? text.Substring(0, text.Length - 1) : text;
			DateTime date = default(DateTime);
			if (digits.Length > 0 && double.TryParse(digits, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number))
			{
				number /= percent ? 100 : 1;
				return true;
			}

			// Percent texts are never tried as dates. NoCurrentDateDefault leaves a time-only text
			// on DateTime.MinValue, and the next line maps that to a day fraction, so "12:00"
			// gives 0.5.
			bool isDate = !percent && text.Length > 0 && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out date);
			number = !isDate ? 0 : date.Date == DateTime.MinValue ? date.TimeOfDay.TotalDays : Serial(date);
			return isDate;
		}

		/// <summary>
		/// Excel's order across types: numbers, then text (case-insensitive), then logicals; errors last.
		/// </summary>
		private static int Rank(object value)
		{
			return value is double ? 0 : value is string ? 1 : value is bool ? 2 : 3;
		}

		/// <summary>
		/// Compares two values; a blank takes the other side's type (0, "" or FALSE).
		/// </summary>
		private static int Compare(object a, object b)
		{
			// A blank takes the type of the other side, so blank = "" and blank = 0 are both
			// equal. Two blanks both become 0.
			a = a ?? (b is string ? "" : b is bool ? (object)false : 0d);
			b = b ?? (a is string ? "" : a is bool ? (object)false : 0d);
			int rank = Rank(a);
			if (rank != Rank(b))
			{
				// Values of different types order by rank alone, so any number is below any text:
				// Compare(5, "a") is -1.
				return rank.CompareTo(Rank(b));
			}

			// Text compares ordinally ignoring case. Numbers and logicals use their own
			// comparison, which puts FALSE before TRUE. Two error values give 0 only when they are
			// the same object.
			return rank == 1 ? string.Compare((string)a, (string)b, StringComparison.OrdinalIgnoreCase) : rank == 3 ? (a == b ? 0 : 1) : ((IComparable)a).CompareTo(b);
		}

		/// <summary>
		/// Case-insensitive text match with the wildcards * and ? (~ escapes them).
		/// </summary>
		private static bool Like(string text, string pattern)
		{
			// Without any special character, the match is a plain case-insensitive equality.
			if (pattern.IndexOfAny(new[] { '*', '?', '~' }) < 0)
			{
				return string.Equals(text, pattern, StringComparison.OrdinalIgnoreCase);
			}

			StringBuilder regex = new StringBuilder("^");
			for (int i = 0; i < pattern.Length; i++)
			{
				char ch = pattern[i];
				// A tilde makes the next character literal. A tilde at the very end falls through
				// and is escaped as a literal tilde.
				if (ch == '~' && i + 1 < pattern.Length)
				{
					regex.Append(Regex.Escape(pattern[++i].ToString()));
				}
				else
				{
					regex.Append(ch == '*' ? ".*" : ch == '?' ? "." : Regex.Escape(ch.ToString()));
				}
			}

			// The pattern is anchored at both ends, so "a*b" becomes ^a.*b$ and must cover the
			// whole text. Singleline lets * span line breaks.
			return Regex.IsMatch(text, regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		/// <summary>
		/// Holds the context of one evaluation: the formula's own sheet, used for references
		/// without a sheet, and its row and column, used by Scalar. depth counts nested name
		/// evaluations.
		/// </summary>
		private sealed class Calc
		{
			public string Sheet;
			public int Row, Column;
			public IFormulaSource Source;
			private int depth;

			/// <summary>
			/// A node's value: double, string, bool, FormulaError, null (blank) or a Ref.
			/// </summary>
			public object Eval(Node node)
			{
				try
				{
					// The kinds are 'c' and 'r' for stored constants and references, 'n' for
					// defined names, 'u' for unary minus or percent, and 'b' for binary operators.
					// Every other node is treated as a function call.
					switch (node.Kind)
					{
						case 'c':
						case 'r':
							return node.Value;
						case 'n':
							return Name(node.Name);
						case 'u':
							double operand = Num(Eval(node.Args[0]));
							return node.Name == "%" ? operand / 100 : -operand;
						case 'b':
							return Binary(node.Name, Scalar(Eval(node.Args[0])), Scalar(Eval(node.Args[1])));
					}

					Function function;
					if (!functions.TryGetValue(node.Name, out function))
					{
						// An unknown function gives a #NAME? value, while a wrong argument count
						// throws FormulaException, which this catch does not handle.
						return FormulaError.Name;
					}

					if (node.Args.Length < function.Min || node.Args.Length > function.Max)
					{
						throw new FormulaException("Wrong number of arguments to " + node.Name);
					}

					// Arguments are evaluated left to right before the body runs. An error in one
					// argument therefore arrives as a value and is only raised again when a
					// coercion touches it.
					return function.Body(this, node.Args.Select(Eval).ToArray());
				}
				catch (ErrorValue e)
				{
					return e.Error;
				}
			}

			private object Name(string name)
			{
				string text = Source.GetNameReference(name);
				// The depth limit turns names that refer to each other in a cycle into #NAME?
				// instead of unbounded recursion.
				if (text == null || depth > 16)
				{
					return FormulaError.Name;
				}

				depth++;
				try
				{
					return Eval(Parse(text.TrimStart('=')));
				}
				finally
				{
					// The finally block restores depth even when parsing or evaluation throws.
					depth--;
				}
			}

			public object Binary(string op, object left, object right)
			{
				if (op == "&")
				{
					return Text(left) + Text(right);
				}

				if ("+-*/^".Contains(op))
				{
					double x = Num(left), y = Num(right);
					// Division by zero and zero raised to a negative power give #DIV/0!. Zero to
					// the power zero yields NaN, which Finite turns into #NUM!.
					if (op == "/" && y == 0 || op == "^" && x == 0 && y < 0)
					{
						throw Fail(FormulaError.Div0);
					}

					return Finite(op == "+" ? x + y : op == "-" ? x - y : op == "*" ? x * y : op == "/" ? x / y : x == 0 && y == 0 ? double.NaN : Math.Pow(x, y));
				}

				// For comparisons, an error on either side is returned as the result, with the
				// left side checked first.
				if (left is FormulaError || right is FormulaError)
				{
					return left as FormulaError ?? right;
				}

				// Through Compare, "a" = 1 is FALSE, but "a" > 1 is TRUE, because text ranks above
				// numbers.
				int order = Compare(left, right);
				return op == "=" ? order == 0 : op == "<>" ? order != 0 : op == "<" ? order < 0 : op == ">" ? order > 0 : op == "<=" ? order <= 0 : order >= 0;
			}

			public object Cell(Ref range, int row, int column)
			{
				// A Ref without a sheet refers to the formula's own sheet.
				return Source.GetCellValue(range.Sheet ?? Sheet, row, column);
			}

			public IEnumerable<object> Values(Ref range)
			{
				// Bounds hold the first row, first column, last row and last column, all
				// inclusive. Cells are yielded row by row.
				for (int row = range.Bounds[0]; row <= range.Bounds[2]; row++)
				{
					for (int column = range.Bounds[1]; column <= range.Bounds[3]; column++)
					{
						yield return Cell(range, row, column);
					}
				}
			}

			/// <summary>
			/// A reference used as one value: its single cell, or the cell in the formula's own row
			/// (column) of a one-column (one-row) range; #VALUE! otherwise.
			/// </summary>
			public object Scalar(object value)
			{
				Ref range = value as Ref;
				if (range == null)
				{
					return value;
				}

				bool oneRow = range.Bounds[0] == range.Bounds[2], oneColumn = range.Bounds[1] == range.Bounds[3];
				// For a formula in row 5, A1:A10 yields A5, while a formula in row 12 gets
				// #VALUE!. A block with several rows and several columns is always #VALUE!. The
				// error is returned, not thrown.
				if (!oneRow && (!oneColumn || Row < range.Bounds[0] || Row > range.Bounds[2]) || oneRow && !oneColumn && (Column < range.Bounds[1] || Column > range.Bounds[3]))
				{
					return FormulaError.Value;
				}

				return Cell(range, oneRow ? range.Bounds[0] : Row, oneColumn ? range.Bounds[1] : Column);
			}

			public Ref Area(object value)
			{
				// A non-reference argument raises its own error if it is an error value, and
				// #VALUE! otherwise.
				return value as Ref ?? throw Fail(value as FormulaError ?? FormulaError.Value);
			}

			public double Num(object value)
			{
				value = Scalar(value);
				double number;
				if (value is string && TryNumber((string)value, out number))
				{
					return number;
				}

				// A blank counts as 0 and a logical as 1 or 0. Text that TryNumber rejects, such
				// as "abc", raises #VALUE!, and an error value raises itself.
				return value is double ? (double)value : value is bool ? ((bool)value ? 1 : 0) : value == null ? 0 : throw Fail(value as FormulaError ?? FormulaError.Value);
			}

			/// <summary>
			/// A number truncated to an integer; below min is #VALUE!.
			/// </summary>
			public int Int(object value, int min = int.MinValue)
			{
				double number = Math.Truncate(Num(value));
				// The minimum check uses the truncated value before it is clamped, so 2.9 gives 2,
				// and a value past int's range is clamped to int.MaxValue or int.MinValue.
				return number < min ? throw Fail(FormulaError.Value) : (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, number));
			}

			public string Text(object value)
			{
				value = Scalar(value);
				if (value is FormulaError)
				{
					throw Fail((FormulaError)value);
				}

				// Numbers print with up to 15 significant digits, so 0.1+0.2 gives "0.3". A blank
				// gives "".
				return value is double ? ((double)value).ToString("G15", CultureInfo.InvariantCulture) : value is bool ? ((bool)value ? "TRUE" : "FALSE") : (string)value ?? "";
			}

			public bool Bool(object value)
			{
				value = Scalar(value);
				string text = value as string;
				if (text != null)
				{
					// Only the texts TRUE and FALSE, in any case, are accepted. Any other text
					// raises #VALUE!, while numbers are true when they are non-zero.
					return text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || (text.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ? false : throw Fail(FormulaError.Value));
				}

				return value is bool ? (bool)value : Num(value) != 0;
			}

			/// <summary>
			/// The numbers of aggregate arguments: in references only numbers count (errors
			/// propagate), values given directly are coerced.
			/// </summary>
			public IEnumerable<double> Numbers(object[] args)
			{
				// The sequence is lazy, so an error inside a range is thrown while Sum or Min
				// enumerates it, which still happens inside Eval's try block.
				foreach (object arg in args)
				{
					if (arg is Ref range)
					{
						foreach (object value in Values(range))
						{
							if (value is FormulaError e)
							{
								throw Fail(e);
							}

							if (value is double number)
							{
								yield return number;
							}
						}
					}
					else if (arg != null)
					{
						yield return Num(arg);
					}
				}
			}

			/// <summary>
			/// The logicals of AND/OR: in references only logicals and numbers count.
			/// </summary>
			public List<bool> Logicals(object[] args)
			{
				List<bool> values = new List<bool>();
				foreach (object arg in args)
				{
					// In references, text and blank cells are skipped, and error cells reach Bool,
					// which raises them. Direct arguments pass whole, so "TRUE" counts.
					IEnumerable<object> items = arg is Ref range ? Values(range).Where(v => !(v is string) && v != null) : new[] { arg };
					values.AddRange(items.Where(v => v != null).Select(Bool));
				}

				return values.Count > 0 ? values : throw Fail(FormulaError.Value);
			}

			public int[] DateParts(object value)
			{
				double serial = Math.Floor(Num(value));
				// The serial is floored first, so a time fraction is ignored.
				if (serial < 0 || serial > 2958465)
				{
					throw Fail(FormulaError.Num);
				}

				DateTime date = FromSerial(serial);
				// Serials 0 and 60 are handled by hand as 0 January 1900 and 29 February 1900,
				// because DateTime cannot hold those days.
				return serial == 0 ? new[] { 1900, 1, 0 } : serial == 60 ? new[] { 1900, 2, 29 } : new[] { date.Year, date.Month, date.Day };
			}

			/// <summary>
			/// The position of value along the first column (axis 0) or row (axis 1) of r: type 0
			/// an exact match (wildcards in text), 1 the last value not above it in ascending data,
			/// -1 the last value not below it in descending data; #N/A when there is none.
			/// </summary>
			private int Find(object value, Ref range, int axis, int type)
			{
				value = Scalar(value);
				if (value is FormulaError)
				{
					throw Fail((FormulaError)value);
				}

				int found = -1;
				// The loop runs along the first column (axis 0) or first row (axis 1), and i is
				// the zero-based offset.
				for (int i = 0; i <= range.Bounds[axis + 2] - range.Bounds[axis]; i++)
				{
					object cell = Cell(range, range.Bounds[0] + (axis == 0 ? i : 0), range.Bounds[1] + (axis == 1 ? i : 0));
					if (type == 0)
					{
						// Text matches only text cells, using wildcards and ignoring case. Other
						// values need a non-blank cell of equal Compare, so TRUE never matches 1.
						if (value is string text ? cell is string s && Like(s, text) : cell != null && Compare(cell, value) == 0)
						{
							return i;
						}
					}
					else if (cell != null && Rank(cell) == Rank(value))
					{
						int order = Compare(cell, value);
						if (type > 0 ? order > 0 : order < 0)
						{
							break;
						}

						found = i;
					}
				}

				return found >= 0 ? found : throw Fail(FormulaError.NA);
			}

			/// <summary>
			/// VLOOKUP (axis 0) and HLOOKUP (axis 1).
			/// </summary>
			public object Lookup(object[] args, int axis)
			{
				Ref table = Area(args[1]);
				// A column index of 0 or less gives #VALUE!, and one past the table's width or
				// height gives #REF!. across is the other axis.
				int index = Int(args[2], 1) - 1, across = 1 - axis;
				if (index > table.Bounds[across + 2] - table.Bounds[across])
				{
					throw Fail(FormulaError.Ref);
				}

				// A missing fourth argument means an approximate match.
				int found = Find(args[0], table, axis, args.Length < 4 || Bool(args[3]) ? 1 : 0);
				return Cell(table, table.Bounds[0] + (axis == 0 ? found : index), table.Bounds[1] + (axis == 0 ? index : found));
			}

			public object Match(object[] args)
			{
				Ref range = Area(args[1]);
				if (range.Bounds[0] != range.Bounds[2] && range.Bounds[1] != range.Bounds[3])
				{
					// MATCH accepts only a single row or single column.
					throw Fail(FormulaError.NA);
				}

				// A one-row range is searched along its columns. Only the sign of the match type
				// counts, so 0.5 acts as 1. The zero-based offset becomes a one-based position.
				return (double)Find(args[0], range, range.Bounds[0] == range.Bounds[2] ? 1 : 0, args.Length > 2 ? Math.Sign(Num(args[2])) : 1) + 1;
			}

			/// <summary>
			/// INDEX(range, row[, column]) as a reference; row or column 0 takes the whole column or
			/// row, and a one-row range takes a single index as the column.
			/// </summary>
			public object Index(object[] args)
			{
				Ref range = Area(args[0]);
				// Negative row or column numbers give #VALUE!. With two arguments on a one-row
				// range, INDEX(A1:E1, 3) is read as column 3.
				int row = Int(args[1], 0), column = args.Length > 2 ? Int(args[2], 0) : 0;
				if (args.Length == 2 && range.Bounds[0] == range.Bounds[2])
				{
					column = row;
					row = 1;
				}

				if (row > range.Bounds[2] - range.Bounds[0] + 1 || column > range.Bounds[3] - range.Bounds[1] + 1)
				{
					throw Fail(FormulaError.Ref);
				}

				int firstRow = row == 0 ? range.Bounds[0] : range.Bounds[0] + row - 1, firstColumn = column == 0 ? range.Bounds[1] : range.Bounds[1] + column - 1;
				// The result is a reference: INDEX(B2:D5, 2, 3) is D3, and a row of 0 with column
				// 2 is C2:C5.
				return Ref.Area(range.Sheet, firstRow, firstColumn, row == 0 ? range.Bounds[2] : firstRow, column == 0 ? range.Bounds[3] : firstColumn);
			}

			public object SumIf(object[] args)
			{
				// The sum range is read at the same offsets as the criteria range from its own
				// top-left cell, so only the criteria range's shape sets which cells are visited.
				// Only number cells in the sum range are added.
				Ref range = Area(args[0]), sum = args.Length > 2 ? Area(args[2]) : range;
				Func<object, bool> test = Criteria(args[1]);
				double total = 0;
				for (int row = 0; row <= range.Bounds[2] - range.Bounds[0]; row++)
				{
					for (int column = 0; column <= range.Bounds[3] - range.Bounds[1]; column++)
					{
						if (test(Cell(range, range.Bounds[0] + row, range.Bounds[1] + column)) && Cell(sum, sum.Bounds[0] + row, sum.Bounds[1] + column) is double number)
						{
							total += number;
						}
					}
				}

				return total;
			}

			/// <summary>
			/// A SUMIF/COUNTIF criterion: a value, or text "&gt;5", "&lt;&gt;x", "a*", "" (blank).
			/// </summary>
			public Func<object, bool> Criteria(object criterion)
			{
				object value = Scalar(criterion);
				string op = "=", text = value as string;
				if (text != null)
				{
					// A leading operator is stripped and the rest is read as a number, logical or
					// text: ">5" compares with the number 5, and "a*" becomes an equality wildcard
					// pattern.
					op = new[] { "<=", ">=", "<>", "<", ">", "=" }.FirstOrDefault(o => text.StartsWith(o, StringComparison.Ordinal)) ?? "";
					text = text.Substring(op.Length);
					double number;
					value = TryNumber(text, out number) ? number : text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ? true : text.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ? false : (object)text;
					op = op.Length == 0 ? "=" : op;
				}

				return cell =>
				{
					if (op == "=" || op == "<>")
					{
						string pattern = value as string;
						// An empty pattern matches blanks and empty texts, so "<>" alone selects
						// non-blank cells. Text patterns match only text cells, and other values
						// need the same type and an equal Compare.
						bool equal = pattern != null ? (pattern.Length == 0 ? cell == null || "".Equals(cell) : cell is string s && Like(s, pattern))
							: value == null ? cell == null : cell != null && Rank(cell) == Rank(value) && Compare(cell, value) == 0;
						return equal == (op == "=");
					}

					// The value 2 marks a cell that cannot be ordered, a blank or another type, so
					// ">5" is false for text cells.
					int order = cell == null || Rank(cell) != Rank(value) ? 2 : Compare(cell, value);
					return order != 2 && (op == "<" ? order < 0 : op == ">" ? order > 0 : op == "<=" ? order <= 0 : order >= 0);
				};
			}

			/// <summary>
			/// TEXT with an Excel number format: number codes as .NET reads them, date codes mapped
			/// (m is minutes after h or before s); text that is no number passes through.
			/// </summary>
			public string Format(object value, string format)
			{
				value = Scalar(value);
				double number;
				// Text that is not numeric is returned unchanged, whatever the format.
				if (value is string && !TryNumber((string)value, out number))
				{
					return (string)value;
				}

				number = Num(value);
				// The range check applies to numeric formats as well as date formats.
				if (number < 0 || number >= 2958466)
				{
					throw Fail(FormulaError.Value);
				}

				// Bracketed sections such as colours or [h] are removed before the format is read.
				format = Regex.Replace(format, @"\[[^\]]*\]", "");
				if (format.Length == 0 || format.Equals("General", StringComparison.OrdinalIgnoreCase))
				{
					return Text(number);
				}

				// Once quoted literals and backslash escapes are removed, a format without date or
				// time letters goes straight to .NET custom numeric formatting.
				if (!Regex.IsMatch(Regex.Replace(format, "\"[^\"]*\"|\\\\.", ""), "[ydhsmYDHSM]"))
				{
					return number.ToString(format, CultureInfo.InvariantCulture);
				}

				// The tokens are quoted literals, runs of one date letter, AM/PM, and single or
				// backslash-escaped characters.
				MatchCollection parts = Regex.Matches(format, "\"[^\"]*\"|y+|m+|d+|h+|s+|AM/PM|\\\\?.", RegexOptions.IgnoreCase);
				bool twelveHour = Regex.IsMatch(format, "AM/PM", RegexOptions.IgnoreCase);
				StringBuilder pattern = new StringBuilder();
				for (int i = 0; i < parts.Count; i++)
				{
					string part = parts[i].Value, lower = part.ToLowerInvariant();
					char kind = lower[0];
					if (kind == '"')
					{
						pattern.Append('\'').Append(part, 1, part.Length - 2).Append('\'');
					}
					else if (lower == "am/pm")
					{
						pattern.Append("tt");
					}
					else if (kind == 'm')
					{
						// The nearest date-time code before or after decides what m means: in
						// "hh:mm" it gives "mm" minutes, and in "yyyy-mm-dd" it gives "MM" months.
						pattern.Append(Neighbour(parts, i, -1) == 'h' || Neighbour(parts, i, 1) == 's' ? lower.Substring(0, Math.Min(2, lower.Length)) : part.ToUpperInvariant());
					}
					else if ("ydhs".IndexOf(kind) >= 0)
					{
						// Hours become 24-hour "H" unless AM/PM appears anywhere in the format.
						// Years of three or more letters give yyyy, otherwise yy.
						pattern.Append(kind == 'y' ? (part.Length > 2 ? "yyyy" : "yy") : kind == 'h' && !twelveHour ? part.ToUpperInvariant() : lower);
					}
					else
					{
						// Every other character is emitted as a backslash-escaped literal, so "-"
						// becomes "\-".
						pattern.Append('\\').Append(part[part.Length - 1]);
					}
				}

				// A one-character .NET pattern such as "d" would be read as a standard format, so
				// "%" is added in front to make it custom.
				return FromSerial(number).ToString((pattern.Length == 1 ? "%" : "") + pattern, CultureInfo.InvariantCulture);
			}

			private static char Neighbour(MatchCollection parts, int i, int step)
			{
				// The scan skips quoted literals and escaped or literal characters, and a blank
				// space is returned when no date-time code lies in that direction.
				for (i += step; i >= 0 && i < parts.Count; i += step)
				{
					char kind = char.ToLowerInvariant(parts[i].Value[0]);
					if ("ydhms".IndexOf(kind) >= 0)
					{
						return kind;
					}
				}

				return ' ';
			}
		}
	}
}
