namespace MelmeTro.Support
{
	using System;
	using System.Globalization;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Where the header names are (headerlocation). SheetRowSource and RowSet use the second set of
	/// names: None = a header row on top, Second = no header, FirstAndSecond = a header column on
	/// the left (records are columns), First = no header with records as columns.
	/// </summary>
	internal enum HeaderLocation
	{
		top, bottom, none, left, right, none_vertical,
		None = top, Second = none, FirstAndSecond = left, First = none_vertical
	}

	/// <summary>
	/// emptytextmode: AsIs, EmptyAsNull (blank text reads as null), NullAsEmpty (a missing text reads as "").
	/// </summary>
	internal enum EmptyHandling
	{
		as_is, empty_as_null, null_as_empty,
		TreatAsNull = empty_as_null, TreatAsEmpty = null_as_empty
	}

	internal enum AccessMode { select, update }

	/// <summary>
	/// A sheet input resolved: the sheet, the range in it, the defined name it came from, and
	/// whether it came from one.
	/// </summary>
	internal sealed class SheetLocation
	{
		public string SheetName;
		public string Range;
		public string RangeName;
		public bool IsNamedRange;
	}

	/// <summary>
	/// Told by a sheet while it is read (AdvanceRow at each row end) and when a cell changes.
	/// </summary>
	internal interface RowSourceBase
	{
		void AdvanceRow(int row);

		void MarkDirty(int row, int column);
	}

	internal interface IWorksheet
	{
	}

	internal interface IXmlNode
	{
		string ToXml();
	}

	/// <summary>
	/// Formats dates with a Java-style pattern: quoted text is literal and a run of S is the
	/// milliseconds as a number (at least as many digits as letters).
	/// </summary>
	internal sealed class DateFormat
	{
		private string format;

		public DateFormat(string pattern)
		{
			format = Regex.Replace(pattern, "S+", m => "\u0001" + m.Length + "\u0001");
		}

		public string Format(DateTime date)
		{
			string text = date.ToString(Regex.Replace(format, "\u0001\\d+\u0001", "'$0'"), CultureInfo.InvariantCulture);
			return Regex.Replace(text, "\u0001(\\d+)\u0001", m => date.Millisecond.ToString(new string('0', int.Parse(m.Groups[1].Value))));
		}
	}
}
