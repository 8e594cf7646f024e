/*
 * Engine operation that adds one record to a worksheet, before the record with the given ID or
 * appended when ID is absent. Info builds the description from the shared file, sheet and
 * header-location inputs. It adds numbered cell#/value# pairs, a range alternative, formula and
 * recalculation flags and a log file. Exec calls ExcelOperations.InsertRow only for an xlsx file.
 */
using MelmeTro.Support;
using MelmeTro;

namespace MelmeTro.ExcelOps {
public class InsertRow : MIRORELOperation {
public string Info() {
  // cell# and value# pair by their number, so cell1 takes value1. The description lets a range
  // supply the values in row order instead of the cells.
  return "<mirorel:info desc='Insert a record into an Excel worksheet.'>" + OperationHelper.FileInput + OperationHelper.SheetInput + OperationHelper.HeaderLocationInput + "<input name=ID desc='The record to insert before; if not given the record is appended.'/><input name=cell# desc='The cell to set: a column name (header top or left), a column letter (none) or Rn (nonevertical).'/><input name=value# desc='The value of the cell of the same number; with allowformula a value starting with = is a formula.'/><input name=range desc='A range (A1:C2) whose cells take the values in row order, instead of cell#.'/><input name=allowformula desc='If true, values starting with = are stored as formulas.' value='true,false' def='false'/><input name=recalculate desc='If true, the formulas are recalculated after the change.' value='true,false' def='false'/><input name=ignorecalcerror desc='If true, errors of the formula calculation are ignored; the formula results may then be unreliable.' value='true,false' def='false'/><input name=logfile desc='The log file for errors of the formula calculation.'/><output name=file desc='The name of Excel workbook updated.'/><output name=sheet desc='The name of the Excel worksheet updated.'/><output name=range desc='The range updated.'/>" + "</mirorel:info>";
}
/// <summary>
/// A file that IsXlsxFile rejects raises MissingParameterException with the xlsx-only message, and
/// InsertRow is never reached.
/// </summary>
public void Exec(MIRORELContext mirorelContext)
{ if(OperationHelper.IsXlsxFile(mirorelContext))ExcelOperations.InsertRow(mirorelContext);else throw new MissingParameterException(OperationHelper.XlsxOnlyMessage);
  }
}}
