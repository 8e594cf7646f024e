/*
 * Holds the raw cell values gathered by SheetRowSource and returns them one logical row at a time.
 * Each value is converted to its column's detected kind, and a sheet row number is prefixed.
 * Headers and kinds carry an extra leading entry for that number column, so data column j is found
 * at index j+1. When IsTransposed is set, each inner array is a sheet row and a logical row is a
 * single position read across all of them. A failed conversion demotes the column's kind to Str in
 * the shared array, which then applies to every later row.
 */
using System;
using MelmeTro.ExcelOps.calc;

namespace MelmeTro.Support
{
    internal sealed class RowSet
    {
        /// <summary>
        /// The inner arrays are indexed from the range's first row; an entry is null where the
        /// sheet had no such row.
        /// </summary>
        private object[][] m_values;
        private string[] m_columnNames;
        private MelmeTro.ExcelOps.calc.CellKind[] m_typeCodes;
        internal SheetRowSource Source;
        /// <summary>
        /// Set by SheetRowSource.BuildRowSet for header locations that place field names down a
        /// column.
        /// </summary>
        internal bool IsTransposed = false;
        public RowSet(SheetRowSource source, object[][] values)
        {
            this.m_values = values;
            Source = source;
        }
        public int GetRowCount()
        {
            // When transposed, the row count is the length of the first inner array, so that array
            // must not be null.
            if (IsTransposed)
            {
                return this.m_values[0].Length;
            }
            return this.m_values.Length;
        }
        public void SetHeaders(string[] sourceColumnNames)
        {
            // Index 0 is reserved for the ID column filled in by GetRow, so the source names shift
            // one place to the right.
            m_columnNames = new string[sourceColumnNames.Length + 1];
            m_columnNames[0] = "ID";
            Array.Copy(sourceColumnNames, 0, m_columnNames, 1,
                sourceColumnNames.Length);
        }
        public string[] GetHeaders()
        {
            return m_columnNames;
        }
        public void SetCellKinds(MelmeTro.ExcelOps.calc.CellKind[] typeCodes)
        {
            m_typeCodes = new MelmeTro.ExcelOps.calc.CellKind[typeCodes.Length + 1];
            // The ID column is typed as Number, matching the int row number that GetRow puts at
            // position 0.
            m_typeCodes[0] = MelmeTro.ExcelOps.calc.CellKind.Number;
            Array.Copy(typeCodes, 0, m_typeCodes, 1, typeCodes.Length);
        }
        public MelmeTro.ExcelOps.calc.CellKind[] GetCellKinds()
        {
            return m_typeCodes;
        }
        public object[] GetRow(int i)
        {
            object[] currentValues = null;
            if (IsTransposed)
            {
                bool allNull;
                currentValues = new object[this.m_values.Length];
                allNull = true;
                // Collects position i from every sheet row. Rows that are missing leave a null in
                // their slot, and if every row is missing the whole result is null.
                for (int iRow = 0; iRow < this.m_values.Length; iRow++)
                {
                    if (this.m_values[iRow] == null)
                    {
                        continue;
                    }
                    currentValues[iRow] = this.m_values[iRow][i];
                    allNull = false;
                }
                if (allNull)
                {
                    currentValues = null;
                }
            }
            else
            {
                // The stored array is returned itself, and the conversion below writes into it, so
                // afterwards the stored row holds converted values.
                currentValues = this.m_values[i];
            }

            if (currentValues == null)
            {
                return currentValues;
            }

            for (int j = 0; j < currentValues.Length; j++)
            {
                // Adds one to j because index 0 in m_typeCodes belongs to the ID column.
                currentValues[j] = ConvertValue(j + 1, currentValues[j]);
            }

            object[] returnValues = new object[currentValues.Length + 1];
            CellRange range = Source.GetRange();
            int currentTableRow = -1;
            if (IsTransposed)
            {
                // Produces a 1-based sheet position. For a range whose first row has index 0, i =
                // 0 gives 1.
                currentTableRow = i + range.GetFirstColumn() + 1;
            }
            else
            {
                currentTableRow = i + range.GetFirstRow() + 1;
            }
            switch (Source.GetRangeKind())
            {
                case HeaderLocation.None:
                case HeaderLocation.FirstAndSecond:
                    // For these layouts the data begins one row or column past the range's start,
                    // so one more is added. With None and a first row of 0, i = 0 gives 2.
                    currentTableRow++;
                    break;
                default:
                    break;
            }
            returnValues[0] = currentTableRow;
            Array.Copy(currentValues, 0, returnValues, 1, currentValues.Length);

            return returnValues;
        }
        private object ConvertValue(int colIndex, object value)
        {
            MelmeTro.ExcelOps.calc.CellKind typeCode = m_typeCodes[colIndex];
            Worksheet sheet = Source.GetSheet();
            bool date1904 = sheet.GetWorkbook().GetOptions().IsDate1904();
            bool result = false;
            // A null value skips kind conversion, so only the empty-text handling below can change
            // it.
            if (value != null)
            {
                switch (typeCode)
                {
                    case CellKind.Number:
                        if (CellAddress.IsNumber(value))
                        {
                            return value;
                        }
                        else
                        {

                            double[] converted = new double[1];
                            result = CellAddress.TryGetNumber(value,
                                    converted, date1904,
                                    false, true, false, false, false);
                            // On success the converted double is returned. On failure the whole
                            // column is demoted to Str, and the break passes the value on to the
                            // string handling below.
                            if (result)
                            {
                                return converted[0];
                            }
                            m_typeCodes[colIndex] = CellKind.Str;
                            break;
                        }
                    case CellKind.DateTime:
                        if (value is DateTime)
                        {
                            return value;
                        }
                        else
                        {
                            double[] serial = new double[1];
                            DateTime[] converted = new DateTime[1];
                            // Numeric text is read first as a serial number and then turned into a
                            // date; any other text is parsed directly as a date.
                            if (CellAddress.IsNumericText(value.ToString()))
                            {
                                CellAddress.TryGetNumber((object)value.ToString(), serial, date1904, false, true, false, false, false);
                                result = CellAddress.TryGetDateFromSerial(serial[0], converted, date1904, false);
                            }
                            else
                            {
                                result = CellAddress.TryGetDate(value.ToString(), converted, date1904, false);
                            }
                            if (result)
                            {
                                return converted[0];
                            }
                            m_typeCodes[colIndex] = CellKind.Str;
                            break;
                        }
                    case CellKind.Boolean:
                        {
                            bool[] converted = new bool[1];
                            result = CellAddress.TryGetBoolean(value, converted, date1904, false, true, false, true);
                            if (result)
                            {
                                return converted[0];
                            }
                            m_typeCodes[colIndex] = CellKind.Str;
                            break;
                        }
                    default:
                        break;
                }
            }
            // The switch reads the current kind, so a column demoted just above already gets
            // string handling for this value.
            switch (m_typeCodes[colIndex])
            {
                case MelmeTro.ExcelOps.calc.CellKind.Str:
                case MelmeTro.ExcelOps.calc.CellKind.SharedString:
                case MelmeTro.ExcelOps.calc.CellKind.InlineString:
                case MelmeTro.ExcelOps.calc.CellKind.Unkown:
                case MelmeTro.ExcelOps.calc.CellKind.Error:
                    switch (Source.ValueMode)
                    {
                        case EmptyHandling.TreatAsNull:
                            if (value != null)
                            {
                                // Under TreatAsNull, text is trimmed and blank text becomes null.
                                // For example, "  x " becomes "x" and "   " becomes null.
                                value = value.ToString().Trim();
                                if (value.Equals(""))
                                {
                                    value = null;
                                }
                            }
                            break;
                        case EmptyHandling.TreatAsEmpty:
                            if (value == null)
                            {
                                // Under TreatAsEmpty, only null changes, becoming an empty string;
                                // non-null text is kept untrimmed.
                                value = "";
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
            return value;
        }
    }
}
