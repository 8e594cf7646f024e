/*
 * Describes one rectangular cell range on a worksheet and turns it into a RowSet, with column
 * names, per-column kinds and orientation all decided by the HeaderLocation. With None, the
 * range's first row supplies names and data starts one row below. With Second, names are column
 * letters. With FirstAndSecond and First the data is transposed, and names come from the first
 * column or from R-labels. InitializeRowState reads the range and the row limit, so those setters
 * must be called before it. DetectColumnKinds and GetColumnNames compute their results once and
 * cache them.
 */
using System;
using MelmeTro.ExcelOps.calc;

namespace MelmeTro.Support
{
    internal sealed class SheetRowSource : RowSourceBase
    {
        /// <summary>
        /// -1 means no limit. InitializeRowState replaces -1 with the range's row count, and
        /// AdvanceRow compares this value against a count of rows rather than against a row index.
        /// </summary>
        private int m_lastRow = -1;
        private Worksheet m_sheet;
        private CellRange bounds;
        private HeaderLocation excelQueryHeaders;
        /// <summary>
        /// Stays null until DetectColumnKinds fills it; its length matches the length of the column
        /// names for the same layout.
        /// </summary>
        private CellKind[] m_columnKinds;
        private bool m_recalculate;
        private string m_criteria;
        private string m_name;
        /// <summary>
        /// Set by MarkDirty and never cleared within this class.
        /// </summary>
        internal bool Dirty = false;
        /// <summary>
        /// Read by RowSet.ConvertValue to decide how empty and blank text is returned.
        /// </summary>
        internal EmptyHandling ValueMode;
        /// <summary>
        /// When false, DetectColumnKinds allocates the kinds array but samples no cells, so every
        /// kind stays at its default.
        /// </summary>
        internal bool Enabled = true;
        /// <summary>
        /// Explicit names, matched by position from the range's first column or row; positions past
        /// the end of the array fall back to names derived from the sheet.
        /// </summary>
        private string[] m_headerNames = new string[0];
        /// <summary>
        /// Cache filled by GetColumnNames; NormalizeColumnNames rewrites the same array in place.
        /// </summary>
        private string[] m_columnNames = null;
        private int m_firstRow;
        private int m_rowsRead;
        /// <summary>
        /// The row and column arguments are ignored; any change simply marks the source dirty.
        /// </summary>
        public void MarkDirty(int row, int column)
        {
            Dirty = true;
        }
        public void AdvanceRow(int row)
        {
            // Only rows at or after the range's first row are counted. With a limit of 3, the
            // fourth counted row makes the count exceed the limit, and reading is stopped.
            if (row >= m_firstRow)
            {
                m_rowsRead++;
                if (m_rowsRead > m_lastRow)
                {
                    m_sheet.StopReading();
                }
            }
        }
        public void InitializeRowState()
        {
            // The counters reset on every call. With no range set, m_firstRow stays -1 and
            // m_lastRow keeps whatever value it already had.
            m_firstRow = -1;
            m_rowsRead = 0;
            if (bounds != null)
            {
                m_firstRow = bounds.GetFirstRow();
                if (m_lastRow == -1)
                {
                    m_lastRow = bounds.GetRowCount();
                }
            }
            Worksheet sheet = m_sheet;
            bool trackRowChanges = false;
            // Row tracking is switched on only when all of these hold: the layout is row-oriented
            // (None or Second), a row limit exists, recalculation is off or the workbook option
            // allows tracking during it, and no criteria are set.
            if (excelQueryHeaders == HeaderLocation.None || excelQueryHeaders == HeaderLocation.Second)
            {
                if (m_lastRow != -1)
                {
                    if (!m_recalculate || m_sheet.GetWorkbook().GetOptions().TrackRowsWhenRecalculating)
                    {
                        trackRowChanges = string.IsNullOrEmpty(m_criteria);
                    }
                }
            }
            // The flag is assigned on every call, so a value left by an earlier call is replaced.
            sheet.TrackRowChanges = trackRowChanges;
        }
        public void AttachSheet(Worksheet sheet)
        {
            m_sheet = sheet;
            // Registers this source as the sheet's change listener.
            m_sheet.SetChangeListener(this);
        }
        public Worksheet GetSheet()
        {
            return m_sheet;
        }
        private void DetectColumnKinds()
        {
            int row;
            Row dataRow;
            int col;
            Cell cell;
            int jCol, iRow;
            if (m_columnKinds == null)
            {
                // Row-oriented layouts get one kind per range column, each sampled from the first
                // data row.
                if (excelQueryHeaders == HeaderLocation.Second || excelQueryHeaders == HeaderLocation.None)
                {
                    m_columnKinds = new CellKind[bounds.GetLastColumn() - bounds.GetFirstColumn() + 1];
                    if (!Enabled)
                    {
                        return;
                    }
                    row = bounds.GetFirstRow();
                    // Under None the first row holds the names, so the sample is taken from the
                    // row below it.
                    if (excelQueryHeaders == HeaderLocation.None)
                    {
                        row++;
                    }
                    dataRow = m_sheet.GetRowData().GetOrAddRow(row, false);
                    // If the sample row does not exist, the kinds are left at their defaults.
                    if (dataRow == null)
                    {
                        return;
                    }
                    col = bounds.GetFirstColumn();
                    while (col <= bounds.GetLastColumn())
                    {
                        cell = dataRow.GetOrAddCell(col, false);
                        m_columnKinds[col - bounds.GetFirstColumn()] = DetectCellKind(cell);
                        col++;
                    }
                }
                else
                {
                    // Transposed layouts get one kind per range row, each sampled from the first
                    // data column, which is one column further right under FirstAndSecond.
                    m_columnKinds = new CellKind[bounds.GetLastRow() - bounds.GetFirstRow() + 1];
                    if (!Enabled)
                    {
                        return;
                    }
                    jCol = bounds.GetFirstColumn();
                    if (excelQueryHeaders == HeaderLocation.FirstAndSecond)
                    {
                        jCol++;
                    }
                    for (iRow = bounds.GetFirstRow(); iRow <= bounds.GetLastRow(); iRow++)
                    {
                        dataRow = m_sheet.GetRowData().GetOrAddRow(iRow, false);
                        cell = null;
                        // A missing row passes a null cell, which DetectCellKind classifies as
                        // Str.
                        if (dataRow != null)
                        {
                            cell = dataRow.GetOrAddCell(jCol, false);
                        }
                        m_columnKinds[iRow - bounds.GetFirstRow()] = DetectCellKind(cell);
                    }
                }
            }
        }
        private CellKind DetectCellKind(Cell cell)
        {
            bool date1904;
            CellKind kind;
            // A missing cell, a null value or an empty string is classified as Str.
            if (cell == null || cell.GetValue() == null || cell.GetValue().Equals(""))
            {
                kind = CellKind.Str;
            }
            else
            {
                date1904 = m_sheet.GetWorkbook().GetOptions().IsDate1904();
                // For General cells the tests run as number, then date, then boolean, and the
                // first one that succeeds decides the kind.
                if (cell.GetKind() == CellKind.General)
                {
                    if (CellAddress.TryGetNumber(cell.GetValue(), new double[1], date1904, false, true, false, false, false))
                    {
                        kind = CellKind.Number;
                    }
                    else if (CellAddress.TryGetDate(cell.GetValue(), new DateTime[1], date1904, false))
                    {
                        kind = CellKind.DateTime;
                    }
                    else if (CellAddress.TryGetBoolean(cell.GetValue(), new bool[1], date1904, false, false, false, true))
                    {
                        kind = CellKind.Boolean;
                    }
                    else
                    {
                        kind = CellKind.Str;
                    }
                }
                else
                {
                    // Any cell whose kind is not General keeps its stored kind unchanged.
                    kind = cell.GetKind();
                }
            }
            return kind;
        }
        public RowSet BuildRowSet()
        {
            // Kinds are detected first so that the SetCellKinds call below receives an array.
            this.DetectColumnKinds();
            int rowMin = bounds.GetFirstRow();
            int colMin = bounds.GetFirstColumn();
            int rowMax = bounds.GetLastRow();
            int colMax = bounds.GetLastColumn();
            bool transposed = false;
            // Moves the data start past the names under None and FirstAndSecond, and flags both
            // column-headed layouts as transposed.
            switch (excelQueryHeaders)
            {
                case HeaderLocation.FirstAndSecond:
                    colMin++;
                    transposed = true;
                    break;
                case HeaderLocation.First:
                    transposed = true;
                    break;
                case HeaderLocation.None:
                    rowMin++;
                    break;
                default:
                    break;
            }

            // The outer index counts from rowMin. A missing sheet row leaves a null entry, which
            // RowSet treats as absent.
            object[][] values = new object[rowMax - rowMin + 1][];


            for (int iRow = rowMin; iRow <= rowMax; iRow++)
            {
                Row row;
                row = this.m_sheet.GetRowData().GetOrAddRow(iRow, false);
                if (row == null)
                {
                    continue;
                }
                values[iRow - rowMin] = new object[colMax - colMin + 1];
                for (int jCol = colMin; jCol <= colMax; jCol++)
                {
                    Cell cell;
                    cell = row.GetOrAddCell(jCol, false);
                    if (cell == null)
                    {
                        continue;
                    }
                    // Raw cell values are copied unchanged; conversion happens later in
                    // RowSet.GetRow. A missing cell stays null.
                    values[iRow - rowMin][jCol - colMin] = cell.GetValue();
                }
            }

            RowSet rowSet = new RowSet(this, values);
            rowSet.SetHeaders(this.GetColumnNames());
            rowSet.SetCellKinds(this.m_columnKinds);
            rowSet.IsTransposed = transposed;

            return rowSet;
        }
        public void WriteColumnSchema(MelmeTro.MIRORELContext context)
        {
            this.DetectColumnKinds();
            string[] columnNames = this.GetColumnNames();

            // Output the columnNames and types
            string keyColumnName = "ColumnName";
            string keyDataType = "DataType";

            // The first item pushed describes the Id column; one further item is then pushed for
            // each data column.
            context.SetOutput(keyColumnName, "Id");
            context.SetOutput(keyDataType, "int");
            context.PushItem();

            for (int i = 0; i < columnNames.Length; i++)
            {
                context.SetOutput(keyColumnName, columnNames[i]);

                // Index i lines up with the column names because both arrays are sized from the
                // same dimension for the current layout.
                switch (this.m_columnKinds[i])
                {
                    case MelmeTro.ExcelOps.calc.CellKind.Boolean:
                        context.SetOutput(keyDataType, "bool");
                        break;
                    case MelmeTro.ExcelOps.calc.CellKind.Number:
                        context.SetOutput(keyDataType, "double");
                        break;
                    case MelmeTro.ExcelOps.calc.CellKind.DateTime:
                        context.SetOutput(keyDataType, "datetime");
                        break;
                    default:
                        context.SetOutput(keyDataType, "string");
                        break;
                }
                context.PushItem();
            }
        }
        public string[] GetColumnNames()
        {
            // The cached array was already normalized in place on the first call, so it is
            // returned as it is.
            if (m_columnNames != null)
            {
                return m_columnNames;
            }

            int rowMin = bounds.GetFirstRow();
            int colMin = bounds.GetFirstColumn();
            int rowMax = bounds.GetLastRow();
            int colMax = bounds.GetLastColumn();

            switch (excelQueryHeaders)
            {
                case HeaderLocation.Second:
                case HeaderLocation.None:
                    if (excelQueryHeaders == HeaderLocation.None)
                    {
                        m_columnNames = new string[colMax - colMin + 1];
                        Row firstRow = this.m_sheet.GetRowData().GetOrAddRow(rowMin, false);
                        for (int iCol = colMin; iCol <= colMax; ++iCol)
                        {
                            int colIndex = iCol - colMin;
                            // Names are chosen in order: an explicit header name, then the first
                            // row's text if it is not empty, then the column letters from
                            // CellAddress.ToColumnLetters.
                            if (colIndex >= m_headerNames.Length)
                            {
                                Cell firstRowCell = firstRow == null ? null : firstRow.GetOrAddCell(iCol, false);

                                if (firstRowCell != null && !NameValidator.IsNullOrEmpty(firstRowCell.GetText()))
                                {
                                    m_columnNames[colIndex] = firstRowCell.GetText();
                                }
                                else
                                {
                                    m_columnNames[colIndex] = CellAddress.ToColumnLetters(iCol);
                                }
                            }
                            else
                            {
                                m_columnNames[colIndex] = m_headerNames[colIndex];
                            }
                        }
                    }
                    // Under Second nothing above assigned names, so every column is named by its
                    // letters.
                    if (m_columnNames == null)
                    {
                        m_columnNames = new string[colMax - colMin + 1];
                        for (int iCol = colMin; iCol <= colMax; ++iCol)
                        {
                            m_columnNames[iCol - colMin] = CellAddress.ToColumnLetters(iCol);
                        }
                    }
                    break;
                case HeaderLocation.FirstAndSecond:
                case HeaderLocation.First:
                    // Transposed names are chosen in order: an explicit header name, then the
                    // first column's text, then "R" with the 1-based row number.
                    if (excelQueryHeaders == HeaderLocation.FirstAndSecond)
                    {
                        m_columnNames = new string[rowMax - rowMin + 1];
                        for (int iRow = rowMin; iRow <= rowMax; ++iRow)
                        {
                            int rowIndex = iRow - rowMin;
                            if (rowIndex < m_headerNames.Length)
                            {
                                m_columnNames[rowIndex] = m_headerNames[rowIndex];
                                continue;
                            }
                            Row row = this.m_sheet.GetRowData().GetOrAddRow(iRow, false);
                            string proposedCellValue = null;
                            if (row != null)
                            {
                                Cell cell = row.GetOrAddCell(colMin, false);
                                if (cell != null)
                                {
                                    string cellValue = cell.GetText();
                                    if (!string.IsNullOrEmpty(cellValue))
                                    {
                                        proposedCellValue = cellValue;
                                    }
                                }
                            }

                            if (proposedCellValue == null)
                            {
                                // The row index is 0-based, so iRow 0 gives "R1".
                                proposedCellValue = "R" + (iRow + 1);
                            }

                            m_columnNames[rowIndex] = proposedCellValue;
                        }
                    }
                    // Under First nothing above assigned names, so every entry gets its R-label.
                    if (m_columnNames == null)
                    {
                        m_columnNames = new string[rowMax - rowMin + 1];
                        for (int iRow = rowMin; iRow <= rowMax; ++iRow)
                        {
                            m_columnNames[iRow - rowMin] = "R" + (iRow + 1);
                        }
                    }
                    break;
                default:
                    break;
            }

            return NormalizeColumnNames(m_columnNames);
        }
        private static string[] NormalizeColumnNames(string[] headerString)
        {
            // "Id" is placed in front so that ColumnNameNormalizer.MakeUnique sees it along with
            // the names. The results are then copied back into the same array, which is the cached
            // m_columnNames.
            string[] colNames = new string[headerString.Length + 1];
            colNames[0] = "Id";
            Array.Copy(headerString, 0, colNames, 1, headerString.Length);
            colNames = ColumnNameNormalizer.MakeUnique(colNames);
            Array.Copy(colNames, 1, headerString, 0, headerString.Length);
            return headerString;
        }
        public void SetRange(CellRange bounds)
        {
            this.bounds = bounds;
        }
        public CellRange GetRange()
        {
            return bounds;
        }
        public void SetRangeKind(HeaderLocation excelQueryHeaders)
        {
            this.excelQueryHeaders = excelQueryHeaders;
        }
        public HeaderLocation GetRangeKind()
        {
            return excelQueryHeaders;
        }
        public int GetLastRow()
        {
            return m_lastRow;
        }
        public void SetLastRow(int lastRow)
        {
            this.m_lastRow = lastRow;
        }
        public void SetRecalculate(bool recalculate)
        {
            this.m_recalculate = recalculate;
        }
        public void SetCriteria(string criteria)
        {
            this.m_criteria = criteria;
        }
        public void SetHeaderNames(string[] headerNames)
        {
            this.m_headerNames = headerNames;
        }
        public string GetName()
        {
            return m_name;
        }
        public void SetName(string name)
        {
            this.m_name = name;
        }
        public bool HasName()
        {
            return m_name != null && m_name.Length > 0;
        }
    }
}
