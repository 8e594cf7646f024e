namespace MelmeTro.ExcelOps.calc
{
	using MelmeTro.Support;

	/// <summary>
	/// Inserts and deletes rows and columns of a sheet, moving the cells and the
	/// references to them in every formula and defined name of the workbook.
	/// </summary>
	internal sealed class SheetStructure
	{
		private Workbook workbook;

		public SheetStructure(Workbook workbook)
		{
			this.workbook = workbook;
		}

		public void InsertRows(Worksheet sheet, int row, int count)
		{
			sheet.GetRowData().InsertRows(row, count);
			workbook.ShiftReferences(sheet, true, row, count);
		}

		public void InsertColumns(Worksheet sheet, int column, int count)
		{
			sheet.GetRowData().InsertColumns(column, count);
			workbook.ShiftReferences(sheet, false, column, count);
		}

		public void DeleteRows(Worksheet sheet, int row, int count)
		{
			sheet.GetRowData().RemoveRows(row, count);
			workbook.ShiftReferences(sheet, true, row, -count);
		}

		public void DeleteColumns(Worksheet sheet, int column, int count)
		{
			sheet.GetRowData().RemoveColumns(column, count);
			workbook.ShiftReferences(sheet, false, column, -count);
		}
	}
}
