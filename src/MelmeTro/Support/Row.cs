/*
 * Keeps one row's cells in a list ordered by column index and writes them out as a row element.
 * GetOrAddCell checks the last cell, then the cell at the sheet-wide CursorColumn held by
 * SheetData, then binary-searches, so lookups walking a row left to right mostly avoid the search;
 * new cells are inserted where the order is kept. AddCell and CellAt work by list position with no
 * order check, so callers of AddCell must add columns in ascending order. A row with no cells, or
 * only blank ones, writes nothing.
 */
namespace MelmeTro.Support
{
	using System.Collections.Generic;

	using MelmeTro.ExcelOps.calc;

	internal sealed class Row : IXmlNode
	{
		private List<Cell> cells = new List<Cell>();
		private Worksheet worksheet;
		internal int RowIndex;
		private XmlElement attributes;

		public Row(Worksheet worksheet, int rowIndex)
		{
			RowIndex = rowIndex;
			this.worksheet = worksheet;
			this.cells = new List<Cell>();
		}

		public Cell GetOrAddCell(int column, bool create)
		{
			Cell cell;
			if (this.cells.Count == 0)
			{
				if (!create)
				{
					return null;
				}

				cell = new Cell(worksheet, RowIndex, (short)column);
				this.cells.Add(cell);
				return cell;
			}

			// The last cell is tested first: an equal column returns it, and a larger column is
			// appended, which keeps the list sorted.
			int high = this.cells.Count - 1;
			cell = this.cells[high];
			if (column == cell.ColumnIndex)
			{
				return cell;
			}

			if (column > cell.ColumnIndex)
			{
				if (!create)
				{
					return null;
				}

				cell = new Cell(worksheet, RowIndex, (short)column);
				this.cells.Add(cell);
				return cell;
			}

			// The cursor points one past the last cell found; a hit moves it on so the next column
			// in order is found without a search. Index high is skipped here because the last cell
			// was already tested.
			if (worksheet.GetRowData().CursorColumn < high)
			{
				cell = this.cells[worksheet.GetRowData().CursorColumn];
				if (cell.ColumnIndex == column)
				{
					worksheet.GetRowData().CursorColumn += 1;
					return cell;
				}
			}

			int low = 0;
			int mid = -1;
			while (low <= high)
			{
				mid = (low + high) / 2;
				cell = this.cells[mid];
				if (cell.ColumnIndex == column)
				{
					worksheet.GetRowData().CursorColumn = mid + 1;
					return cell;
				}

				if (cell.ColumnIndex > column)
				{
					high = mid - 1;
				}
				else
				{
					low = mid + 1;
				}
			}

			if (!create)
			{
				return null;
			}

			// After a failed search mid is the last probed slot. Example: columns [1,4,7], column
			// 5: mid 1 (4<5) sets low 2, mid 2 (7>5) sets high 1; 5 is not above 7, so it is
			// inserted at 2, giving [1,4,5,7].
			if (column > this.cells[mid].ColumnIndex)
			{
				mid += 1;
			}

			cell = new Cell(worksheet, RowIndex, (short)column);
			worksheet.GetRowData().CursorColumn = mid + 1;
			this.cells.Insert(mid, cell);
			return cell;
		}

		public Cell AddCell(int column)
		{
			Cell cell = new Cell(worksheet, RowIndex, (short)column);
			this.cells.Add(cell);
			return cell;
		}

		public Cell CellAt(int index)
		{
			return this.cells[index];
		}

		public bool IsBlank()
		{
			bool blank = true;
			foreach (Cell cell in this.cells)
			{
				if (!cell.IsBlank())
				{
					blank = false;
					break;
				}
			}

			return blank;
		}

		public void RemoveCellAt(int index)
		{
			this.cells.RemoveAt(index);
		}

		public int CellCount()
		{
			return this.cells.Count;
		}

		public void SetAttributes(XmlElement attributes)
		{
			this.attributes = attributes;
		}

		public string ToXml()
		{
			if (this.IsBlank())
			{
				return "";
			}

			XmlBuilder builder = new XmlBuilder("row");
			// The attributes are created once and kept; SetAttribute then overwrites r instead of
			// adding a second one, and r is one-based, so RowIndex 0 writes r="1".
			if (attributes == null)
			{
				attributes = XmlElement.CreateWithAttributes("row");
			}
			attributes.SetAttribute("r", "" + (RowIndex + 1));
			builder.AppendRaw(attributes.ToXml());
			foreach (Cell cell in this.cells)
			{
				builder.AppendRaw(cell.ToXml());
			}
			builder.EndElement();
			return builder.ToString();
		}
	}
}
