namespace MelmeTro.ExcelOps.calc
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;
	using System.Text.RegularExpressions;

	/// <summary>
	/// What a formula reads while it is evaluated; the workbook implements it.
	/// </summary>
	internal interface IFormulaSource
	{
		/// <summary>
		/// A cell's value: null (blank), double, string, bool or a FormulaError (FormulaError.Ref for
		/// an unknown sheet). sheet null is the formula's own sheet; row and column are 1-based.
		/// </summary>
		object GetCellValue(string sheet, int row, int column);

		/// <summary>
		/// A defined name's reference text (e.g. "Sheet1!$A$1:$B$3", or any formula text) or null.
		/// </summary>
		string GetNameReference(string name);
	}

	internal sealed class FormulaError
	{
		public static readonly FormulaError Null = new FormulaError("#NULL!"), Div0 = new FormulaError("#DIV/0!"),
			Value = new FormulaError("#VALUE!"), Ref = new FormulaError("#REF!"), Name = new FormulaError("#NAME?"),
			Num = new FormulaError("#NUM!"), NA = new FormulaError("#N/A");
		private static readonly FormulaError[] all = { Null, Div0, Value, Ref, Name, Num, NA };
		public readonly string Code;

		private FormulaError(string code)
		{
			Code = code;
		}

		/// <summary>
		/// The error with this code (case-insensitive), or null; one instance per code.
		/// </summary>
		public static FormulaError Get(string code)
		{
			foreach (FormulaError error in all)
			{
				if (string.Equals(error.Code, code, StringComparison.OrdinalIgnoreCase))
				{
					return error;
				}
			}

			return null;
		}

		public override string ToString()
		{
			return Code;
		}
	}

	/// <summary>
	/// A formula that does not parse, or a function called with the wrong number of arguments.
	/// </summary>
	internal sealed class FormulaException : Exception
	{
		public FormulaException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Parses, evaluates and rewrites Excel formulas (A1 style, text without the leading '=').
	/// </summary>
	internal static partial class FormulaEngine
	{
		private const int MaxRow = 1048576, MaxColumn = 16384;

		private static readonly Regex refPattern = new Regex(@"\G(?:(?<s>'(?:[^']|'')+'|[A-Za-z_\\][\w.]*)!)?(?:(?<c1>\$?[A-Za-z]{1,3})(?<r1>\$?\d+)(?::(?<c2>\$?[A-Za-z]{1,3})(?<r2>\$?\d+))?|(?<c1>\$?[A-Za-z]{1,3}):(?<c2>\$?[A-Za-z]{1,3})|(?<r1>\$?\d+):(?<r2>\$?\d+))(?![\w.(!$])", RegexOptions.Compiled);
		private static readonly Regex errorPattern = new Regex(@"\G#(?:NULL!|DIV/0!|VALUE!|REF!|NAME\?|NUM!|N/A)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		private static readonly Regex numberPattern = new Regex(@"\G(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?", RegexOptions.Compiled);
		private static readonly Regex namePattern = new Regex(@"\G[A-Za-z_\\][\w.]*", RegexOptions.Compiled);
		private static readonly Regex operatorPattern = new Regex(@"\G(?:<=|>=|<>|[-+*/^&=<>%(),])", RegexOptions.Compiled);
		private static readonly string[][] levels = { new[] { "=", "<>", "<", ">", "<=", ">=" }, new[] { "&" }, new[] { "+", "-" }, new[] { "*", "/" }, new[] { "^" } };

		/// <summary>
		/// Evaluates formula text in the context of (sheet, row, column), 1-based. Returns double,
		/// string, bool or FormulaError (a blank result is 0); throws FormulaException for a syntax
		/// error.
		/// </summary>
		public static object Evaluate(string formula, string sheet, int row, int column, IFormulaSource source)
		{
			Calc calc = new Calc { Sheet = sheet, Row = row, Column = column, Source = source };
			return calc.Scalar(calc.Eval(Parse(formula))) ?? 0d;
		}

		/// <summary>
		/// The ranges a formula reads, each as {firstRow, firstColumn, lastRow, lastColumn} (1-based;
		/// a whole column spans rows 1..1048576, a whole row columns 1..16384); sheets[i] is the sheet
		/// of range i, or null for the formula's own sheet. With a source, defined names are followed
		/// to their ranges.
		/// </summary>
		public static List<int[]> Precedents(string formula, out List<string> sheets, IFormulaSource source = null)
		{
			List<int[]> ranges = new List<int[]>();
			sheets = new List<string>();
			AddPrecedents(formula, ranges, sheets, source, 0);
			return ranges;
		}

		/// <summary>
		/// Rewrites references after rows (rows=true) or columns are inserted (delta &gt; 0) or deleted
		/// (delta &lt; 0) at 1-based index first on targetSheet; formulaSheet is the sheet the formula
		/// lives on (null when every reference names its sheet). A reference into deleted cells
		/// becomes #REF!.
		/// </summary>
		public static string Shift(string formula, string formulaSheet, string targetSheet, bool rows, int first, int delta)
		{
			return Rewrite(formula, r => !string.Equals(r.Sheet ?? formulaSheet, targetSheet, StringComparison.OrdinalIgnoreCase) || r.Shift(rows, first, delta));
		}

		/// <summary>
		/// Moves a formula by (rowDelta, columnDelta), as a shared formula from its anchor cell:
		/// relative references shift, $ references stay; one moved off the sheet becomes #REF!.
		/// </summary>
		public static string Offset(string formula, int rowDelta, int columnDelta)
		{
			return Rewrite(formula, r => r.Move(rowDelta, columnDelta));
		}

		private static void AddPrecedents(string formula, List<int[]> ranges, List<string> sheets, IFormulaSource source, int depth)
		{
			foreach (Token token in Tokenize(formula))
			{
				if (token.Kind == 'r')
				{
					Ref reference = (Ref)token.Value;
					ranges.Add(new[] { reference.Bounds[0], reference.Bounds[1], reference.Bounds[2], reference.Bounds[3] });
					sheets.Add(reference.Sheet);
				}
				else if (token.Kind == 'n' && source != null && depth < 16)
				{
					string text = source.GetNameReference(token.Text);
					if (text != null)
					{
						AddPrecedents(text.TrimStart('='), ranges, sheets, source, depth + 1);
					}
				}
			}
		}

		private static string Rewrite(string formula, Func<Ref, bool> change)
		{
			StringBuilder text = new StringBuilder();
			int last = 0;
			foreach (Token token in Tokenize(formula))
			{
				if (token.Kind == 'r')
				{
					text.Append(formula, last, token.Start - last).Append(change((Ref)token.Value) ? token.Value.ToString() : "#REF!");
					last = token.End;
				}
			}

			return text.Append(formula, last, formula.Length - last).ToString();
		}

		private static FormulaException Syntax(string formula, string message)
		{
			return new FormulaException("Formula syntax error (" + message + "): " + formula);
		}

		/// <summary>
		/// Token kinds: 'c' constant, 'r' reference, 'n' name, 'f' function name (a '(' follows),
		/// 'o' operator or punctuation.
		/// </summary>
		private sealed class Token
		{
			public char Kind;
			public string Text;
			public object Value;
			public int Start, End;
		}

		private static List<Token> Tokenize(string formula)
		{
			List<Token> tokens = new List<Token>();
			int i = 0;
			while (true)
			{
				while (i < formula.Length && char.IsWhiteSpace(formula[i]))
				{
					i++;
				}

				if (i >= formula.Length)
				{
					return tokens;
				}

				Token token = new Token { Start = i, Kind = 'c' };
				char ch = formula[i];
				Match m;
				Ref reference = null;
				if (ch == '"')
				{
					StringBuilder text = new StringBuilder();
					for (i++; ; i++)
					{
						if (i >= formula.Length)
						{
							throw Syntax(formula, "unterminated string");
						}

						if (formula[i] == '"')
						{
							if (i + 1 >= formula.Length || formula[i + 1] != '"')
							{
								break;
							}

							i++;
						}

						text.Append(formula[i]);
					}

					token.Value = text.ToString();
					i++;
				}
				else if ((m = errorPattern.Match(formula, i)).Success)
				{
					token.Value = FormulaError.Get(m.Value);
					i += m.Length;
				}
				else if ((m = refPattern.Match(formula, i)).Success && (reference = Ref.From(m)) != null)
				{
					token.Kind = 'r';
					token.Value = reference;
					i += m.Length;
				}
				else if ((m = numberPattern.Match(formula, i)).Success)
				{
					token.Value = double.Parse(m.Value, CultureInfo.InvariantCulture);
					i += m.Length;
				}
				else if ((m = namePattern.Match(formula, i)).Success)
				{
					i += m.Length;
					bool isCall = i < formula.Length && formula[i] == '(';
					bool isBool = !isCall && (m.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || m.Value.Equals("FALSE", StringComparison.OrdinalIgnoreCase));
					token.Kind = isBool ? 'c' : isCall ? 'f' : 'n';
					token.Value = isBool ? (object)(m.Value.Length == 4) : null;
				}
				else if ((m = operatorPattern.Match(formula, i)).Success)
				{
					token.Kind = 'o';
					i += m.Length;
				}
				else
				{
					throw Syntax(formula, "unexpected '" + ch + "'");
				}

				token.End = i;
				token.Text = formula.Substring(token.Start, i - token.Start);
				tokens.Add(token);
			}
		}

		/// <summary>
		/// A reference: Bounds holds firstRow, firstColumn, lastRow, lastColumn (1-based) and Abs their $
		/// marks. Kind 0 is a cell or an area, 1 whole columns (A:C), 2 whole rows (1:3).
		/// </summary>
		private sealed class Ref
		{
			public string Sheet, Prefix = "";
			public int[] Bounds = new int[4];
			public bool[] Abs = new bool[4];
			public int Kind;
			public bool IsArea;

			public static Ref From(Match m)
			{
				Ref reference = new Ref();
				Group sheet = m.Groups["s"];
				if (sheet.Success)
				{
					reference.Prefix = sheet.Value + "!";
					reference.Sheet = sheet.Value[0] == '\'' ? sheet.Value.Substring(1, sheet.Value.Length - 2).Replace("''", "'") : sheet.Value;
				}

				reference.Kind = !m.Groups["r1"].Success ? 1 : !m.Groups["c1"].Success ? 2 : 0;
				reference.IsArea = reference.Kind != 0 || m.Groups["c2"].Success;
				string[] parts = { m.Groups["r1"].Value, m.Groups["c1"].Value, m.Groups["r2"].Value, m.Groups["c2"].Value };
				for (int i = 0; i < 4; i++)
				{
					// A single cell ends where it starts; a missing part of a whole row or column spans the sheet.
					string part = parts[i].Length == 0 && i >= 2 && reference.Kind == 0 ? parts[i - 2] : parts[i];
					reference.Abs[i] = part.StartsWith("$");
					part = part.TrimStart('$');
					int row;
					reference.Bounds[i] = part.Length == 0 ? (i < 2 ? 1 : i == 2 ? MaxRow : MaxColumn) : i % 2 == 1 ? ColumnNumber(part)
						: int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out row) ? row : int.MaxValue;
				}

				for (int axis = 0; axis < 2; axis++)
				{
					if (reference.Bounds[axis] > reference.Bounds[axis + 2])
					{
						int swap = reference.Bounds[axis];
						reference.Bounds[axis] = reference.Bounds[axis + 2];
						reference.Bounds[axis + 2] = swap;
						bool abs = reference.Abs[axis];
						reference.Abs[axis] = reference.Abs[axis + 2];
						reference.Abs[axis + 2] = abs;
					}
				}

				return reference.Valid() ? reference : null;
			}

			public static Ref Area(string sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
			{
				Ref reference = new Ref { Sheet = sheet, IsArea = true };
				reference.Bounds = new[] { firstRow, firstColumn, lastRow, lastColumn };
				return reference;
			}

			private bool Valid()
			{
				return Bounds[0] >= 1 && Bounds[1] >= 1 && Bounds[2] <= MaxRow && Bounds[3] <= MaxColumn && Bounds[0] <= Bounds[2] && Bounds[1] <= Bounds[3];
			}

			/// <summary>
			/// Whether the reference spans every row (axis 0) or every column (axis 1).
			/// </summary>
			private bool Whole(int axis)
			{
				return Kind == axis + 1;
			}

			public bool Shift(bool rows, int first, int delta)
			{
				int axis = rows ? 0 : 1;
				if (Whole(axis))
				{
					return true;
				}

				int last = first - delta - 1;
				for (int i = axis; i < 4; i += 2)
				{
					int position = Bounds[i];
					if (delta > 0)
					{
						Bounds[i] = position >= first ? position + delta : position;
					}
					else
					{
						Bounds[i] = position < first ? position : position > last ? position + delta : i < 2 ? first : first - 1;
					}
				}

				return Valid();
			}

			public bool Move(int rowDelta, int columnDelta)
			{
				for (int i = 0; i < 4; i++)
				{
					if (!Abs[i] && !Whole(i % 2))
					{
						Bounds[i] += i % 2 == 0 ? rowDelta : columnDelta;
					}
				}

				return Valid();
			}

			private string Part(int i)
			{
				return (Abs[i] ? "$" : "") + (i % 2 == 0 ? Bounds[i].ToString(CultureInfo.InvariantCulture) : CellAddress.ToColumnLetters(Bounds[i] - 1));
			}

			public override string ToString()
			{
				if (Kind != 0)
				{
					int i = Kind == 1 ? 1 : 0;
					return Prefix + Part(i) + ":" + Part(i + 2);
				}

				return Prefix + Part(1) + Part(0) + (IsArea ? ":" + Part(3) + Part(2) : "");
			}
		}

		private static int ColumnNumber(string letters)
		{
			int column = 0;
			foreach (char ch in letters.ToUpperInvariant())
			{
				column = column * 26 + ch - 'A' + 1;
			}

			return column;
		}

		/// <summary>
		/// Node kinds: 'c' constant, 'r' reference, 'n' defined name, 'f' function call, 'u' unary
		/// (Name "-" or "%"), 'b' binary operator.
		/// </summary>
		private sealed class Node
		{
			public char Kind;
			public string Name;
			public object Value;
			public Node[] Args;

			public Node(char kind, string name, object value, params Node[] args)
			{
				Kind = kind;
				Name = name;
				Value = value;
				Args = args;
			}
		}

		private static Node Parse(string formula)
		{
			Parser parser = new Parser { Formula = formula, Tokens = Tokenize(formula) };
			Node node = parser.Binary(0);
			if (parser.Position < parser.Tokens.Count)
			{
				throw Syntax(formula, "unexpected '" + parser.Tokens[parser.Position].Text + "'");
			}

			return node;
		}

		/// <summary>
		/// Recursive descent by Excel's precedence: comparison, &amp;, + -, * /, ^, %, unary minus.
		/// </summary>
		private sealed class Parser
		{
			public string Formula;
			public List<Token> Tokens;
			public int Position;

			private bool Next(string op)
			{
				return Position < Tokens.Count && Tokens[Position].Kind == 'o' && Tokens[Position].Text == op;
			}

			private bool Take(string op)
			{
				bool found = Next(op);
				Position += found ? 1 : 0;
				return found;
			}

			private void Expect(string op)
			{
				if (!Take(op))
				{
					throw Syntax(Formula, "'" + op + "' expected");
				}
			}

			public Node Binary(int level)
			{
				if (level == levels.Length)
				{
					Node operand = Unary();
					while (Take("%"))
					{
						operand = new Node('u', "%", null, operand);
					}

					return operand;
				}

				Node left = Binary(level + 1);
				while (Position < Tokens.Count && Tokens[Position].Kind == 'o' && Array.IndexOf(levels[level], Tokens[Position].Text) >= 0)
				{
					string op = Tokens[Position++].Text;
					left = new Node('b', op, null, left, Binary(level + 1));
				}

				return left;
			}

			private Node Unary()
			{
				if (Take("-"))
				{
					return new Node('u', "-", null, Unary());
				}

				return Take("+") ? Unary() : Primary();
			}

			private Node Primary()
			{
				if (Position >= Tokens.Count)
				{
					throw Syntax(Formula, "unexpected end");
				}

				Token token = Tokens[Position++];
				if (token.Kind == 'c' || token.Kind == 'r')
				{
					return new Node(token.Kind, null, token.Value);
				}

				if (token.Kind == 'n')
				{
					return new Node('n', token.Text, null);
				}

				if (token.Kind == 'f')
				{
					Position++;
					List<Node> args = new List<Node>();
					if (!Take(")"))
					{
						do
						{
							args.Add(Next(",") || Next(")") ? new Node('c', null, null) : Binary(0));
						}
						while (Take(","));
						Expect(")");
					}

					return new Node('f', token.Text.ToUpperInvariant(), null, args.ToArray());
				}

				if (token.Text == "(")
				{
					Node inner = Binary(0);
					Expect(")");
					return inner;
				}

				throw Syntax(Formula, "unexpected '" + token.Text + "'");
			}
		}
	}
}
