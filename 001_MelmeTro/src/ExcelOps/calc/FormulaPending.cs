namespace MelmeTro.ExcelOps.calc
{
	using System.Collections.Generic;

	using MelmeTro.Support;

	// Until the formula engine is merged: no recalculation, no reference shifting.
	internal sealed partial class Workbook
	{
		private List<Cell> changedCells;

		public void MU() { }

		public void MU(bool index) { }

		internal static string OffsetFormula(string formula, int rows, int columns) { return null; }

		internal void ShiftReferences(Worksheet sheet, bool rows, int first, int delta) { }
	}

	internal sealed class FormulaError
	{
		public string Code;
	}
}
