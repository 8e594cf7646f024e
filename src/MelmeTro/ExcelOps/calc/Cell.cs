namespace MelmeTro.ExcelOps.calc
{
	using System;
	using System.Globalization;
	using System.Text;
	using System.Text.RegularExpressions;

	using MelmeTro.Support;

	/// <summary>
	/// The kind of a cell's value, from its t attribute; Unkown (0) reads as text.
	/// </summary>
	internal enum CellKind { Unkown, General, Number, Boolean, DateTime, Error, SharedString, InlineString, Str }

	/// <summary>
	/// The formula of the first cell of a shared group and where that cell is.
	/// </summary>
	internal sealed class SharedFormula
	{
		internal string Formula;
		internal int Row;
		internal int Column;
	}

	/// <summary>
	/// One cell: its value (null, double, string, bool, DateTime or a FormulaError), the text it was
	/// read from, its formula (without '='), style and other attributes. A change made outside
	/// parsing is reported to the sheet and the workbook.
	/// </summary>
	internal sealed class Cell
	{
		internal int ColumnIndex;
		internal bool ParsedAsNumber;
		internal bool ParsedAsDate;
		private int row;
		private Worksheet sheet;
		private CellKind kind = CellKind.General;
		private object value;
		private string raw;
		private int style = -1;
		private XmlElement attributes;
		private string formula;

		public Cell(Worksheet sheet, int row, short column)
		{
			this.sheet = sheet;
			this.row = row;
			ColumnIndex = column;
		}

		internal int Row { get { return row; } }

		internal string Formula { get { return formula; } }

		public Worksheet GetSheet() { return sheet; }

		// A date value is a date cell, whatever its t says (t="n" with a date number format).
		public CellKind GetKind() { return value is DateTime ? CellKind.DateTime : kind; }

		public void SetKind(CellKind kind) { this.kind = kind; }

		public object GetValue() { return value; }

		public int GetStyle() { return style; }

		public void SetStyle(int style) { this.style = style; }

		public void SetAttributes(XmlElement attributes) { this.attributes = attributes; }

		/// <summary>
		/// Sets the value. A user's text that is a number is stored as a number, and empty text
		/// clears the cell; a user's value replaces the formula.
		/// </summary>
		public void SetValue(object value, bool userEdit)
		{
			if (userEdit)
			{
				string text = value as string;
				double number;
				if (text != null && text.Length == 0)
					value = null;
				else if (text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
					value = number;
				kind = value is string ? CellKind.InlineString : value is bool ? CellKind.Boolean : CellKind.General;
				formula = null;
			}

			bool changed = !object.Equals(this.value, value);
			this.value = value;
			if (sheet.IsLoaded)
			{
				raw = null;
				if (changed || userEdit)
					Changed();
			}
		}

		/// <summary>
		/// The text the value was read from; for an inline string, the raw cell text whose
		/// &lt;t&gt; elements give the value.
		/// </summary>
		public void SetRawText(string text)
		{
			raw = text;
			if (kind == CellKind.InlineString)
			{
				StringBuilder sb = new StringBuilder();
				foreach (Match m in Regex.Matches(text, "<(?:\\w+:)?t(?:\\s[^>]*)?>([^<]*)</(?:\\w+:)?t>"))
					sb.Append(m.Groups[1].Value);
				value = System.Net.WebUtility.HtmlDecode(sb.ToString());
				raw = null;
			}
		}

		/// <summary>
		/// The value as text (numbers invariant, booleans TRUE/FALSE), or null.
		/// </summary>
		public string GetText()
		{
			if (value is bool)
				return (bool)value ? "TRUE" : "FALSE";
			if (value is double)
				return ((double)value).ToString("R", CultureInfo.InvariantCulture);
			if (value is DateTime)
				return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			if (value is FormulaError)
				return ((FormulaError)value).Code;
			return value == null ? null : value.ToString();
		}

		public void SetFormula(string formula, bool userEdit)
		{
			this.formula = NameValidator.IsNullOrEmpty(formula) ? null : formula;
			value = null;
			raw = null;
			if (userEdit)
				Changed();
		}

		public void SetFormulaText(string formula)
		{
			this.formula = formula;
		}

		public SharedFormula ToSharedFormula()
		{
			SharedFormula shared = new SharedFormula();
			shared.Formula = formula;
			shared.Row = row;
			shared.Column = ColumnIndex;
			return shared;
		}

		public void ApplySharedFormula(SharedFormula shared)
		{
			formula = FormulaEngine.Offset(shared.Formula, row - shared.Row, ColumnIndex - shared.Column);
		}

		public bool IsBlank()
		{
			return formula == null && (value == null || "".Equals(value));
		}

		public void ShiftColumn(int firstColumn, int delta)
		{
			if (ColumnIndex >= firstColumn)
				ColumnIndex += delta;
		}

		public void ShiftRow(int firstRow, int delta)
		{
			if (row >= firstRow)
				row += delta;
		}

		private void Changed()
		{
			sheet.NotifyChanged(row, ColumnIndex);
			sheet.GetWorkbook().CellChanged(this);
		}

		/// <summary>
		/// The c element: the read attributes with r and t rewritten, the formula, and the value
		/// (text as an inline string unless it is the unchanged shared string it was read as).
		/// </summary>
		public string ToXml()
		{
			XmlElement element = XmlElement.CreateWithAttributes("c");
			if (attributes != null)
				element.Attributes.AddRange(attributes.Attributes);
			element.SetAttribute("r", CellAddress.ToColumnLetters(ColumnIndex) + (row + 1));
			element.RemoveAttribute("t");
			if (style >= 0)
				element.SetAttribute("s", "" + style);
			StringBuilder content = new StringBuilder();
			if (formula != null)
				content.Append("<f>").Append(FeedHelper.EscapeXml(formula)).Append("</f>");
			string type = null, text = raw;
			if (value is string && formula == null && !(kind == CellKind.SharedString && raw != null))
			{
				type = "inlineStr";
				content.Append("<is><t xml:space=\"preserve\">").Append(FeedHelper.EscapeXml((string)value)).Append("</t></is>");
			}
			else if (value != null)
			{
				if (value is string)
					type = kind == CellKind.SharedString && formula == null ? "s" : "str";
				else if (value is bool)
					type = "b";
				else if (value is FormulaError)
					type = "e";
				if (text == null)
				{
					text = value is bool ? ((bool)value ? "1" : "0") : value is double ? ((double)value).ToString("R", CultureInfo.InvariantCulture)
						: value is DateTime ? CellAddress.ToSerial((DateTime)value, sheet.GetWorkbook().GetOptions().IsDate1904()).ToString("R", CultureInfo.InvariantCulture) : GetText();
				}
				content.Append("<v>").Append(FeedHelper.EscapeXml(text)).Append("</v>");
			}
			if (type != null)
				element.SetAttribute("t", type);
			element.IsSelfClosing = content.Length == 0;
			return element.ToXml() + (content.Length == 0 ? "" : content + "</c>");
		}
	}
}
