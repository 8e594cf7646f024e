/*
 * Holds rectangular blocks of cells and the A1 reference and value conversions they need.
 * CellRange keeps zero-based inclusive row and column bounds with an optional Worksheet. It is
 * built from reference text, which CellAddress.ParseReference turns into indices, or from explicit
 * bounds. It prints back to relative or sheet-qualified absolute A1 text through ToColumnLetters
 * and QuoteSheet. CellAddress also coerces loosely typed values into numbers, booleans and dates
 * with the invariant culture, and converts between DateTime and serial day numbers in the 1900 or
 * 1904 base.
 */
namespace MelmeTro.ExcelOps.calc
{
	using System;
	using System.Globalization;
	using System.Text.RegularExpressions;

	using MelmeTro.Support;

	/// <summary>
	/// A block of cells, zero-based and inclusive, on a sheet (which may be null).
	/// </summary>
	internal sealed class CellRange
	{
		/// <summary>
		/// The range returned when a name does not give one.
		/// </summary>
		public static readonly CellRange Empty = new CellRange(null, -1, -1, -1, -1);
		private Worksheet sheet;
		/// <summary>
		/// Zero-based inclusive bounds; Empty sets all four to -1.
		/// </summary>
		private int firstRow, firstColumn, lastRow, lastColumn;

		/// <summary>
		/// A reference such as A1, B2:D5 or $A$1:$C$3, optionally after Sheet! (which is ignored).
		/// </summary>
		public CellRange(Worksheet sheet, string reference)
		{
			this.sheet = sheet;
			// Everything up to the last '!' is dropped, so 'My Sheet'!B2:D5 parses as B2:D5 and
			// the range keeps the sheet passed in. Without '!', LastIndexOf gives -1 and the whole
			// text is kept.
			reference = reference.Substring(reference.LastIndexOf('!') + 1);
			string[] parts = reference.Split(':');
			if (parts.Length > 2)
				throw new WorksheetException(ErrorCode.General, "Bad cell range: " + reference);
			// One-element arrays act as out slots for ParseReference and are reused for the second
			// endpoint.
			int[] row = new int[1], column = new int[1];
			CellAddress.ParseReference(parts[0], row, column);
			firstRow = lastRow = row[0];
			firstColumn = lastColumn = column[0];
			// One part gives a single cell. With two parts the endpoints are stored as written and
			// not reordered.
			if (parts.Length == 2)
			{
				CellAddress.ParseReference(parts[1], row, column);
				lastRow = row[0];
				lastColumn = column[0];
			}
		}

		public CellRange(Worksheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
		{
			this.sheet = sheet;
			this.firstRow = firstRow;
			this.firstColumn = firstColumn;
			this.lastRow = lastRow;
			this.lastColumn = lastColumn;
		}

		public Worksheet GetSheet() { return sheet; }

		public int GetFirstRow() { return firstRow; }

		public int GetFirstColumn() { return firstColumn; }

		public int GetLastRow() { return lastRow; }

		public int GetLastColumn() { return lastColumn; }

		/// <summary>
		/// Example: B2:D5 holds rows 1..4 and columns 1..3, so 4 rows and 3 columns.
		/// </summary>
		public int GetRowCount() { return lastRow - firstRow + 1; }

		public int GetColumnCount() { return lastColumn - firstColumn + 1; }

		public bool Contains(Worksheet sheet, int row, int column)
		{
			// The sheet is compared by reference, so a range with a null sheet matches only a null
			// sheet.
			return sheet == this.sheet && row >= firstRow && row <= lastRow && column >= firstColumn && column <= lastColumn;
		}

		/// <summary>
		/// The absolute reference with the sheet name, e.g. 'My Sheet'!$A$1:$C$5.
		/// </summary>
		public string ToAbsoluteReference()
		{
			// Example: rows 0..4 and columns 0..2 give $A$1 and $C$5. A one-cell range keeps only
			// $A$1.
			string first = "$" + CellAddress.ToColumnLetters(firstColumn) + "$" + (firstRow + 1), last = "$" + CellAddress.ToColumnLetters(lastColumn) + "$" + (lastRow + 1);
			// sheet must be non-null here, because its name is quoted through QuoteSheet, for
			// example 'My Sheet'!$A$1:$C$5.
			return CellAddress.QuoteSheet(sheet.GetName()) + "!" + first + (first == last ? "" : ":" + last);
		}

		public override string ToString()
		{
			// Empty and any range with a negative start print as A1.
			if (firstRow < 0 || firstColumn < 0)
				return "A1";
			string first = CellAddress.ToColumnLetters(firstColumn) + (firstRow + 1), last = CellAddress.ToColumnLetters(lastColumn) + (lastRow + 1);
			return first == last ? first : first + ":" + last;
		}
	}

	/// <summary>
	/// Cell references and value conversions. Rows and columns are zero-based.
	/// </summary>
	internal static class CellAddress
	{
		/// <summary>
		/// One to three letters and one to seven digits, each optionally preceded by $, with
		/// nothing around them.
		/// </summary>
		private static readonly Regex Reference = new Regex("^\\$?([A-Za-z]{1,3})\\$?([0-9]{1,7})$");

		public static void ParseReference(string reference, int[] row, int[] column)
		{
			// Surrounding spaces are trimmed first, and null is matched as empty text, so it
			// fails.
			Match m = Reference.Match(reference == null ? "" : reference.Trim());
			if (!m.Success)
				throw new WorksheetException(ErrorCode.General, "Bad cell reference: " + reference);
			int columnNumber = 0;
			// Base 26 with no zero digit: AB gives 1*26+2 = 28, stored as column 27.
			foreach (char ch in m.Groups[1].Value.ToUpperInvariant())
				columnNumber = columnNumber * 26 + ch - 'A' + 1;
			row[0] = int.Parse(m.Groups[2].Value) - 1;
			column[0] = columnNumber - 1;
		}

		/// <summary>
		/// Example: 27 becomes 28, whose remainder gives B; 27/26 = 1 then gives A, so the result
		/// is AB. Negative input returns empty text.
		/// </summary>
		public static string ToColumnLetters(int column)
		{
			string letters = "";
			for (column++; column > 0; column = (column - 1) / 26)
				letters = (char)('A' + (column - 1) % 26) + letters;
			return letters;
		}

		public static bool IsCellReference(string reference)
		{
			// Unlike ParseReference, no trimming is done, so a reference with spaces fails here.
			return reference != null && Reference.IsMatch(reference);
		}

		public static bool IsRangeReference(string range)
		{
			if (string.IsNullOrEmpty(range))
				return false;
			foreach (string part in range.Split(':'))
				if (!IsCellReference(part))
					return false;
			// Each part must be a plain cell reference, and there may be at most two. A1:B2
			// passes, while A1:B2:C3 and Sheet1!A1 fail.
			return range.Split(':').Length <= 2;
		}

		public static bool IsValidCell(int row, int column)
		{
			return row >= 0 && row <= Worksheet.MaxRowIndex && column >= 0 && column <= Worksheet.MaxColumnIndex;
		}

		public static bool IsNumericText(string s)
		{
			double number;
			return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
		}

		public static bool IsNumber(object value)
		{
			return value is double || value is int || value is long || value is float || value is decimal || value is short;
		}

		internal static string QuoteSheet(string name)
		{
			// Identifier-like names that are not cell references stay bare. Others, such as AB12
			// or My Sheet, are quoted with inner quotes doubled.
			return Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_.]*$") && !IsCellReference(name) ? name : "'" + name.Replace("'", "''") + "'";
		}

		/// <summary>
		/// A number from a numeric value or numeric text.
		/// </summary>
		public static bool TryGetNumber(object value, double[] result, bool date1904, bool a, bool b, bool c, bool d, bool e)
		{
			// Numeric types convert directly. Text must parse whole after trimming, so 1e3 gives
			// 1000 but 1,5 fails.
			if (IsNumber(value))
			{
				result[0] = Convert.ToDouble(value, CultureInfo.InvariantCulture);
				return true;
			}
			string text = value as string;
			return text != null && double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result[0]);
		}

		/// <summary>
		/// A boolean from a bool, TRUE/FALSE text or a number (non-zero is true).
		/// </summary>
		public static bool TryGetBoolean(object value, bool[] result, bool date1904, bool a, bool b, bool c, bool d)
		{
			double[] number = new double[1];
			// Checks run in order: a bool as is, then text bool.TryParse accepts (true or false in
			// any case), then any number or numeric text. So "0" is false and "2.5" is true.
			if (value is bool)
				result[0] = (bool)value;
			else if (value is string && bool.TryParse(((string)value).Trim(), out result[0]))
				return true;
			else if (TryGetNumber(value, number, date1904, a, b, c, d, false))
				result[0] = number[0] != 0;
			else
				return false;
			return true;
		}

		/// <summary>
		/// A date from a DateTime or date text.
		/// </summary>
		public static bool TryGetDate(object value, DateTime[] result, bool date1904, bool a)
		{
			if (value is DateTime)
			{
				result[0] = (DateTime)value;
				return true;
			}
			string text = value as string;
			// Numeric text is refused before DateTime.TryParse, so a serial such as 45000 in text
			// is not taken as a date.
			return text != null && !IsNumericText(text) && DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result[0]);
		}

		/// <summary>
		/// A date from a serial number (days since 1900, or since 1904).
		/// </summary>
		public static bool TryGetDateFromSerial(double serial, DateTime[] result, bool date1904, bool a)
		{
			// Only serials from 0 to 2958465 inclusive are converted.
			if (serial < 0 || serial > 2958465)
				return false;
			// In the 1900 base, serials below 61 count from a base one day later than the rest, so
			// serials 60 and 61 give the same day.
			DateTime start = date1904 ? new DateTime(1904, 1, 1) : serial < 61 ? new DateTime(1899, 12, 31) : new DateTime(1899, 12, 30);
			// The fraction is the time of day, rounded to the millisecond, so 0.5 adds 12 hours.
			result[0] = start.AddMilliseconds(Math.Round(serial * 86400000));
			return true;
		}

		internal static double ToSerial(DateTime date, bool date1904)
		{
			double serial = (date - (date1904 ? new DateTime(1904, 1, 1) : new DateTime(1899, 12, 30))).TotalDays;
			// The inverse of the split in TryGetDateFromSerial: dates before serial 61 in the 1900
			// base lose one day, and the 1904 base is used unchanged.
			return !date1904 && serial < 61 ? serial - 1 : serial;
		}
	}
}
