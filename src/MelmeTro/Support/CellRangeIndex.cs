/*
 * Maps each cell to the distinct rectangular ranges it depends on, all placed on that cell's own
 * sheet, and answers which cells have a range covering a given position. AddRange creates a cell's
 * list on first use and skips exact duplicates, RemoveCell drops the cell with all its ranges, and
 * FindAffectedCells scans every cell's list.
 */
namespace MelmeTro.Support
{
	using System.Collections.Generic;

	using MelmeTro.ExcelOps.calc;

	internal sealed class CellRangeIndex
	{
		private MyHashtable<Cell, ItemList<CellRange>> cellRanges = new MyHashtable<Cell, ItemList<CellRange>>();

		public void RemoveCell(Cell cell)
		{
			cellRanges.Remove(cell);
		}

		public void AddRange(Cell cell, int firstRow, int firstColumn, int lastRow, int lastColumn)
		{
			ItemList<CellRange> ranges;
			// A null cell is ignored, so no empty list is created for it.
			if (cell == null)
			{
				return ;
			}

			if (cellRanges.ContainsKey(cell))
			{
				ranges = cellRanges.Get(cell);
			}
			else
			{
				ranges = new ItemList<CellRange>();
				cellRanges.Put(cell, ranges);
			}

			for (int i = 0; i < ranges.Size(); i++)
			{
				CellRange range = ranges.Get(i);
				// Ranges match only when the sheet and all four bounds are equal; a new range
				// always takes the cell's sheet, never one passed in.
				if (range.GetSheet() != cell.GetSheet() || range.GetFirstRow() != firstRow || range.GetFirstColumn() != firstColumn || range.GetLastRow() != lastRow || range.GetLastColumn() != lastColumn)
				{
					continue;
				}

				return ;
			}

			CellRange added = new CellRange(cell.GetSheet(), firstRow, firstColumn, lastRow, lastColumn);
			ranges.Add(added);
		}

		public ItemList<Cell> FindAffectedCells(Worksheet sheet, int row, int column)
		{
			ItemList<Cell> cells = new ItemList<Cell>();
			foreach (Cell cell in cellRanges.Keys())
			{
				ItemList<CellRange> ranges = cellRanges.Get(cell);

				using (ItemEnumerator<CellRange> enumerator = ranges.GetItemEnumerator())
				{
					while (enumerator.MoveNext())
					{
						CellRange range = enumerator.get_Current();
						// A cell is added once per matching range, so a cell with two distinct
						// ranges covering the position appears twice in the result.
						if (range.Contains(sheet, row, column))
						{
							cells.Add(cell);
						}
					}
				}
			}

			return cells;
		}

		/// <summary>
		/// Returns the map itself, so changes made through it change this index.
		/// </summary>
		public MyHashtable<Cell, ItemList<CellRange>> GetIndex()
		{
			return cellRanges;
		}
	}
}
