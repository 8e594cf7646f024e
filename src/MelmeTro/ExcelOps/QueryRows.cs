/*
 * Engine operation that reads a worksheet's records as a table. Info offers either a full SQL
 * query over [sheet] or criteria, orderby and limit pieces, along with the shared file, sheet and
 * header inputs and the recalculation flags. Exec calls ExcelOperations.QueryRows only for an xlsx
 * file.
 */
using MelmeTro.Support;
using MelmeTro;

namespace MelmeTro.ExcelOps {
public class QueryRows : MIRORELOperation {
public string Info() {
  return "<mirorel:info desc='Query the records of an Excel worksheet.'>" + OperationHelper.FileInput + OperationHelper.SheetInput + OperationHelper.HeaderLocationInput + OperationHelper.HeaderOptionsInput + "<input name=query desc='A SQL SELECT over the table [sheet] (columns ID and the column names).'/><input name=criteria desc='A SQL condition on the columns.'/><input name=orderby desc='SQL ORDER BY columns.'/><input name=limit desc='The most records to return.'/><input name=recalculate desc='If true, the formulas are recalculated before the sheet is read.' value='true,false' def='false'/><input name=ignorecalcerror desc='If true, errors of the formula calculation are ignored; the formula results may then be unreliable.' value='true,false' def='false'/><input name=logfile desc='The log file for errors of the formula calculation.'/><output name=* desc='One attribute per column; ID is the record number.'/>" + "</mirorel:info>";
}
/// <summary>
/// Any other file raises MissingParameterException with the xlsx-only message.
/// </summary>
public void Exec(MIRORELContext mirorelContext)
{ if(OperationHelper.IsXlsxFile(mirorelContext))ExcelOperations.QueryRows(mirorelContext);else throw new MissingParameterException(OperationHelper.XlsxOnlyMessage);
  }
}}
