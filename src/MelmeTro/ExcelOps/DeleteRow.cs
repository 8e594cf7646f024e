/*
 * Provides row deletion on a worksheet as an operation. Info describes the inputs: a 1-based
 * starting ID, a row count, and options for recalculation, formula errors and logging. Exec
 * forwards the context to ExcelOperations.DeleteRows, but only for xlsx files.
 */
using MelmeTro.Support;
using MelmeTro;

namespace MelmeTro.ExcelOps {
public class DeleteRow: MIRORELOperation {
public string Info() {
  // Unlike Create, this operation takes the sheet name from the shared OperationHelper.SheetInput.
  return "<mirorel:info desc='Delete the row by ID in an Excel worksheet.'>" + OperationHelper.FileInput +  OperationHelper.HeaderLocationInput +  OperationHelper.HeaderOptionsInput +  OperationHelper.SheetInput +  "<input name=ID     desc='The start row index to de deleted from the document. Starts from 1.' required='true'/><input name=count  desc='The count of rows to be deleted from the document.' required='true'/><input name=recalculate     desc='If true, the cell formulas that depend on the changed cells will be recalculated. If not, they will be calculated on the first opening in Excel.' default='true'/><input name=Ignorecalcerror desc='If IgnoreCalcError is set to True the provider will ignore any errors that occur due to formula calculation. If this happens the formula result may be unreliable but other data will be accurate.' default='false' /><input name=preevaluateformulas desc='If true the formulas will be parsed from the beginning.' default='false' /><input name=logfile desc='The logfile used to log errors occurred during the calculation.' default='' /><output name=file   desc='The name of Excel workbook updated.'/><output name=sheet  desc='The name of the Excel worksheet updated.'/></mirorel:info>";
}
/// <summary>
/// A file that is not xlsx makes Exec throw MissingParameterException carrying
/// OperationHelper.XlsxOnlyMessage, before any deletion is attempted.
/// </summary>
public void Exec(MIRORELContext mirorelContext)
{ if(OperationHelper.IsXlsxFile(mirorelContext))ExcelOperations.DeleteRows(mirorelContext);else throw new MissingParameterException(OperationHelper.XlsxOnlyMessage);
  }
}}
