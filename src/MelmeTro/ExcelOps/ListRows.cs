/*
 * Engine operation that reports a worksheet's columns and their types. Info combines the shared
 * file, sheet, header-location and header-option inputs with a record limit and recalculation
 * flags. Exec runs ExcelOperations.ListRows only for an xlsx file.
 */
using MelmeTro.Support;
using MelmeTro;

namespace MelmeTro.ExcelOps {
public class ListRows : MIRORELOperation {
public string Info() {
  return "<mirorel:info desc='List the columns of an Excel worksheet with their types.'>" + OperationHelper.FileInput + OperationHelper.SheetInput + OperationHelper.HeaderLocationInput + OperationHelper.HeaderOptionsInput + "<input name=limit desc='The most records to read.'/><input name=recalculate desc='If true, the formulas are recalculated before the sheet is read.' value='true,false' def='false'/><input name=ignorecalcerror desc='If true, errors of the formula calculation are ignored; the formula results may then be unreliable.' value='true,false' def='false'/><input name=logfile desc='The log file for errors of the formula calculation.'/><output name=ColumnName desc='The name of the column (the first is Id, the record number).'/><output name=DataType desc='The type of the column: int, bool, double, datetime or string.'/>" + "</mirorel:info>";
}
/// <summary>
/// Non-xlsx files stop with MissingParameterException and the xlsx-only message.
/// </summary>
public void Exec(MIRORELContext mirorelContext)
{ if(OperationHelper.IsXlsxFile(mirorelContext))ExcelOperations.ListRows(mirorelContext);else throw new MissingParameterException(OperationHelper.XlsxOnlyMessage);
  }
}}
