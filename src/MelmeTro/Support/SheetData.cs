/*
 * Keeps a sheet's rows in a list ordered by RowIndex and routes cell lookups to them. GetOrAddRow
 * finds rows the way Row finds cells: last row, then a row cursor, then binary search with ordered
 * insertion; CursorColumn is the cell cursor that Row reads and moves, reset to 0 when the row
 * cursor hits. Inserting or removing rows and columns changes indices in place, drops data pushed
 * past the sheet limits, and passes each moved cell to ShiftRow or ShiftColumn. ToXml joins the
 * rows' output.
 */
namespace MelmeTro.Support
{
	using System.Collections.Generic;

	using MelmeTro.ExcelOps.calc;

	internal sealed class SheetData : IXmlNode
	{
		private List<Row> rows = new List<Row>();
		private Worksheet worksheet;
		private int rowCursor;
		/// <summary>
		/// Shared by every Row of this sheet as the position of the next expected cell in the row
		/// being read.
		/// </summary>
		internal int CursorColumn;

		public SheetData(Worksheet worksheet)
		{
			this.worksheet = worksheet;
		}

		public Row GetOrAddRow(int rowIndex, bool create)
		{
			Row row;
			if (this.rows.Count == 0)
			{
				if (!create)
				{
					return null;
				}

				row = new Row(worksheet, rowIndex);
				this.rows.Add(row);
				return row;
			}

			int high = this.rows.Count - 1;
			row = this.rows[high];
			if (row.RowIndex == rowIndex)
			{
				return row;
			}

			if (row.RowIndex < rowIndex)
			{
				if (!create)
				{
					return null;
				}

				row = new Row(worksheet, rowIndex);
				this.rows.Add(row);
				return row;
			}

			// A hit moves the cursor to the next row and restarts the cell cursor at that row's
			// first cell.
			if (rowCursor < high)
			{
				row = this.rows[rowCursor];
				if (row.RowIndex == rowIndex)
				{
					rowCursor += 1;
					CursorColumn = 0;
					return row;
				}
			}

			int low = 0;
			int mid = 0;
			while (low <= high)
			{
				mid = (low + high) / 2;
				row = this.rows[mid];
				if (row.RowIndex == rowIndex)
				{
					rowCursor = mid + 1;
					return row;
				}

				if (row.RowIndex < rowIndex)
				{
					low = mid + 1;
				}
				else
				{
					high = mid - 1;
				}
			}

			if (!create)
			{
				return null;
			}

			row = new Row(worksheet, rowIndex);
			// Example: rows [2,5,9], new row 3: mid 1 (5>3) sets high 0, mid 0 (2<3) sets low 1; 2
			// is below 3, so mid becomes 1 and the list becomes [2,3,5,9].
			if (this.rows[mid].RowIndex < rowIndex)
			{
				mid += 1;
			}

			this.rows.Insert(mid, row);
			rowCursor = mid + 1;
			return row;
		}

		public Cell GetOrAddCell(int rowIndex, int column, bool create)
		{
			Row newRow, row;
			// On an empty sheet the new row has no cells yet, so the cell is appended directly.
			if (this.rows.Count == 0)
			{
				if (!create)
				{
					return null;
				}

				newRow = this.GetOrAddRow(rowIndex, true);
				return newRow.AddCell(column);
			}

			row = this.GetOrAddRow(rowIndex, create);
			if (row != null)
			{
				return row.GetOrAddCell(column, create);
			}

			return null;
		}

		public void RemoveColumns(int firstColumn, int count)
		{
			// lastColumn is inclusive: firstColumn 3 with count 2 removes columns 3 and 4.
			// Decrementing j after a removal keeps the loop on the cell that slid into that slot.
			int lastColumn = firstColumn + count - 1;
			for (int i = 0; i < this.rows.Count; i++)
			{
				Row row = this.GetRow(i);
				for (int j = 0; j < row.CellCount(); j++)
				{
					Cell cell = row.CellAt(j);
					if (cell.ColumnIndex >= firstColumn && cell.ColumnIndex <= lastColumn)
					{
						row.RemoveCellAt(j--);
						continue;
					}

					cell.ShiftColumn(firstColumn, -count);
				}
			}
		}

		public void InsertColumns(int firstColumn, int count)
		{
			for (int i = 0; i < this.rows.Count; i++)
			{
				Row row = this.GetRow(i);
				for (int j = 0; j < row.CellCount(); j++)
				{
					Cell cell = row.CellAt(j);
					// Cells that would be pushed past the last column are discarded rather than
					// wrapped; cells before firstColumn stay where they are.
					if (cell.ColumnIndex >= firstColumn && cell.ColumnIndex + count > Worksheet.MaxColumnIndex)
					{
						row.RemoveCellAt(j--);
						continue;
					}

					cell.ShiftColumn(firstColumn, count);
				}
			}
		}

		public void RemoveRows(int firstRow, int count)
		{
			// The count is cut so the range ends at the last row: firstRow 1048570 with count 10
			// becomes 6.
			if (firstRow + count > Worksheet.MaxRowIndex)
			{
				count = Worksheet.MaxRowIndex - firstRow + 1;
			}

			if (count == 0)
			{
				return ;
			}

			// i advances only for kept rows; a removal leaves i on the row that moved into its
			// place. Rows after the range all move up by count, so the list stays sorted.
			for (int i = 0; i < this.rows.Count; )
			{
				Row row = this.GetRow(i);
				if (row.RowIndex < firstRow)
				{
					i++;
					continue;
				}

				if (row.RowIndex >= firstRow + count)
				{
					row.RowIndex = row.RowIndex - count;
					for (int j = 0; j < row.CellCount(); j++)
					{
						Cell cell = row.CellAt(j);
						cell.ShiftRow(firstRow, -count);
					}
					i++;
					continue;
				}

				this.rows.RemoveAt(i);
			}
		}

		public void InsertRows(int firstRow, int count)
		{
			if (firstRow + count > Worksheet.MaxRowIndex)
			{
				count = Worksheet.MaxRowIndex - firstRow + 1;
			}

			if (count == 0)
			{
				return ;
			}

			for (int i = 0; i < this.rows.Count; i++)
			{
				Row row = this.GetRow(i);
				// Rows pushed past the last row are dropped. After the clamp above, a row before
				// firstRow can never reach this limit, so only shifted rows are lost; with count 3
				// those are rows 1048573 to 1048575.
				if (row.RowIndex + count > Worksheet.MaxRowIndex)
				{
					this.rows.RemoveAt(i--);
					continue;
				}

				if (row.RowIndex < firstRow)
				{
					continue;
				}

				// Every remaining row from firstRow on moves by the same count, so the list order
				// needs no change.
				row.RowIndex = row.RowIndex + count;
				for (int j = 0; j < row.CellCount(); j++)
				{
					Cell cell = row.CellAt(j);
					cell.ShiftRow(firstRow, count);
				}
			}
		}

		public Row GetRow(int index)
		{
			return this.rows[index];
		}

		public int RowCount()
		{
			return this.rows.Count;
		}

		public string ToXml()
		{
			StringAccumulator buffer = new StringAccumulator();
			foreach (Row row in this.rows)
			{
				buffer.Append(row.ToXml());
			}

			return buffer.ToText();
		}
	}
}
