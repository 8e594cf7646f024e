using System;
using MelmeTro.ExcelOps.calc;

namespace MelmeTro.Support
{
    internal sealed class SheetRowSource : RowSourceBase
    {
        private int m_lastRow = -1;
        private Worksheet m_table;
        private CellRange bounds;
        private HeaderLocation excelQueryHeaders;
        private CellKind[] m_columnKinds;
        private bool m_hasHeaderRow;
        private string m_criteria;
        private string m_name;
        internal bool Dirty = false;
        internal EmptyHandling ValueMode;
        internal bool Enabled = true;
        private string[] m_headerNames = new string[0];
        private string[] m_columnNames = null;
        private int m_firstRow;
        private int m_rowsRead;
        public void MarkDirty(int row, int column)
        {
            Dirty = true;
        }
        public void AdvanceRow(int row)
        {
            if (row >= m_firstRow)
            {
                m_rowsRead++;
                if (m_rowsRead > m_lastRow)
                {
                    m_table.ResetReader();
                }
            }
        }
        public void InitializeRowState()
        {
            m_firstRow = -1;
            m_rowsRead = 0;
            if (bounds != null)
            {
                m_firstRow = bounds.Pe();
                if (m_lastRow == -1)
                {
                    m_lastRow = bounds.MM();
                }
            }
            Worksheet m_tableRef = m_table;
            bool trackRowChanges = false;
            if (excelQueryHeaders == HeaderLocation.None || excelQueryHeaders == HeaderLocation.Second)
            {
                if (m_lastRow != -1)
                {
                    if (!m_hasHeaderRow || m_table.GetWorkbook().Mi().B)
                    {
                        trackRowChanges = string.IsNullOrEmpty(m_criteria);
                    }
                }
            }
            m_tableRef.TrackRowChanges = trackRowChanges;
        }
        public void AttachWorkbook(Worksheet table)
        {
            m_table = table;
            m_table.SetChangeListener(this);
        }
        public Worksheet GetWorkbook()
        {
            Worksheet m_tableRef = m_table;
            return m_tableRef;
        }
        private void DetectColumnKinds()
        {
            int row;
            Row q;
            int col;
            Cell c;
            int jCol, iCol;
            if (m_columnKinds == null)
            {
                if (excelQueryHeaders == HeaderLocation.Second || excelQueryHeaders == HeaderLocation.None)
                {
                    m_columnKinds = new CellKind[bounds.MP() - bounds.PZ() + 1];
                    if (!Enabled)
                    {
                        return;
                    }
                    row = bounds.Pe();
                    if (excelQueryHeaders == HeaderLocation.None)
                    {
                        row++;
                    }
                    q = m_table.GetRowData().GetOrAddRow(row, false);
                    if (q == null)
                    {
                        return;
                    }
                    col = bounds.PZ();
                    while (col <= bounds.MP())
                    {
                        c = q.GetOrAddCell(col, false);
                        m_columnKinds[col - bounds.PZ()] = DetectCellKind(c);
                        col++;
                    }
                }
                else
                {
                    m_columnKinds = new CellKind[bounds.Ml() - bounds.Pe() + 1];
                    if (!Enabled)
                    {
                        return;
                    }
                    jCol = bounds.PZ();
                    if (excelQueryHeaders == HeaderLocation.FirstAndSecond)
                    {
                        jCol++;
                    }
                    for (iCol = bounds.Pe(); iCol <= bounds.Ml(); iCol++)
                    {
                        q = m_table.GetRowData().GetOrAddRow(iCol, false);
                        c = null;
                        if (q != null)
                        {
                            c = q.GetOrAddCell(jCol, false);
                        }
                        m_columnKinds[iCol - bounds.Pe()] = DetectCellKind(c);
                    }
                }
            }
        }
        private CellKind DetectCellKind(Cell cell)
        {
            bool allowNumericAccuracyLoss;
            CellKind kind;
            if (cell == null || cell.PZ() == null || cell.PZ().Equals(""))
            {
                kind = CellKind.Str;
            }
            else
            {
                allowNumericAccuracyLoss = m_table.GetWorkbook().Mi().Mn();
                if (cell.MH() == CellKind.General)
                {
                    if (CellAddress.l(cell.PZ(), new double[1], allowNumericAccuracyLoss, false, true, false, false, false))
                    {
                        kind = CellKind.Number;
                    }
                    else if (CellAddress.x(cell.PZ(), new DateTime[1], allowNumericAccuracyLoss, false))
                    {
                        kind = CellKind.DateTime;
                    }
                    else if (CellAddress.l(cell.PZ(), new bool[1], allowNumericAccuracyLoss, false, false, false, true))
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
                    kind = cell.MH();
                }
            }
            return kind;
        }
        public RowSet BuildRowSet()
        {
            this.DetectColumnKinds();
            int rowMin = bounds.Pe();
            int colMin = bounds.PZ();
            int rowMax = bounds.Ml();
            int colMax = bounds.MP();
            bool autoDiscoverType = false;
            switch (excelQueryHeaders)
            {
                case HeaderLocation.FirstAndSecond:
                    colMin++;
                    autoDiscoverType = true;
                    break;
                case HeaderLocation.First:
                    autoDiscoverType = true;
                    break;
                case HeaderLocation.None:
                    rowMin++;
                    break;
                default:
                    break;
            }

            object[][] values = new object[rowMax - rowMin + 1][];


            for (int iRow = rowMin; iRow <= rowMax; iRow++)
            {
                Row row;
                row = this.m_table.GetRowData().GetOrAddRow(iRow, false);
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
                    values[iRow - rowMin][jCol - colMin] = cell.PZ();
                }
            }

            RowSet dataReader = new RowSet(this, values);
            dataReader.SetHeaders(this.GetColumnNames());
            dataReader.SetCellKinds(this.m_columnKinds);
            dataReader.IsTransposed = autoDiscoverType;

            return dataReader;
        }
        public void WriteColumnSchema(MelmeTro.MIRORELContext item)
        {
            this.DetectColumnKinds();
            string[] columnNames = this.GetColumnNames();

            // Output the columnNames and types
            string keyColumnName = "ColumnName";
            string keyDataType = "DataType";

            item.SetOutput(keyColumnName, "Id");
            item.SetOutput(keyDataType, "int");
            item.PushItem();

            for (int i = 0; i < columnNames.Length; i++)
            {
                item.SetOutput(keyColumnName, columnNames[i]);

                switch (this.m_columnKinds[i])
                {
                    case MelmeTro.ExcelOps.calc.CellKind.Boolean:
                        item.SetOutput(keyDataType, "bool");
                        break;
                    case MelmeTro.ExcelOps.calc.CellKind.Number:
                        item.SetOutput(keyDataType, "double");
                        break;
                    case MelmeTro.ExcelOps.calc.CellKind.DateTime:
                        item.SetOutput(keyDataType, "datetime");
                        break;
                    default:
                        item.SetOutput(keyDataType, "string");
                        break;
                }
                item.PushItem();
            }
        }
        public string[] GetColumnNames()
        {
            if (m_columnNames != null)
            {
                return m_columnNames;
            }

            int rowMin = bounds.Pe();
            int colMin = bounds.PZ();
            int rowMax = bounds.Ml();
            int colMax = bounds.MP();

            switch (excelQueryHeaders)
            {
                case HeaderLocation.Second:
                case HeaderLocation.None:
                    if (excelQueryHeaders == HeaderLocation.None)
                    {
                        m_columnNames = new string[colMax - colMin + 1];
                        Row firstRow = this.m_table.GetRowData().GetOrAddRow(rowMin, false);
                        for (int iCol = colMin; iCol <= colMax; ++iCol)
                        {
                            int colIndex = iCol - colMin;
                            if (colIndex >= m_headerNames.Length)
                            {
                                Cell firstRowCell = firstRow == null ? null : firstRow.GetOrAddCell(iCol, false);

                                if (firstRowCell != null && !NameValidator.IsNullOrEmpty(firstRowCell.Ml()))
                                {
                                    m_columnNames[colIndex] = firstRowCell.Ml();
                                }
                                else
                                {
                                    m_columnNames[colIndex] = CellAddress.MB(iCol);
                                }
                            }
                            else
                            {
                                m_columnNames[colIndex] = m_headerNames[colIndex];
                            }
                        }
                    }
                    if (m_columnNames == null)
                    {
                        m_columnNames = new string[colMax - colMin + 1];
                        for (int iCol = colMin; iCol <= colMax; ++iCol)
                        {
                            m_columnNames[iCol - colMin] = CellAddress.MB(iCol);
                        }
                    }
                    break;
                case HeaderLocation.FirstAndSecond:
                case HeaderLocation.First:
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
                            Row row = this.m_table.GetRowData().GetOrAddRow(iRow, false);
                            string proposedCellValue = null;
                            if (row != null)
                            {
                                Cell cell = row.GetOrAddCell(colMin, false);
                                if (cell != null)
                                {
                                    string cellValue = cell.Ml();
                                    if (!string.IsNullOrEmpty(cellValue))
                                    {
                                        proposedCellValue = cellValue;
                                    }
                                }
                            }

                            if (proposedCellValue == null)
                            {
                                proposedCellValue = "R" + (iRow + 1);
                            }

                            m_columnNames[rowIndex] = proposedCellValue;
                        }
                    }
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
            string[] colNames = new string[headerString.Length + 1];
            colNames[0] = "Id";
            Array.Copy(headerString, 0, colNames, 1, headerString.Length);
            colNames = ColumnNameNormalizer.PY(colNames);
            Array.Copy(colNames, 1, headerString, 0, headerString.Length);
            return headerString;
        }
        public void SetRange(CellRange bounds)
        {
            this.bounds = bounds;
        }
        public CellRange GetRange()
        {
            CellRange boundsRef = bounds;
            return boundsRef;
        }
        public void SetRangeKind(HeaderLocation excelQueryHeaders)
        {
            this.excelQueryHeaders = excelQueryHeaders;
        }
        public HeaderLocation GetRangeKind()
        {
            HeaderLocation excelQueryHeadersRef = excelQueryHeaders;
            return excelQueryHeadersRef;
        }
        public int GetLastRow()
        {
            int lastRowRef = m_lastRow;
            return lastRowRef;
        }
        public void SetLastRow(int lastRow)
        {
            this.m_lastRow = lastRow;
        }
        public void SetHasHeaderRow(bool hasHeaderRow)
        {
            this.m_hasHeaderRow = hasHeaderRow;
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
            string nameRef = m_name;
            return nameRef;
        }
        public void SetName(string name)
        {
            this.m_name = name;
        }
        public bool HasName()
        {
            bool hasName = m_name != null && m_name.Length > 0;
            return hasName;
        }
    }
}
