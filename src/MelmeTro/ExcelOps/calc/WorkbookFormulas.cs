namespace MelmeTro.ExcelOps.calc
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using MelmeTro.Support;

	/// <summary>
	/// The workbook as the formula engine's source, recalculation and the moving of references.
	/// </summary>
	internal sealed partial class Workbook : IFormulaSource
	{
		private CellRangeIndex index;
		private List<Cell> indexedAlways = new List<Cell>();
		private List<Cell> changedCells;
		private HashSet<Cell> pending;
		private Exception calcError;

		/// <summary>
		/// Recalculates: after Recalculate(true), only the formulas that the cells changed since
		/// then reach (and those reading other sheets or names); otherwise every formula.
		/// </summary>
		public void Recalculate()
		{
			if (index == null)
			{
				Recalculate(false);
				return;
			}
			HashSet<Cell> todo = new HashSet<Cell>(indexedAlways);
			Queue<Cell> queue = new Queue<Cell>(changedCells);
			changedCells.Clear();
			HashSet<Cell> seen = new HashSet<Cell>();
			while (queue.Count > 0)
			{
				Cell cell = queue.Dequeue();
				if (!seen.Add(cell))
					continue;
				if (cell.Formula != null)
				{
					todo.Add(cell);
					if (!index.GetIndex().ContainsKey(cell))
						Index(cell);
				}
				foreach (Cell affected in index.FindAffectedCells(cell.GetSheet(), cell.Row, cell.ColumnIndex))
					queue.Enqueue(affected);
			}
			Calculate(todo);
		}

		/// <summary>
		/// Recalculates every formula of every sheet; with index set, also notes what each formula
		/// reads so that the next Recalculate() recalculates only what a change reaches.
		/// </summary>
		public void Recalculate(bool index)
		{
			List<Cell> formulas = new List<Cell>();
			foreach (Worksheet sheet in sheets.ToArray())
			{
				LoadSheet(sheet.GetName());
				SheetData data = sheet.GetRowData();
				for (int i = 0; i < data.RowCount(); i++)
					for (int j = 0; j < data.GetRow(i).CellCount(); j++)
						if (data.GetRow(i).CellAt(j).Formula != null)
							formulas.Add(data.GetRow(i).CellAt(j));
			}
			this.index = null;
			if (index)
			{
				this.index = new CellRangeIndex();
				indexedAlways.Clear();
				changedCells = new List<Cell>();
				foreach (Cell cell in formulas)
					Index(cell);
			}
			Calculate(formulas);
		}

		private void Index(Cell cell)
		{
			List<string> names;
			List<int[]> ranges;
			try
			{
				ranges = FormulaEngine.Precedents(cell.Formula, out names, this);
			}
			catch (FormulaException)
			{
				return;
			}
			for (int i = 0; i < ranges.Count; i++)
			{
				// The index holds ranges on the formula's own sheet only.
				if (names[i] != null && !StringUtil.EqualsIgnoreCase(names[i], cell.GetSheet().GetName()))
				{
					indexedAlways.Add(cell);
					continue;
				}
				index.AddRange(cell, ranges[i][0] - 1, ranges[i][1] - 1, ranges[i][2] - 1, ranges[i][3] - 1);
			}
		}

		/// <summary>
		/// Evaluates the formulas, each once and after the formulas it reads; a formula that does
		/// not parse is logged and the first such error is thrown at the end.
		/// </summary>
		private void Calculate(IEnumerable<Cell> cells)
		{
			pending = new HashSet<Cell>(cells);
			calcError = null;
			try
			{
				foreach (Cell cell in pending.ToArray())
					if (pending.Contains(cell))
						Calculate(cell);
			}
			finally
			{
				// What the calculation itself changed needs no recalculation.
				pending = null;
				if (changedCells != null)
					changedCells.Clear();
			}
			if (calcError != null)
				throw calcError;
		}

		private void Calculate(Cell cell)
		{
			pending.Remove(cell);
			try
			{
				cell.SetValue(FormulaEngine.Evaluate(cell.Formula, cell.GetSheet().GetName(), cell.Row + 1, cell.ColumnIndex + 1, this), false);
			}
			catch (FormulaException e)
			{
				string message = cell.GetSheet().GetName() + "!" + CellAddress.ToColumnLetters(cell.ColumnIndex) + (cell.Row + 1) + ": " + e.Message;
				if (logger != null)
					logger.Log(message);
				if (calcError == null)
					calcError = new WorksheetException(ErrorCode.General, message);
			}
		}

		public object GetCellValue(string sheet, int row, int column)
		{
			Worksheet found = sheets.FirstOrDefault(s => StringUtil.EqualsIgnoreCase(s.GetName(), sheet));
			if (found == null)
				return FormulaError.Ref;
			LoadSheet(found.GetName());
			Cell cell = found.GetRowData().GetOrAddCell(row - 1, column - 1, false);
			if (cell == null)
				return null;
			if (pending != null && pending.Contains(cell))
				Calculate(cell);
			object value = cell.GetValue();
			return value is DateTime ? CellAddress.ToSerial((DateTime)value, options.date1904) : value;
		}

		public string GetNameReference(string name)
		{
			DefinedName found = GetDefinedNames().FirstOrDefault(n => StringUtil.EqualsIgnoreCase(n.Name, name));
			return found == null ? null : found.Value;
		}

		/// <summary>
		/// After rows or columns of sheet were inserted (delta &gt; 0) or deleted at first (zero-based),
		/// moves the references to them in every formula and defined name.
		/// </summary>
		internal void ShiftReferences(Worksheet sheet, bool rows, int first, int delta)
		{
			foreach (Worksheet other in sheets.ToArray())
			{
				LoadSheet(other.GetName());
				SheetData data = other.GetRowData();
				for (int i = 0; i < data.RowCount(); i++)
					for (int j = 0; j < data.GetRow(i).CellCount(); j++)
					{
						Cell cell = data.GetRow(i).CellAt(j);
						if (cell.Formula != null)
							cell.SetFormulaText(FormulaEngine.Shift(cell.Formula, other.GetName(), sheet.GetName(), rows, first + 1, delta));
					}
			}
			foreach (System.Xml.Linq.XElement name in NameElements())
				name.Value = FormulaEngine.Shift(name.Value, null, sheet.GetName(), rows, first + 1, delta);
			index = null;
		}
	}
}
