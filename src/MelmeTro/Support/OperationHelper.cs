namespace MelmeTro.Support
{
	using System;

	using MelmeTro.ExcelOps.calc;

	/// <summary>
	/// What the Excel operations share: their common inputs (Info fragments), the check for an xlsx
	/// file, an empty workbook to start from, a quoted column name.
	/// </summary>
	internal static class OperationHelper
	{
		public static readonly string FileInput = "<input name=file desc='The Excel workbook (.xlsx).' required='true'/>";
		public static readonly string HeaderLocationInput = "<input name=headerlocation desc='Where the column names are: top, none (column letters), left or nonevertical (records are columns).' values='top,none,left,nonevertical' def='top'/>";
		public static readonly string HeaderOptionsInput = "<input name=headernames desc='Comma-separated column names to use instead of the ones found.'/><input name=autodiscovercolumntype desc='Whether to detect the column types from the first record.' values='true,false' def='true'/><input name=emptytextmode desc='How empty text reads: AsIs, EmptyAsNull or NullAsEmpty.' values='AsIs,EmptyAsNull,NullAsEmpty' def='AsIs'/>";
		public static readonly string SheetInput = "<input name=sheet desc='The sheet: its name, Sheet#A1:D20 for a range in it, or a defined name.' required='true'/>";
		public static readonly string XlsxOnlyMessage = "Only Excel workbooks in the xlsx format are supported.";

		public static bool IsXlsxFile(MIRORELContext context)
		{
			string file = context.GetInput(OptionKeys.FileKey);
			return file != null && (file.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase));
		}

		public static void CreateBlankWorkbook(MIRORELContext context, string file)
		{
			Workbook.WriteBlank(file);
		}

		public static string QuoteName(string name)
		{
			return "[" + name.Replace("]", "]]") + "]";
		}
	}

	/// <summary>
	/// Creates sheets in files other than xlsx, which this library does not write.
	/// </summary>
	internal static class SheetCreator
	{
		public static void CreateSheet(MIRORELContext context)
		{
			throw new MissingParameterException(OperationHelper.XlsxOnlyMessage);
		}
	}
}
