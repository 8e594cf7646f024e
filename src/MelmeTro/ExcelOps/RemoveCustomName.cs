/*
 * Engine operation that deletes one defined name from a workbook. Exec forwards to
 * ExcelOperations.RemoveCustomName only when the file is xlsx.
 */
using MelmeTro.Support;
using MelmeTro;

namespace MelmeTro.ExcelOps {
public class RemoveCustomName : MIRORELOperation {
public string Info() {
  return "<mirorel:info desc='Remove a defined name from an Excel workbook.'>" + OperationHelper.FileInput + "<input name=name desc='The defined name to remove.' required='true'/><output name=file desc='The name of Excel workbook updated.'/><output name=name desc='The name removed.'/>" + "</mirorel:info>";
}
public void Exec(MIRORELContext mirorelContext)
{ if(OperationHelper.IsXlsxFile(mirorelContext))ExcelOperations.RemoveCustomName(mirorelContext);else throw new MissingParameterException(OperationHelper.XlsxOnlyMessage);
  }
}}
