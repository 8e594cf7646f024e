/*
 * Engine operation that lists a workbook's sheets, and its defined names when includecustomnames
 * is true. Exec forwards to ExcelOperations.ListSheetsAndNames only for an xlsx file and otherwise
 * throws.
 */
using MelmeTro.Support;
using MelmeTro;

namespace MelmeTro.ExcelOps {
public class ListSheetsAndNames : MIRORELOperation {
public string Info() {
  return "<mirorel:info desc='List the sheets and, optionally, the defined names of an Excel workbook.'>" + OperationHelper.FileInput + "<input name=includecustomnames desc='Whether to list the defined names too.' value='true,false' def='false'/><output name=sheet desc='The name of a sheet.'/><output name=customname desc='A defined name.'/><output name=value desc='The reference of the defined name.'/>" + "</mirorel:info>";
}
public void Exec(MIRORELContext mirorelContext)
{ if(OperationHelper.IsXlsxFile(mirorelContext))ExcelOperations.ListSheetsAndNames(mirorelContext);else throw new MissingParameterException(OperationHelper.XlsxOnlyMessage);
  }
}}
