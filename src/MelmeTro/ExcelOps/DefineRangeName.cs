/*
 * Engine operation that names a range of a worksheet in an Excel workbook. Info joins the shared
 * file input to required sheet, range and name inputs. Exec forwards the context to
 * ExcelOperations.DefineRangeName, but only when OperationHelper.IsXlsxFile accepts the file.
 */
using MelmeTro.Support;
using MelmeTro;

namespace MelmeTro.ExcelOps {
public class DefineRangeName : MIRORELOperation {
public string Info() {
  return "<mirorel:info desc='Define a name for a range of an Excel worksheet.'>" + OperationHelper.FileInput + "<input name=sheet desc='The sheet of the range.' required='true'/><input name=range desc='The range, e.g. A1:C10.' required='true'/><input name=name desc='The name to define (an existing one is changed).' required='true'/><output name=file desc='The name of Excel workbook updated.'/><output name=sheet desc='The sheet of the range.'/><output name=range desc='The range named.'/><output name=name desc='The name defined.'/>" + "</mirorel:info>";
}
/// <summary>
/// Any other file fails with MissingParameterException carrying the xlsx-only message before the
/// workbook is touched.
/// </summary>
public void Exec(MIRORELContext mirorelContext)
{ if(OperationHelper.IsXlsxFile(mirorelContext))ExcelOperations.DefineRangeName(mirorelContext);else throw new MissingParameterException(OperationHelper.XlsxOnlyMessage);
  }
}}
