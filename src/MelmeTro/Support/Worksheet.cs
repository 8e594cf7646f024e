/*
 * Models one worksheet: reads its XML, holds its cells and writes it back. ParseSheetXml pushes
 * tokens from an XmlPullReader into the EXMLp parser, which calls o at element starts, n at
 * element ends and PZ for character data: o sets the current row and cell and opens text capture
 * for v and f, PZ fills textBuffer while capture is open, and n turns the captured text into the
 * cell's typed value or formula. Cells live in SheetData; listed parts are kept as XmlElement text
 * in read order. ToXml writes that order back, rebuilding sheetData and dimension, and row or
 * column edits go to the workbook's sheet structure.
 */
namespace MelmeTro.Support
{
	using System;
	using System.Security.Permissions;
	using System.Text;

	using MelmeTro.ExcelOps.calc;

	internal sealed class Worksheet : nsoftware.IPWorks.IEXMLpEvents, IWorksheet, IXmlNode
	{
		/// <summary>
		/// Maps the t attribute of a c element to a cell kind; with no t the cell's kind is left as
		/// it was.
		/// </summary>
		private static LookupMap<string, CellKind> cellKinds;
		/// <summary>
		/// Zero-based limits: 1048575 and 16383 allow 1048576 rows and 16384 columns.
		/// </summary>
		public static int MaxRowIndex = 1048575;
		public static int MaxColumnIndex = 16383;
		private SheetData sheetData;
		private Workbook workbook;
		private string name;
		private int styleIndex;
		private nsoftware.IPWorks.EXMLp parser = null;
		/// <summary>
		/// Top-level parts in the order they were read; ToXml writes them back in this order.
		/// </summary>
		private ItemList<XmlElement> elements = new ItemList<XmlElement>();
		private Cell currentCell = null;
		private Row currentRow = null;
		private RowSourceBase changeListener;
		private StringAccumulator textBuffer = new StringAccumulator();
		/// <summary>
		/// Shared formula masters keyed by their si value, so later cells of the same group can
		/// reuse them.
		/// </summary>
		private MyHashtable<int, SharedFormula> sharedFormulas = new MyHashtable<int, SharedFormula>();
		private XmlPullReader reader;
		internal bool IsLoaded = true;
		public bool TrackRowChanges = false;
		private string relationshipId;
		/// <summary>
		/// Set while inside a v or f element; PZ appends text only then.
		/// </summary>
		private bool collectingText;
		/// <summary>
		/// -1 unless the current f is a shared formula with an si value.
		/// </summary>
		private int sharedFormulaIndex;
		public CellRange Dimension;
		static Worksheet()
		{
			cellKinds = new LookupMap<string, CellKind>();
			cellKinds.Put("b", CellKind.Boolean);
			cellKinds.Put("d", CellKind.DateTime);
			cellKinds.Put("e", CellKind.Error);
			cellKinds.Put("inlineStr", CellKind.InlineString);
			cellKinds.Put("n", CellKind.Number);
			cellKinds.Put("s", CellKind.SharedString);
			cellKinds.Put("str", CellKind.Str);
		}

		public Worksheet(Workbook workbook)
		{
			sheetData = new SheetData(this);
			this.workbook = workbook;
			parser = new nsoftware.IPWorks.EXMLp((nsoftware.IPWorks.IEXMLpEvents)this);
			parser.fe("CacheContent=false");
			parser.fY(false);
		}

		public void SetCellValue(int row, int column, object value)
		{
			// The position is checked before any row or cell is created, so a bad index leaves the
			// sheet unchanged.
			bool valid = CellAddress.IsValidCell(row, column);
			if (!valid)
			{
				throw new WorksheetException(ErrorCode.General, "Index out of range.");
			}

			Cell cell = sheetData.GetOrAddCell(row, column, true);
			cell.SetValue(value, true);
		}

		public void SetCellValueByRef(string reference, object value)
		{
			// One-element arrays carry the parsed row and column back from ParseReference.
			int[] row = new int[1];
			int[] column = new int[1];
			CellAddress.ParseReference(reference, row, column);
			this.SetCellValue(row[0], column[0], value);
		}

		public void SetCellFormula(int row, int column, string formula)
		{
			// Only surrounding whitespace is trimmed; a null formula is passed on unchanged.
			if (formula != null)
			{
				formula = formula.Trim();
			}

			Cell cell = sheetData.GetOrAddCell(row, column, true);
			cell.SetFormula(formula, true);
		}

		public void SetCellFormulaByRef(string reference, string formula)
		{
			int[] row = new int[1];
			int[] column = new int[1];
			CellAddress.ParseReference(reference, row, column);
			this.SetCellFormula(row[0], column[0], formula);
		}

		public void DeleteColumns(int firstColumn, int count)
		{
			workbook.GetSheetStructure().DeleteColumns(this, firstColumn, count);
		}

		public void InsertColumns(int firstColumn, int count)
		{
			workbook.GetSheetStructure().InsertColumns(this, firstColumn, count);
		}

		public void InsertRows(int firstRow, int count)
		{
			workbook.GetSheetStructure().InsertRows(this, firstRow, count);
		}

		public void DeleteRows(int firstRow, int count)
		{
			workbook.GetSheetStructure().DeleteRows(this, firstRow, count);
		}

		public string GetName()
		{
			return name;
		}

		public void SetName(string name)
		{
			bool empty = string.IsNullOrEmpty(name);
			if (empty)
			{
				throw new WorksheetException(ErrorCode.InvalidName, "The name cannot be null or empty.");
			}

			this.name = name;
		}

		public Workbook GetWorkbook()
		{
			return workbook;
		}

		public void ParseSheetXml(string xml)
		{
			// IsLoaded is false while reading and is restored only if parsing completes; an
			// exception leaves it false.
			IsLoaded = false;
			// The reader is kept in a field because the callbacks take its text and StopReading
			// stops it, so StopReading needs a parse to have started.
			reader = new XmlPullReader(xml);
			while (reader.HasMore())
			{
				parser.fZ(reader.NextToken());
			}
			IsLoaded = true;
		}

		public string ToXml()
		{
			XmlBuilder builder = new XmlBuilder("worksheet");
			using (ItemEnumerator<XmlElement> enumerator = elements.GetItemEnumerator())
			{
				XmlElement element;
				while (enumerator.MoveNext())
				{
					element = enumerator.get_Current();
					// The sheetData placeholder captured while reading is replaced by the rows
					// held now, so edits appear in the output.
					if (element.Tag.Equals("sheetData"))
					{
						builder.StartElement("sheetData");
						builder.AppendRaw(sheetData.ToXml());
						builder.EndElement();
						continue;
					}

					if (element.Tag.Equals("dimension"))
					{
						// The range is recomputed from non-blank cells each time and stored back
						// in Dimension. Example: non-blank cells only in rows 2 to 5 and columns 1
						// to 3 give a range from row 2, column 1 to row 5, column 3. A dimension
						// is written only if one was read, since only then is it in elements.
						Dimension = new CellRange(this, this.GetMinRow(), this.GetMinColumn(), this.GetMaxRow(), this.GetMaxColumn());
						builder.StartElement("dimension");
						builder.AddAttribute("ref", Dimension.ToString());
						builder.EndEmptyElement();
						continue;
					}

					builder.AppendRaw(element.ToXml());
				}
			}

			builder.EndElement();
			return builder.ToString();
		}

		public void SaveWorkbook()
		{
			workbook.SaveFile(name);
		}

		internal void SetChangeListener(RowSourceBase listener)
		{
			changeListener = listener;
		}

		/// <summary>
		/// Creates the cell when it is missing, so every reference read from the file gets a cell.
		/// </summary>
		internal Cell GetCell(string reference)
		{
			int[] row = new int[1];
			int[] column = new int[1];
			CellAddress.ParseReference(reference, row, column);
			return sheetData.GetOrAddCell(row[0], column[0], true);
		}

		internal SheetData GetRowData()
		{
			return sheetData;
		}

		internal void StopReading()
		{
			reader.Stop();
		}

		/// <summary>
		/// Without a listener the change is not reported anywhere.
		/// </summary>
		internal void NotifyChanged(int row, int column)
		{
			if (changeListener != null)
			{
				changeListener.MarkDirty(row, column);
			}
		}

		internal int GetStyleIndex()
		{
			return this.styleIndex;
		}

		internal void SetStyleIndex(int index)
		{
			this.styleIndex = index;
		}

		internal void SetRelationshipId(string id)
		{
			relationshipId = id;
		}

		internal string GetRelationshipId()
		{
			return relationshipId;
		}

		public int GetMinColumn()
		{
			// -1 when no cell is non-blank; the minColumn < 0 test takes the first non-blank
			// column as the starting value.
			int minColumn = -1;
			for (int i = 0; i < sheetData.RowCount(); i++)
			{
				Row row = sheetData.GetRow(i);
				for (int j = 0; j < row.CellCount(); j++)
				{
					Cell cell = row.CellAt(j);
					if (cell.IsBlank())
					{
						continue;
					}

					if (cell.ColumnIndex < minColumn || minColumn < 0)
					{
						minColumn = cell.ColumnIndex;
					}
				}
			}

			return minColumn;
		}

		public int GetMaxColumn()
		{
			int maxColumn = -1;
			for (int i = 0; i < sheetData.RowCount(); i++)
			{
				Row row = sheetData.GetRow(i);
				for (int j = 0; j < row.CellCount(); j++)
				{
					Cell cell = row.CellAt(j);
					if (cell.IsBlank())
					{
						continue;
					}

					if (cell.ColumnIndex > maxColumn)
					{
						maxColumn = cell.ColumnIndex;
					}
				}
			}

			return maxColumn;
		}

		public int GetMinRow()
		{
			// Rows are ordered by RowIndex, so the first non-blank row from the start holds the
			// smallest index; -1 if every row is blank.
			int minRow = -1;
			for (int i = 0; i < sheetData.RowCount(); i++)
			{
				Row row = sheetData.GetRow(i);
				if (row.IsBlank())
				{
					continue;
				}

				minRow = row.RowIndex;
				break;
			}

			return minRow;
		}

		public int GetMaxRow()
		{
			int maxRow = -1;
			// Scans from the end, so the first non-blank row found holds the largest index.
			for (int i = sheetData.RowCount() - 1; i >= 0; i--)
			{
				Row row = sheetData.GetRow(i);
				if (row.IsBlank())
				{
					continue;
				}

				maxRow = row.RowIndex;
				break;
			}

			return maxRow;
		}

		public void PZ(byte[] text)
		{
			// Each chunk is decoded as UTF-8 and kept only while a v or f is open.
			if (collectingText)
			{
				textBuffer.Append(Encoding.UTF8.GetString(text));
			}
		}

		public void Ml(string text)
		{

		}

		public void MP(string text)
		{

		}

		public void Ps(int code, string description)
		{

		}

		public void Pc(string text, string[] values)
		{

		}

		public void MM(string text)
		{

		}

		public void Mf(string text)
		{

		}

		public void MB(string text)
		{

		}

		public void PA(string first, string second)
		{

		}

		/// <summary>
		/// At the end of c, v, f, row and sheetData the reader's TakeText result is discarded; at
		/// the end of a listed part element it becomes that element's stored text.
		/// </summary>
		public void n(string ns, string element, string qName, bool isEmpty)
		{
			if (element.Equals("c"))
			{
				reader.TakeText();
				return ;
			}

			if (element.Equals("v"))
			{
				// Capture stops here, and the text is read according to the cell's kind as set
				// from its t attribute.
				collectingText = false;
				string text = textBuffer.ToText();
				switch (currentCell.GetKind())
				{
					case CellKind.Boolean:
						// Only the exact text "1" gives true.
						currentCell.SetValue("1".Equals(text), false);
						break;
					case CellKind.Error:
						break;
					case CellKind.InlineString:
						currentCell.SetValue(text, false);
						break;
					case CellKind.SharedString:
						// The text is an index into the workbook's shared strings; the index is
						// kept as raw text and the looked-up string becomes the value. Non-numeric
						// text makes int.Parse throw out of the parse.
						int stringIndex = int.Parse(text);
						currentCell.SetRawText(text);
						currentCell.SetValue(workbook.GetSharedString(stringIndex), false);
						break;
					case CellKind.Str:
					default:
						// Str and every kind without its own case land here. A negative style
						// index means no format is looked up.
						int formatIndex = currentCell.GetStyle();
						CellKind kind = currentCell.GetKind();
						bool isDate = kind == CellKind.DateTime;
						bool isNumber = kind == CellKind.Number || kind == CellKind.General;
						CellFormat format = null;
						if (formatIndex > -1)
						{
							format = workbook.GetStyles().GetCellFormat(formatIndex);
						}

						// A cell counts as a date if its kind says so or its style's number format
						// is a date format; numeric text is then read as a serial number using the
						// workbook's 1904 setting, other text as a date string.
						isDate = isDate || (format != null && format.HasNumberFormat && format.NumberFormat != null && format.NumberFormat.IsDateFormat());
						bool converted = false;
						if (isDate)
						{
							System.DateTime[] date = new System.DateTime[1];
							if (CellAddress.IsNumericText(text))
							{
								double[] number = new double[1];
								CellAddress.TryGetNumber(text, number, workbook.GetOptions().IsDate1904(), false, true, false, false, false);
								converted = CellAddress.TryGetDateFromSerial(number[0], date, workbook.GetOptions().IsDate1904(), false);
							}
							else
							{
								converted = CellAddress.TryGetDate(text, date, workbook.GetOptions().IsDate1904(), false);
							}

							if (converted)
							{
								currentCell.SetValue(date[0], false);
								currentCell.SetRawText(text);
								currentCell.ParsedAsDate = true;
							}
						}
						else
						{
							// Without a date, the text is read as a number when the kind is Number
							// or General or the style has any number format. Example: a str cell
							// "12" whose style has a number format becomes the number 12 with
							// ParsedAsNumber set.
							if (isNumber || (format != null && format.HasNumberFormat))
							{
								double[] number = new double[1];
								converted = CellAddress.TryGetNumber(text, number, workbook.GetOptions().IsDate1904(), false, true, false, false, false);
								if (converted)
								{
									currentCell.SetValue(number[0], false);
									currentCell.SetRawText(text);
									currentCell.ParsedAsNumber = true;
								}
							}
						}

						// Text that neither conversion accepts is stored as plain text.
						if (!converted)
						{
							currentCell.SetValue(text, false);
						}

						break;
				}

				reader.TakeText();
				return ;
			}
			else if (element.Equals("is"))
			{
				currentCell.SetRawText(reader.TakeText());
				return ;
			}

			if (element.Equals("f"))
			{
				// An f element with text sets the cell's formula; failures are ignored and the
				// cell keeps what it had.
				string formula = textBuffer.ToText();
				if (formula.Length > 0)
				{
					try
					{
						currentCell.SetFormulaText(formula);
					}
					catch (Exception)
					{
					}
				}

				// In a shared group the f with text is stored as the master under its si; an empty
				// f reuses the stored master, and an si with no stored master is skipped.
				if (this.sharedFormulaIndex > -1)
				{
					if (formula.Length > 0)
					{
						try
						{
							SharedFormula sharedFormula = currentCell.ToSharedFormula();
							sharedFormulas.Put(this.sharedFormulaIndex, sharedFormula);
						}
						catch (Exception)
						{
						}
					}
					else
					{
						SharedFormula sharedFormula = sharedFormulas.Get(this.sharedFormulaIndex);
						if (sharedFormula != null)
						{
							try
							{
								currentCell.ApplySharedFormula(sharedFormula);
							}
							catch (Exception)
							{
							}
						}
					}
				}

				reader.TakeText();
				return ;
			}
			else if (element.Equals("row"))
			{
				reader.TakeText();
				// When row tracking is on, the listener is told which row has just been completed.
				if (TrackRowChanges && changeListener != null)
				{
					changeListener.AdvanceRow(currentRow.RowIndex);
				}

				return ;
			}

			if (element.Equals("sheetData"))
			{
				reader.TakeText();
				return ;
			}

			// Only these part elements are kept; any other top-level element is not stored and so
			// is not written back by ToXml.
			if (element.Equals("autoFilter") || element.Equals("dimension") || element.Equals("cellWatches") || element.Equals("colBreaks") || element.Equals("cols") || element.Equals("conditionalFormatting") || element.Equals("controls") || element.Equals("customProperties") || element.Equals("customSheetViews") || element.Equals("dataConsolidate") || element.Equals("dataValidations") || element.Equals("drawing") || element.Equals("drawingHF") || element.Equals("headerFooter") || element.Equals("hyperlinks") || element.Equals("ignoredErrors") || element.Equals("legacyDrawing") || element.Equals("legacyDrawingHF") || element.Equals("mergeCells") || element.Equals("oleObjects") || element.Equals("pageMargins") || element.Equals("pageSetup") || element.Equals("phoneticPr") || element.Equals("picture") || element.Equals("printOptions") || element.Equals("protectedRanges") || element.Equals("rowBreaks") || element.Equals("scenarios") || element.Equals("sheetCalcPr") || element.Equals("sheetFormatPr") || element.Equals("sheetPr") || element.Equals("sheetProtection") || element.Equals("sheetViews") || element.Equals("sortState") || element.Equals("tableParts") || element.Equals("webPublishItems"))
			{
				elements.Add(XmlElement.CreateWithText(element, reader.TakeText()));
			}
		}

		public void o(string ns, string element, string qName, bool isEmpty)
		{
			if (element.Equals("c"))
			{
				string reference = parser.fT("r");
				string type = parser.fT("t");
				string style = parser.fT("s");
				try
				{
					// An empty t or s value leaves the cell's kind or style as it was; an
					// unparsable style sends the cell to the catch below.
					currentCell = this.GetCell(reference);
					if (type.Length > 0)
					{
						currentCell.SetKind(Worksheet.cellKinds.Get(type));
					}

					if (style.Length > 0)
					{
						currentCell.SetStyle(int.Parse(style));
					}

					// All c attributes are copied so the cell can write them back.
					XmlElement attributes = XmlElement.CreateWithAttributes("c");
					attributes.ReadAttributes(parser);
					currentCell.SetAttributes(attributes);
				}
				catch (Exception)
				{
					// Its value and formula go to a cell outside the sheet, not to the cell before it.
					currentCell = new Cell(this, -1, 0);
				}
			}
			else if (element.Equals("v"))
			{
				collectingText = true;
				// Clearing the buffer keeps text from the previous v or f out of this one.
				textBuffer.SetLength(0);
			}
			else if (element.Equals("f"))
			{
				collectingText = true;
				textBuffer.SetLength(0);
				string type = parser.fT("t");
				string sharedIndex = parser.fT("si");
				// Reset first so a plain f does not reuse the previous shared index; only
				// t="shared" with a non-empty si sets it.
				this.sharedFormulaIndex = -1;
				if (type.Equals("shared") && sharedIndex.Length > 0)
				{
					this.sharedFormulaIndex = int.Parse(sharedIndex);
				}
			}
			else if (element.Equals("worksheet"))
			{
				// worksheet and sheetData are recorded at their start, while parts are recorded at
				// their end, so each keeps its place among them; the sheetData entry is only a
				// placeholder for ToXml.
				elements.Add(XmlElement.CreateWithText("worksheet", reader.TakeText()));
			}
			else if (element.Equals("sheetData"))
			{
				elements.Add(XmlElement.CreateWithText("sheetData", reader.TakeText()));
			}
			else if (element.Equals("dimension"))
			{
				try
				{
					// A ref that fails to parse leaves Dimension as it was.
					Dimension = new CellRange(this, parser.fT("ref"));
				}
				catch (Exception)
				{
				}
			}
			else if (element.Equals("row"))
			{
				// r is one-based, so r="1" gives row 0; a non-numeric r throws out of the parse.
				int rowIndex = int.Parse(parser.fT("r")) - 1;
				currentRow = sheetData.GetOrAddRow(rowIndex, true);
				XmlElement attributes = XmlElement.CreateWithAttributes("row");
				attributes.ReadAttributes(parser);
				currentRow.SetAttributes(attributes);
			}
		}

		public void PY(string first, string second)
		{

		}
	}
}
