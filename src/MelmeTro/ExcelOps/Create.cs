/*
 * Describes and runs an operation that creates a worksheet, optionally filled from an RSS feed.
 * Info lists the operation's inputs and outputs. Exec hands the context to one of two sheet
 * creators, chosen by whether OperationHelper.IsXlsxFile reports an xlsx file.
 */
using MelmeTro.Support;
using MelmeTro;

namespace MelmeTro.ExcelOps {
public class Create : MIRORELOperation {
public string Info() {
  // The shared file and header inputs from OperationHelper come first in the markup, followed by
  // the inputs specific to creation (overwrite, sheet, feed, map:* and columnnames) and then the
  // outputs.
  return "<mirorel:info desc='Create a new Excel worksheet and, optionally, populate it using the specified RSS feed.'>" + OperationHelper.FileInput +  OperationHelper.HeaderLocationInput +  OperationHelper.HeaderOptionsInput +  "<input name=overwrite   desc='Indicates whether to overwrite the file if it already exists.' value='true,false' def='false'/><input name=sheet       desc='The name of the Excel worksheet to create inside the workbook.' default='sheet1' required='true'/><input name=feed        desc='URL to the RSS feed to be inserted into the new Excel worksheet. If not specified an empty spreadsheet is created.'/><input name=map:*       desc='Column mappings if you wish the column headers in the worksheet to be different from those coming from the feed.'/><input name=columnnames desc='Comma-separated list of column names if are creating an empty spreadsheet, that is, not specifying &apos;feed&apos;. Column names cannot contain whitespace.'/><output name=file       desc='The name of Excel workbook updated.' /><output name=sheet      desc='The name of the Excel worksheet to created inside the workbook. May be different from the &apos;sheet&apos; specified if the name conflicts with one already existing.' /></mirorel:info>";
}
/// <summary>
/// Xlsx files go to ExcelOperations.CreateSheet and every other file goes to
/// SheetCreator.CreateSheet; both receive the same context unchanged.
/// </summary>
public void Exec(MIRORELContext mirorelContext)
{ if(OperationHelper.IsXlsxFile(mirorelContext))ExcelOperations.CreateSheet(mirorelContext);else SheetCreator.CreateSheet(mirorelContext);
  }
}}
