namespace MelmeTro.ExcelOps.calc
{
	using MelmeTro.Support;

	/// <summary>
	/// Inserts and deletes rows and columns of a sheet (i, H, K, U), moving the cells and the
	/// references to them in every formula and defined name of the workbook.
	/// </summary>
	internal sealed class SheetStructure
	{
		private Workbook workbook;

		public SheetStructure(Workbook workbook)
		{
			this.workbook = workbook;
		}

		public void i(Worksheet sheet, int row, int count)
		{
			sheet.GetRowData().InsertRows(row, count);
			workbook.ShiftReferences(sheet, true, row, count);
		}

		public void H(Worksheet sheet, int column, int count)
		{
			sheet.GetRowData().InsertColumns(column, count);
			workbook.ShiftReferences(sheet, false, column, count);
		}

		public void K(Worksheet sheet, int row, int count)
		{
			sheet.GetRowData().RemoveRows(row, count);
			workbook.ShiftReferences(sheet, true, row, -count);
		}

		public void U(Worksheet sheet, int column, int count)
		{
			sheet.GetRowData().RemoveColumns(column, count);
			workbook.ShiftReferences(sheet, false, column, -count);
		}
	}
}
