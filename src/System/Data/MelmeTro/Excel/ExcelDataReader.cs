/*
 * Wraps a CommandResult as a forward-only reader over a single result set. Read advances the
 * result and records whether a row is current. GetValue checks that state and reads from the
 * result. The typed getters all pass through GetValue and the Convert class. Column names, count
 * and types come only from the schema table's rows, one row per column. Close ends the result and
 * can also close a connection handed in by the creator.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using MelmeTro.Support;

namespace System.Data.MelmeTro.Excel
{
  /// <summary>
  ///  Reads the rows of an ExcelCommand forward only. Columns are the rows of the result's schema
  ///  table; a null value reads as DBNull.
  /// </summary>
  public class ExcelDataReader : DbDataReader
  {
    private CommandResult result;
    private DataTable schema;
    private int recordsAffected;
    /// <summary>
    /// The connection Close also closes once the reader is done; with null, the connection is left
    /// as it is.
    /// </summary>
    private ExcelConnection closeConnection;
    /// <summary>
    /// started is set by the first Read, ended by a Read that finds no row, and closed by Close;
    /// GetValue needs started and not ended, and both Read and GetValue throw once closed.
    /// </summary>
    private bool closed, started, ended;

    internal ExcelDataReader(CommandResult result, int recordsAffected, ExcelConnection closeConnection)
    {
      this.result = result;
      this.recordsAffected = recordsAffected;
      this.closeConnection = closeConnection;
      // With no schema from the result, an empty table stands in, so FieldCount is 0 and any
      // ordinal is out of range.
      schema = result.GetSchemaTable() ?? new DataTable();
    }

    public override bool Read()
    {
      if (closed)
        throw ExceptionTranslator.CreateError(300);
      started = true;
      // ended stays true after the last row, so a GetValue after Read has returned false throws
      // error 302 instead of reading past the end.
      ended = !result.ReadNext();
      return !ended;
    }

    public override object GetValue(int ordinal)
    {
      if (closed)
        throw ExceptionTranslator.CreateError(300);
      if (!started)
        throw ExceptionTranslator.CreateError(301);
      if (ended)
        throw ExceptionTranslator.CreateError(302);
      // A null from the result is turned into DBNull.Value, which IsDBNull compares against and
      // which the typed getters then fail to convert.
      return result.ReadValue(ordinal) ?? DBNull.Value;
    }

    public override int GetValues(object[] values)
    {
      // Only the smaller of the array length and FieldCount is filled: an array of 5 with 3 fields
      // gets 3 values and 3 is returned, and the other slots are left untouched.
      int count = Math.Min(values.Length, FieldCount);
      for (int i = 0; i < count; i++)
        values[i] = GetValue(i);
      return count;
    }

    public override int FieldCount { get { return schema.Rows.Count; } }

    public override string GetName(int ordinal) { return (string)schema.Rows[ordinal][SchemaHelper.ColumnNameAttr]; }

    public override int GetOrdinal(string name)
    {
      // The search is linear and ignores case, so the first of two names differing only by case
      // wins; no match throws IndexOutOfRangeException carrying the name.
      for (int i = 0; i < FieldCount; i++)
        if (StringUtil.EqualsIgnoreCase(GetName(i), name))
          return i;
      throw new IndexOutOfRangeException(name);
    }

    /// <summary>
    ///  The type the values come in: the schema's SystemDataType, else its DataType, else string.
    /// </summary>
    public override Type GetFieldType(int ordinal)
    {
      DataRow row = schema.Rows[ordinal];
      // Columns.Contains keeps a schema without these columns from throwing, and "as Type" turns a
      // DBNull or non-Type cell into null so the next choice is tried.
      Type type = schema.Columns.Contains(SchemaHelper.SystemDataTypeAttr) ? row[SchemaHelper.SystemDataTypeAttr] as Type : null;
      return type ?? (schema.Columns.Contains(SchemaHelper.DataTypeAttr) ? row[SchemaHelper.DataTypeAttr] as Type : null) ?? typeof(string);
    }

    public override string GetDataTypeName(int ordinal) { return ParameterLookup.GetTypeName(GetFieldType(ordinal)); }

    public override DataTable GetSchemaTable() { return schema; }

    public override bool HasRows { get { return result.HasRows(); } }

    public override int RecordsAffected { get { return recordsAffected; } }

    public override bool IsClosed { get { return closed; } }

    public override int Depth { get { return 0; } }

    public override bool NextResult() { return false; }

    public override void Close()
    {
      // A second Close returns here, so the result and the connection are closed only once.
      if (closed)
        return;
      closed = true;
      result.Close();
      if (closeConnection != null)
        closeConnection.Close();
    }

    public override object this[int ordinal] { get { return GetValue(ordinal); } }

    public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

    public override bool IsDBNull(int ordinal) { return GetValue(ordinal) == DBNull.Value; }

    /// <summary>
    /// Each typed getter converts the GetValue result; for a DBNull value, Convert throws
    /// InvalidCastException instead of giving a default.
    /// </summary>
    public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }

    public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }

    public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal)); }

    public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal)); }

    public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal)); }

    public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal)); }

    public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal)); }

    /// <summary>
    /// The Guid is parsed from the string form; DBNull converts to "", which the Guid constructor
    /// rejects with a FormatException.
    /// </summary>
    public override Guid GetGuid(int ordinal) { return new Guid(GetString(ordinal)); }

    public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }

    public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }

    public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }

    public override string GetString(int ordinal) { return Convert.ToString(GetValue(ordinal)); }

    public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }

    public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }

    public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
  }
}
