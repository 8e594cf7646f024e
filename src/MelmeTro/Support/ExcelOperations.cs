/*
 * Implements spreadsheet actions driven by a MIRORELContext: listing a sheet's column schema or
 * rows, running SQL over sheet data, updating, inserting and deleting rows, adding or removing
 * defined names, and creating a new sheet. Most row actions begin with OpenSheet, which reads the
 * file, sheet and header options from the context, resolves the sheet through
 * ResolveSheetLocation, clamps the requested range to the sheet's used area and returns a
 * configured SheetRowSource, or null when no cells are in use. Writing actions end in WriteCells,
 * which turns cell inputs into A1 references with ResolveCellName, writes values or formulas,
 * optionally recalculates, saves and reports. Results are sent as output attributes followed by
 * PushItem, one call per result item. Most failures from the workbook or database calls are
 * rethrown wrapped in MissingParameterException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MelmeTro.Support
{
    using MelmeTro;
    using MelmeTro.ExcelOps.calc;
    using MelmeTro.oputils.sqlite;

        /// <summary>
        /// Holds only static members; the one shared piece of state is the static dateFormat field,
        /// used both when emitting rows and when loading dates into SQLite.
        /// </summary>
        internal sealed class ExcelOperations
        {

            //
            // All Operations here
            //
            #region Operations
           
            public static void  ListRows(MIRORELContext context)
            {
                    // A null source means the sheet's used area, or the clamped range, has no
                    // cells; the action then ends without output or error.
                    SheetRowSource source = OpenSheet(context, AccessMode.select);
            
                    if (source == null)
                    {
                        return;
                    }

                    // Output is left entirely to the source's WriteColumnSchema; this method only
                    // opens the sheet and checks it for null.
                    source.WriteColumnSchema(context);
            }

            /// <summary>
            /// Has two paths: when a query is given, or one can be built from criteria or orderby,
            /// the sheet is copied into a fresh in-memory SQLite database and the query's result
            /// rows are emitted; otherwise rows are read straight from the sheet's RowSet and
            /// formatted by value type.
            /// </summary>
            public static void  QueryRows(MIRORELContext context)
            {
                SheetRowSource source = OpenSheet(context, AccessMode.select);
      
                if (source == null)
                {
                    return;
                }

                string query = context.GetInput(OptionKeys.QueryKey);
                // With no explicit query, one is built only if criteria or orderby is present;
                // limit alone builds nothing. Example: sheet "Data", criteria "Age > 30", orderby
                // "Name", limit "5" gives SELECT * FROM [Data] WHERE Age > 30 ORDER BY Name LIMIT
                // 5.
                if (query == null || query.Length == 0)
                {
                    string criteria = context.GetInput("criteria");
                    string orderBy = context.GetInput("orderby");

                    if (!NameValidator.IsNullOrEmpty(criteria) || !NameValidator.IsNullOrEmpty(orderBy))
                    {
                        // The bracketed name is the sheet name, the same name CreateTable uses for
                        // the table it creates, so the built query reads the table FillDatabase
                        // loads.
                        query = "SELECT * FROM [" + source.GetSheet().GetName() + "]";
                        if (!NameValidator.IsNullOrEmpty(criteria)) query += " WHERE " + criteria;
                        if (!NameValidator.IsNullOrEmpty(orderBy)) query += " ORDER BY " + orderBy;
                        string limit = context.GetInput("limit");
                        if (!NameValidator.IsNullOrEmpty(limit)) query += " LIMIT " + limit;
                    }
                }

                // A still-empty query here means neither a query nor criteria or orderby was
                // supplied, so the direct row path below is taken.
                if (query != null && query.Length > 0)
                {
                    SqliteDatabase database = null;
             
                    try
                    {
                        // The ":memory:" database exists only while this connection is open; it is
                        // closed in the finally block, so every call rebuilds the tables from the
                        // sheets.
                        database = new SqliteDatabase(":memory:");
                        database.Open();
                        DatabaseCache.EnsureOpen(database);
                        // The main sheet is loaded first; each joined sheet gets its own table
                        // named after that sheet.
                        FillDatabase(source, database);
                        // A join's other sheets (jointables, a comma list) are loaded beside it.
                        foreach (string table in NameValidator.SplitAndTrim(context.GetInput("jointables") ?? "", ","))
                        {
                            // The table name is written into the input item's "sheet" attribute
                            // before OpenSheet runs again, so this changes that input for the rest
                            // of the call; empty entries still overwrite the attribute but load
                            // nothing.
                            context.GetInputItem().SetAttr("sheet", table);
                            if (table.Length > 0) FillDatabase(OpenSheet(context, AccessMode.select), database);
                        }
                        // The query is prepared only after every table is loaded, because it may
                        // refer to any joined sheet.
                        database.PrepareStatement(query);
                        // The select's parameters (param:<name> inputs) bind by name.
                        foreach (ColumnSpec spec in QueryHelper.BuildParameters(context))
                        {
                            // Every parameter binds as a string, and a leading '@' is removed, so
                            // "@city" and "city" bind to the same name.
                            QueryParameter parameter = new QueryParameter(System.Data.DbType.String, spec.Value);
                            parameter.SetName(spec.Name.TrimStart('@'));
                            database.AddQueryParameter(parameter);
                        }
                        database.ExecuteReader();

                        while (database.Next())
                        {
                            // Output attributes matching excel:* are cleared before each result
                            // row is filled.
                            context.GetOutputItem().ClearAttrs("excel:*");

                            int columnCount = database.GetColumnCount();

                            for (int i = 0; i < columnCount; i++)
                            {
                                object value = database.GetValue(i);
                                // A null column value sets no attribute for that row, so an item
                                // carries only its non-null columns.
                                if (value != null)
                                {
                                    context.SetOutput(NameValidator.ToAttributeName(database.GetColumnName(i)), value.ToString());
                                }
                            }

                            context.PushItem();
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while creating tables, loading rows, binding or reading is
                        // rethrown wrapped, with the original exception kept as its cause.
                        throw new MissingParameterException(e);
                    }
                    finally
                    {
                        // Closing is best effort: an error on close is swallowed so it cannot
                        // replace an exception already thrown from the try block.
                        try
                        {
                            if (database != null && !database.IsClosed())
                            {
                                database.Close();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    // Direct path: rows come from the source's RowSet, and headers supply the
                    // attribute names by column position.
                    RowSet rows = source.BuildRowSet();
                    string[] headers = rows.GetHeaders();
                    int lastRow = source.GetLastRow();

                    // lastRow is -1 when no limit was given, which means no cap; otherwise index i
                    // is emitted only while i + 1 <= lastRow. With limit 3, indexes 0, 1 and 2 are
                    // emitted and the loop stops at 3.
                    for (int i = 0; i < rows.GetRowCount() && (lastRow == -1 || lastRow >= i + 1); i++)
                    {
                        object[] values = rows.GetRow(i);
                        // Null rows are skipped and push no item.
                        if (values == null)
                        {
                            continue;
                        }

                        int j;
                        for (j = 0; j < values.Length; j++)
                        {
                            if (values[j] == null)
                            {
                                continue;
                            }

                            string text = values[j].ToString();
                            // DateTime values use the shared dateFormat pattern, and booleans are
                            // upper-cased, so true becomes "TRUE"; every other type uses its
                            // ToString text.
                            if (values[j] is DateTime)
                            {
                                text = dateFormat.Format((DateTime)values[j]);
                            }
                            else if (values[j] is bool) 
                            {
                                text = text.ToUpper();
                            }

                            context.SetOutput(NameValidator.ToAttributeName(headers[j]), text);
                        }

                        // One item is pushed per non-null row, even when every value in that row
                        // was null.
                        context.PushItem();
                    }
                }
            }

            /// <summary>
            /// The 1-based ID becomes a 0-based line index for WriteCells; ID "5" gives 4. For left
            /// and none_vertical layouts that index selects a column rather than a row.
            /// </summary>
            public static void  UpdateRow(MIRORELContext context)
            {
                SheetRowSource source = OpenSheet(context, AccessMode.update);
             
                if (source == null)
                {
                    return;
                }

                string id = context.GetInput("ID");
                if (id == null || id.Length == 0)
                {
                    // An absent ID fails here before any cell is touched.
                    throw new MissingParameterException("The ID must be provided to update the record.");
                }

                int row = -1;
                try
                {
                    // int.Parse accepts any integer text; a parse failure is reported as a
                    // non-integer ID.
                    row = int.Parse(id) - 1;
                }
                catch (Exception)
                {
                    throw new MissingParameterException("The ID must be an integer.");
                }

                WriteCells(context, source, row);
            }

            /// <summary>
            /// Emits one item per sheet with a "sheet" attribute, then, when custom names are
            /// requested, one item per defined name carrying "customname" and "value".
            /// </summary>
            public static void  ListSheetsAndNames(MIRORELContext context)
            {
                bool includeCustomNames = MIRORELUtils.GetAsBool(context.GetInput(OptionKeys.IncludeCustomNamesKey));
                string file = context.GetInput(OptionKeys.FileKey);
                
                // File.Exists returns false for a null or empty path, so a missing file input also
                // ends here.
                if (!File.Exists(file))
                {
                    throw new MissingParameterException("The file doesn't exist.");
                }

                try
                {
                    Workbook workbook = new Workbook();
                    // LoadSheet=false opens the workbook without loading sheet contents; OpenSheet
                    // later loads the one sheet it needs with LoadSheet, while here only sheet and
                    // name lists are read.
                    workbook.Configure("LoadSheet=false");
                    workbook.Open(file);
                    for (int i = 0; i < workbook.GetSheetCount(); i++)
                    {
                        context.SetOutput("sheet", workbook.GetSheet(i).GetName());
                        context.PushItem();
                    }

                    if (includeCustomNames)
                    {
                        DefinedName[] names = workbook.GetDefinedNames();
                        foreach (DefinedName name in names)
                        {
                            context.SetOutput("customname", name.Name);
                            context.SetOutput("value", name.Value);
                            context.PushItem();
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new MissingParameterException(e);
                }
            }

            /// <summary>
            /// Requires file, sheet, range and name; resolves the sheet, qualifies the range with
            /// the sheet name when needed, defines the name and saves the workbook.
            /// </summary>
            public static void  DefineRangeName(MIRORELContext context)
            {
                string file = context.GetInput(OptionKeys.FileKey);

                if (!File.Exists(file))
                {
                    throw new MissingParameterException("The file doesn't exist.");
                }

                string sheet = context.GetInput("sheet");
                if (NameValidator.IsNullOrEmpty(sheet))
                {
                    throw new MissingParameterException("You must specify a sheet.");
                }

                string range = context.GetInput("range");
                if (NameValidator.IsNullOrEmpty(range))
                {
                    throw new MissingParameterException("You must specify a range.");
                }

                string name = context.GetInput("name");
                if (NameValidator.IsNullOrEmpty(name))
                {
                    throw new MissingParameterException("You must specify a name.");
                }

                try
                {
                    Workbook workbook = new Workbook();
                    workbook.Configure("LoadSheet=false");
                    workbook.Open(file);
                    // ResolveSheetLocation throws when the sheet does not exist, so a name is
                    // never defined against a missing sheet.
                    SheetLocation location = ResolveSheetLocation(workbook, sheet);
                    // The resolved name replaces the input, so "Sheet1#A1:B2" or a defined name is
                    // reduced to its sheet part; a plain name keeps the case it was typed in.
                    sheet = location.SheetName;

                    // A range without '!' gets the sheet prefix: sheet "Data" and range "A1:B5"
                    // give "Data!A1:B5"; a range that already contains '!' is used unchanged and
                    // may point at another sheet.
                    if (range.IndexOf('!') == -1)
                    {
                        range = sheet+"!"+range;
                    }
                    workbook.DefineName(name, range, true);
                    workbook.SaveFile();

                    context.SetOutput("file", file);
                    context.SetOutput("sheet", sheet);
                    context.SetOutput("range", range);
                    context.SetOutput("name", name);

                    context.PushItem("Updated workbook: "+file, "Range [" + range + "] named to " + name);
                }
                catch (Exception e)
                {
                    throw new MissingParameterException(e);
                }
            }

            /// <summary>
            /// Requires an existing file and a name, removes that defined name and saves the
            /// workbook.
            /// </summary>
            public static void  RemoveCustomName(MIRORELContext context)
            {
                string file = context.GetInput(OptionKeys.FileKey);

                if (!File.Exists(file))
                {
                    throw new MissingParameterException("The file doesn't exist.");
                }

                string name = context.GetInput("name");
                if (NameValidator.IsNullOrEmpty(name))
                {
                    throw new MissingParameterException("You must specify a name.");
                }

                try
                {
                    Workbook workbook = new Workbook();
                    workbook.Configure("LoadSheet=false");
                    workbook.Open(file);
                    workbook.RemoveName(name);
                    workbook.SaveFile();

                    context.SetOutput("file", file);
                    context.SetOutput("name", name);

                    context.PushItem("Updated workbook: "+file, "Custom Name [" + name + "] was removed.");
                }
                catch (Exception e)
                {
                    throw new MissingParameterException(e);
                }
            }

            /// <summary>
            /// With an ID, inserts one blank line at ID - 1; without one, inserts just past the
            /// source's range and grows a defined name by one line. Vertical layouts (left,
            /// none_vertical) insert columns, the others insert rows. WriteCells then fills the new
            /// line.
            /// </summary>
            public static void InsertRow(MIRORELContext context)
            {
                SheetRowSource source = OpenSheet(context, AccessMode.update);

                if (source == null)
                {
                    return;
                }

                string id = context.GetInput("ID");
                Worksheet sheet = source.GetSheet();
                int row = 0;

                try
                {
                    if (!NameValidator.IsNullOrEmpty(id))
                    {
                        // ID "3" gives index 2, the position ID 3 refers to, so the new line sits
                        // where the third line was.
                        row = MIRORELUtils.GetAsInt(id);
                        row = row - 1;

                        switch (source.GetRangeKind())
                        {
                            case HeaderLocation.left:
                            case HeaderLocation.none_vertical:
                            sheet.InsertColumns(row, 1);
                            break;
                            case HeaderLocation.top:
                            case HeaderLocation.none:
                            sheet.InsertRows(row, 1);
                            break;
                            default:
                            // With an ID given, bottom and right header locations are rejected
                            // here.
                            throw new MissingParameterException("The header location is not supported.");
                        }
                    }
                    else
                    {
                        switch (source.GetRangeKind())
                        {
                            case HeaderLocation.left:
                            case HeaderLocation.none_vertical:
                            // GetRange is the range OpenSheet clamped to the used area, so last
                            // index + 1 is the first line past the data. With a top header over
                            // A1:D10, the last row index is 9 and the new row index is 10, which
                            // WriteCells writes as row 11.
                            row = source.GetRange().GetLastColumn()+1;
                            sheet.InsertColumns(row, 1);
                            break;
                            case HeaderLocation.top:
                            case HeaderLocation.none:
                            row = source.GetRange().GetLastRow()+1;
                            sheet.InsertRows(row, 1);
                            break;
                        }

                        // HasName is true when the sheet was opened through a defined name, since
                        // OpenSheet stores the matched name on the source.
                        if (source.HasName())
                        {
                            String name = source.GetName();
                            CellRange range = sheet.GetWorkbook().GetNamedRange(name);
                            // GetNamedRange returns the shared CellRange.Empty instance when the
                            // name is not found, so the reference comparison skips the update.
                            if (!object.ReferenceEquals(range, CellRange.Empty))
                            {
                                switch (source.GetRangeKind())
                                {
                                    case HeaderLocation.left:
                                    case HeaderLocation.none_vertical:
                                    // The name grows by one column, capped at
                                    // Worksheet.MaxColumnIndex, so a name over A1:D10 with a left
                                    // header becomes A1:E10.
                                    range = new CellRange(range.GetSheet(), range.GetFirstRow(), range.GetFirstColumn(), range.GetLastRow(), Math.Min(Worksheet.MaxColumnIndex, range.GetLastColumn()+1));
                                    break;
                                    case HeaderLocation.top:
                                    case HeaderLocation.none:
                                    // The name grows by one row, capped at Worksheet.MaxRowIndex,
                                    // so a name over A1:D10 with a top header becomes A1:D11.
                                    range = new CellRange(range.GetSheet(), range.GetFirstRow(), range.GetFirstColumn(), Math.Min(Worksheet.MaxRowIndex, range.GetLastRow()+1), range.GetLastColumn());
                                    break;
                                }
                                // The name is redefined with an absolute reference and saved right
                                // away; WriteCells saves again after writing.
                                sheet.GetWorkbook().DefineName(name, range.ToAbsoluteReference(), true);
                                sheet.GetWorkbook().SaveFile();
                            }
                        }
                    }

                    // row is 0-based and, for vertical layouts, a column index.
                    WriteCells(context, source, row);
                }
                catch (Exception e)
                {
                    throw new MissingParameterException(e);
                }
            }

            /// <summary>
            /// Deletes count lines starting at the 1-based ID, as columns for left and
            /// none_vertical layouts and as rows for top and none; it may recalculate, then saves
            /// and reports. ID "2" with count "3" removes indexes 1 to 3, the second to fourth
            /// lines.
            /// </summary>
            public static void DeleteRows(MIRORELContext context)
            {
                SheetRowSource source = OpenSheet(context, AccessMode.update);

                if (source == null)
                {
                    return;
                }

                string id = context.GetInput("ID");
                if (id == null || id.Length == 0)
                {
                    throw new MissingParameterException("The ID must be provided to update the record.");
                }

                int row = -1;
                try
                {
                    row = int.Parse(id) - 1;
                }
                catch (Exception)
                {
                    throw new MissingParameterException("The ID must be an integer.");
                }

                int count = MIRORELUtils.GetAsInt(context.GetInput("count"));
                // A zero, negative or unparsed count is rejected before anything is deleted.
                if (count <= 0)
                {
                    throw new MissingParameterException("You must specify a positive number for row count to delete from the document.");
                }

                Worksheet sheet = source.GetSheet();
                try
                {
                    switch (source.GetRangeKind())
                    {
                        case HeaderLocation.left:
                        case HeaderLocation.none_vertical:
                        sheet.DeleteColumns(row, count);
                        break;
                        case HeaderLocation.top:
                        case HeaderLocation.none:
                        sheet.DeleteRows(row, count);
                        break;
                    }
                }
                catch (Exception e)
                {
                    throw new MissingParameterException(e);
                }

                // Recalculation runs after the deletion, so formulas see the shifted cells before
                // the save.
                bool recalculate = MIRORELUtils.GetAsBool(context.GetInput(OptionKeys.RecalculateKey));
                if (recalculate)
                { 
                    try
                    {
                        sheet.GetWorkbook().Recalculate();
                    }
                    catch (Exception e)
                    {
                        throw new MissingParameterException(e);
                    }
                }

                try
                {
                    String file = context.GetInput(OptionKeys.FileKey);
                    // The file input is read only to report it; the save goes through the sheet's
                    // own workbook.
                    sheet.SaveWorkbook();

                    context.SetOutput("file", file);
                    context.SetOutput("sheet", sheet.GetName());

                    context.PushItem("Updated workbook: "+file, count+" rows deleted from "+sheet.GetName());
                }
                catch (Exception e)
                {
                    throw new MissingParameterException(e);
                }
            }

            #endregion Operations

            /// <summary>
            /// Builds a file holding one new sheet: the path is required, an existing file is
            /// removed only when overwrite is set, a blank workbook is created, one sheet is
            /// appended and named, then filled from a feed or from a header list, and saved.
            /// </summary>
            public static void CreateSheet(MIRORELContext context)
            {
                string file = context.GetInput(OptionKeys.FileKey);
                if (file == null || file.Length == 0)
                {
                    throw new MissingParameterException("The file name is needed.");
                }

                bool overwrite = MIRORELUtils.GetAsBool(context.GetInput(OptionKeys.OverwriteKey));
                if (File.Exists(file))
                {
                    if (!overwrite)
                    {
                        throw new MissingParameterException("File exists and overwrite was set to false.");
                    }

                    // The existing file is deleted so CreateBlankWorkbook can write a new one at
                    // the same path.
                    File.Delete(file);
                }

                string sheetName = context.GetInput("sheet");
                if (sheetName == null || sheetName.Length == 0)
                {
                    throw new MissingParameterException("The sheet name is needed.");
                }
                OperationHelper.CreateBlankWorkbook(context, file);

                try
                {
                    Workbook workbook = new Workbook();
                    workbook.Configure("LoadSheet=false");
                    workbook.Open(file);
                    
                    // Raising the sheet count by one appends a sheet, and the last index is that
                    // new sheet.
                    workbook.EnsureSheetCount(workbook.GetSheetCount()+1);
                    Worksheet sheet = workbook.GetSheet(workbook.GetSheetCount()-1);
                    
                    sheet.SetName(sheetName);

                    // All sheet names, the new one last, go through MakeUnique; the name given to
                    // the new sheet is whatever MakeUnique returns for the last position, so it
                    // cannot clash with a sheet already in the blank workbook.
                    string[] sheetNames = new string[workbook.GetSheetCount()];
                    for (int i = 0; i < workbook.GetSheetCount(); i++)
                    {
                        sheetNames[i] = workbook.GetSheet(i).GetName();
                    }

                    sheetNames = ColumnNameNormalizer.MakeUnique(sheetNames);

                    sheet.SetName(sheetNames[sheetNames.Length-1]);
                    // The new sheet's XML is replaced by an empty worksheet with dimension A1,
                    // empty sheetData, default margins, and the sheet selected as the active tab.
                    sheet.ParseSheetXml("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><dimension ref=\"A1\"/><sheetViews><sheetView tabSelected=\"1\" workbookViewId=\"0\"/></sheetViews><sheetFormatPr defaultRowHeight=\"15\"/><sheetData/><pageMargins left=\"0.7\" right=\"0.7\" top=\"0.75\" bottom=\"0.75\" header=\"0.3\" footer=\"0.3\"/></worksheet>");

                    string feed = context.GetInput("feed");
                    string columnNames = context.GetInput("columnnames");
                    string[] columns = new string[0];

                    // feed takes priority; columnnames is used only when no feed is given, and
                    // with neither the sheet is saved empty.
                    if (!NameValidator.IsNullOrEmpty(feed))
                    {
                        // feed is being used to provide the data
                        WriteFeed(context, sheet, feed);
                    }
                    else if (!NameValidator.IsNullOrEmpty(columnNames))
                    {
                        // if nothing is provided use the columns givens
                        if (!NameValidator.IsNullOrEmpty(columnNames))
                            columns = NameValidator.SplitAndTrim(columnNames, ",");

                        for (int i = 0; i < columns.Length; i++)
                        {
                            columns[i] = columns[i].Trim();
                        }

                        // Column names go into row index 0 (sheet row 1) in input order; no data
                        // rows are written on this path.
                        Row headerRow = sheet.GetRowData().GetOrAddRow(0, true);

                        for (int i = 0; i < columns.Length; i++)
                        {
                            headerRow.GetOrAddCell(i, true).SetValue(columns[i], false);
                        }
                    }

                    // The sheet is saved into the workbook before the workbook file is written.
                    sheet.SaveWorkbook();
                    workbook.SaveFile();
                }
                catch (Exception e)
                {
                    throw new MissingParameterException(e);
                }
            }

            //
            // Private functions are here
            //
            #region Private
            private static void WriteCells(MIRORELContext context, SheetRowSource source, int row)
            {
                // Shared by UpdateRow and InsertRow. Either each cell# input is paired with the
                // value# at the same position, or, when range is given, the values fill the range
                // row by row. A value beginning with "=" becomes a formula only when formulas are
                // allowed; otherwise it is stored as text, "=" included.
                bool allowFormula = MIRORELUtils.GetAsBool(context.GetInput(OptionKeys.AllowFormulaKey));
                string range = context.GetInput("range");
                // Cell inputs are resolved before the count checks, so an unknown header name
                // fails before a count mismatch would.
                string[] cells = ResolveCellNames(source, GetInputArray(context, "cell"), row);
                string[] values = GetInputArray(context, "value");
                Worksheet sheet = source.GetSheet();

                // At least one cell input is required even in range mode, and the number of cells
                // must equal the number of values.
                if (cells.Length == 0)
                {
                    throw new MissingParameterException("The attribute 'cell#' is required by 'excelUpdateRow'.");
                }

                if (cells.Length != values.Length)
                {
                    throw new MissingParameterException("The cells and values must match.");
                }

                if (range == null || range.Length == 0)
                {
                    try
                    {
                        for (int i = 0; i < cells.Length; i++)
                        {
                            if (values[i] != null && values[i].StartsWith("=") && allowFormula)
                            {
                                // The leading "=" is dropped before the formula is set:
                                // "=SUM(A1:A3)" is stored as SUM(A1:A3).
                                sheet.SetCellFormulaByRef(cells[i], values[i].Substring(1));
                            }
                            else
                            {
                                sheet.SetCellValueByRef(cells[i], values[i]);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new MissingParameterException(e);
                    }
                }
                else
                {
                    try
                    {
                        CellRange cellRange = new CellRange(sheet, range);
                        // The value count must equal the range's cell count: B2:C3 needs 2 x 2 = 4
                        // values, written in the order B2, C2, B3, C3.
                        if (values.Length != cellRange.GetRowCount() * cellRange.GetColumnCount())
                        {
                            throw new MissingParameterException("The cells in the range and values must match.");
                        }

                        int index = 0;
                        for (int rowIndex = cellRange.GetFirstRow(); rowIndex <= cellRange.GetLastRow(); rowIndex++)
                        {
                            for (int columnIndex = cellRange.GetFirstColumn(); columnIndex <= cellRange.GetLastColumn(); columnIndex++)
                            {
                                string value = values[index++];
                                if (value != null && value.StartsWith("=") && allowFormula)
                                {
                                    sheet.SetCellFormula(rowIndex, columnIndex, StringUtil.Substring(value, 1));
                                }
                                else
                                {
                                    sheet.SetCellValue(rowIndex, columnIndex, value);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new MissingParameterException(e);
                    }
                }

                // Recalculation, when asked for, runs after all writes so dependent formulas see
                // the new values before the save.
                bool recalculate = MIRORELUtils.GetAsBool(context.GetInput(OptionKeys.RecalculateKey));
                if (recalculate)
                {
                    try
                    {
                        sheet.GetWorkbook().Recalculate();
                    }
                    catch (Exception e)
                    {
                        throw new MissingParameterException(e);
                    }
                }

                try
                {
                    string file = context.GetInput(OptionKeys.FileKey);
                    sheet.SaveWorkbook();

                    context.SetOutput("file", file);
                    context.SetOutput("sheet", sheet.GetName());
                    // In cell mode range is null, and that is what is reported.
                    context.SetOutput("range", range);

                    context.PushItem("Updated workbook: " + file, "Cell updated in " + sheet.GetName());
                }
                catch (Exception e)
                {
                    throw new MissingParameterException(e);
                }
            }

            private static void WriteFeed(MIRORELContext context, Worksheet sheet, string feed)
            {
                // Copies feed items into the sheet: a header row at index 0 taken from columnMap
                // keys, then item i in row i + 1. Columns come from the first item's attributes
                // only. Without map:* inputs each attribute is a column of the same name; with
                // them, an input map:Col whose value matches an attribute, ignoring case, makes
                // column Col from that attribute, and attributes no mapping matches are left out.
                MIRORELItem[] items = context.GetFeed(feed, context.GetInputItem());

                if (items != null && items.Length > 0)
                {
                    string[] attributes = items[0].ListAttrs();
                    
                    if (attributes != null && attributes.Length > 0)
                    {
                        MyHashtable<string, string> columnMap = new MyHashtable<string, string>();

                        string[] mappings = context.GetInputItem().ListAttrs("map:*");

                        foreach(string attribute in attributes)
                        {
                            if (mappings == null || mappings.Length == 0)
                            {
                                columnMap.Put(attribute, attribute);
                            }
                            else
                            {
                                foreach (string mapping in mappings)
                                {
                                    string mapped = context.GetInput(mapping);
                                    // Example: input map:Customer = "name" and first-item
                                    // attributes name and id give one column, Customer, filled
                                    // from each item's name; id is dropped.
                                    if (mapped != null && attribute.ToLower().CompareTo(mapped.ToLower()) == 0)
                                    {
                                        string column = StringUtil.Substring(mapping, "map:".Length);
                                        columnMap.Put(column, attribute);
                                        break;
                                    }
                                }
                            }
                        }

                        string[] columns = new string[columnMap.Size()];
                        int index = 0;

                        // Column order is the order in which MyHashtable.Keys returns the keys.
                        foreach (string key in columnMap.Keys())
                        {
                            columns[index++] = key;
                        }

                        Row row = sheet.GetRowData().GetOrAddRow(0, true);
                        for (int i = 0; i < columns.Length; i++)
                        {
                            // Header text is cleaned of ':' and '@', so "excel:Name" becomes
                            // "excelName"; the uncleaned key is still used to look up the
                            // attribute.
                            row.GetOrAddCell(i, true).SetValue(CleanColumnName(columns[i]), false);
                        }

                        for (int i = 0; i < items.Length; i++)
                        {
                            row = sheet.GetRowData().GetOrAddRow(i+1, true);
                            for (int j = 0; j < columns.Length; j++)
                            {
                                String attributeName = columnMap.Get(columns[j]);
                                row.GetOrAddCell(j, true).SetValue(items[i].GetAttr(attributeName), false);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Shared pattern giving year-month-day, a literal T, then hours, minutes, seconds and
            /// a fraction-of-second digit; used for query output and for dates loaded into SQLite.
            /// </summary>
            internal static DateFormat dateFormat = new DateFormat("yyyy-MM-dd'T'HH:mm:ss.S");

            private static string CleanColumnName(string name)
            {
                // Every ':' and '@' is removed from the name; other characters are kept.
                name = NameValidator.Replace(name, ":", "");
                name = NameValidator.Replace(name, "@", "");
                return name;
            }

            private static string[] GetInputArray(MIRORELContext context, string attribute)
            {
                MIRORELItem item = context.GetInputItem();
                // Reads every indexed value of a repeated attribute in order, so three cell inputs
                // give an array of length 3.
                int count = item.GetAttrCount(attribute);

                string[] values = new string[count];
                for (int i = 0; i < count; i++)
                {
                    values[i] = item.GetAttr(attribute, i);
                }
                return values;
            }

            private static string[] ResolveCellNames(SheetRowSource source, string[] cells, int row)
            {
                // An empty array is returned unchanged so WriteCells can report the missing cell
                // inputs.
                if (cells.Length <= 0)
                    return cells;

                string[] resolved = new string[cells.Length];
                string[] columnNames = source.GetColumnNames();
                for (int i = 0; i < resolved.Length; i++)
                {
                    // Each cell input is resolved against the same range, layout and line index,
                    // so all writes land on one line.
                    resolved[i] = ResolveCellName(cells[i], source.GetRange(), source.GetRangeKind(), row, columnNames);
                }

                return resolved;
            }

            private static string ResolveCellName(string cell, CellRange range, HeaderLocation location, int row, string[] columnNames)
            {
                // Turns one cell input into an A1 reference for 0-based line index row. none: a
                // full reference passes through, otherwise "b" with row 4 gives "B5". top: the
                // header's position is added to the range's first column, so header "age" at index
                // 1 in a range starting at column A gives "B5". none_vertical: column letters of
                // row, followed by the input minus its first character. left: column letters of
                // row, with sheet row first row + index + 1. bottom and right are rejected.
                string result;

                if (cell == null || cell.Length == 0)
                    throw new MissingParameterException("The cell name cannot be null.");

                int index = -1;

                switch (location)
                {
                    case HeaderLocation.none :
                    if (CellAddress.IsCellReference(cell))
                    {
                        result = cell;
                    }
                    else
                    {
                        result = cell.ToUpper() + (row+1);
                    }
                    break;
                    case HeaderLocation.top :
                    // The lookup ignores case and also tries the attribute-name form of each
                    // header, so an input can use either form.
                    index = FindHeaderIndex(columnNames, cell, true, true);
                    if (index < 0)
                    {
                        throw new MissingParameterException("The cell [" + cell + "] could not be found.");
                    }
                    result = CellAddress.ToColumnLetters(range.GetFirstColumn()+index) + (row+1);
                    break;
                    case HeaderLocation.none_vertical :
                    result = CellAddress.ToColumnLetters(row) + StringUtil.Substring(cell, 1);
                    break;
                    case HeaderLocation.left :
                    index = FindHeaderIndex(columnNames, cell, true, true);
                    if (index < 0)
                    {
                        throw new MissingParameterException("The cell [" + cell + "] could not be found.");
                    }
                    result = CellAddress.ToColumnLetters(row) + (range.GetFirstRow()+index+1);
                    break;
                    default:
                    throw new MissingParameterException("The headerlocation is not supported.");
                }

                return result;
            }

            /// <summary>
            /// The raw header texts are searched first; only when none matches are the
            /// ToAttributeName forms tried, so an exact header wins over a normalized one.
            /// </summary>
            private static int FindHeaderIndex(string[] names, string name, bool ignoreCase, bool normalize)
            {
                // With normalize false this array stays all null, and FindIndex skips null
                // entries, so the second search returns -1.
                string[] normalized = new string[names.Length];
                if (normalize)
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        normalized[i] = NameValidator.ToAttributeName(names[i]);
                    }
                }

                int index = FindIndex(names, name, ignoreCase);
                if (index < 0)
                {
                    index = FindIndex(normalized, name, ignoreCase);
                }

                return index;
            }

            private static int FindIndex(string[] names, string name, bool ignoreCase)
            {
                // Returns -1 for a null or empty list or a null name; otherwise the first match,
                // so duplicate headers resolve to the lowest index.
                if (names == null || names.Length <= 0 || name == null)
                    return -1;

                int index = -1;
                if (ignoreCase)
                    name = name.ToLower();

                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i] != null)
                    {
                        string current = names[i];
                        if (ignoreCase)
                            current = current.ToLower();

                        if (current.Equals(name))
                        {
                            index = i;
                            break;
                        }
                    }
                }

                return index;
            }

            private static SheetRowSource OpenSheet(MIRORELContext context, AccessMode mode)
            {
                // All options are read up front. headerlocation defaults to none when absent, and
                // an unrecognized value becomes none_vertical through ParseHeaderLocation.
                bool ignoreCalcError = MIRORELUtils.GetAsBool(context.GetInput(OptionKeys.IgnoreCalcErrorKey));
                bool recalculate = MIRORELUtils.GetAsBool(context.GetInput(OptionKeys.RecalculateKey));
                bool autoDiscover = MIRORELUtils.GetAsBool(context.GetInput(OptionKeys.AutoDiscoverColumnTypeKey));
                string logFile = context.GetInput(OptionKeys.LogFileKey);
                string file = context.GetInput(OptionKeys.FileKey);
                string sheetName = context.GetInput(OptionKeys.SheetKey);
                string headerLocation = context.GetInput(OptionKeys.HeaderLocationKey);
                string limit = context.GetInput(OptionKeys.LimitKey);
                string emptyTextMode = context.GetInput(OptionKeys.EmptyTextModeKey);

                HeaderLocation location = HeaderLocation.none;

                if (headerLocation != null) location = ParseHeaderLocation(headerLocation);
                int lastRow = -1;
                // The limit is parsed with int.Parse outside any try, so non-numeric text surfaces
                // as a FormatException rather than wrapped; -1 means no limit.
                if (limit != null && limit.Length > 0) lastRow = int.Parse(limit);

                if (!File.Exists(file))
                {
                    throw new MissingParameterException("The file doesn't exist.");
                }

                Workbook workbook = new Workbook();
                Worksheet sheet = null;
                SheetLocation sheetLocation = null;
                SheetRowSource source = new SheetRowSource();
                CellRange range = null;
                // Header names come from a comma list and may be empty; they are handed to the
                // source unchanged.
                string[] headerNames = GetHeaderNames(context);

                try
                {
                    workbook.Configure("LoadSheet=false");
                    workbook.Open(file);

                    if (logFile != null && logFile.Length > 0)
                    {
                        workbook.SetLogger(new DefaultLogger(context, logFile));
                    }

                    // Resolution may switch to another sheet and a range when the sheet input is a
                    // defined name or has the Sheet#Range form.
                    sheetLocation = ResolveSheetLocation(workbook, sheetName);
                    sheetName = sheetLocation.SheetName;

                    if (sheetLocation.Range != null && sheetLocation.Range.Length > 0)
                    {
                        range = new CellRange(sheet, sheetLocation.Range);
                    }

                    // The source is configured and attached to the workbook's sheet object before
                    // LoadSheet loads that sheet's data; the sheet is fetched again only after
                    // loading.
                    source.SetName(sheetLocation.RangeName);
                    source.SetRecalculate(recalculate);
                    source.SetCriteria(context.GetInput(OptionKeys.CriteriaKey));
                    source.SetRangeKind(location);
                    source.SetLastRow(lastRow);
                    source.AttachSheet(workbook.GetSheet(sheetName));
                    source.SetRange(range);
                    source.SetHeaderNames(headerNames);
                    source.InitializeRowState();

                    workbook.LoadSheet(sheetName);

                    sheet = workbook.GetSheet(sheetName);
                }
                catch (Exception e)
                {
                    throw new MissingParameterException(e);
                }

                // Find the bounds for the document
                CellRange bounds = sheet.Dimension;

                if (bounds.GetRowCount() <= 0 || bounds.GetColumnCount() <= 0)
                {
                    return null;
                }

                int startRow = -1, startColumn = -1,
                    endRow = -1, endColumn = -1;

                if (range != null)
                {
                    // Each edge of the requested range is clamped into the used area. With data
                    // over A1:D20, a request for B5:F100 becomes B5:D20. A request wholly below
                    // the data, such as A30:B40, collapses to the last data row.
                    startRow = Math.Min(Math.Max(range.GetFirstRow(), bounds.GetFirstRow()),bounds.GetLastRow());
                    startColumn = Math.Min(Math.Max(range.GetFirstColumn(), bounds.GetFirstColumn()),bounds.GetLastColumn());
                    endRow = Math.Max(Math.Min(range.GetLastRow(), bounds.GetLastRow()),bounds.GetFirstRow());
                    endColumn = Math.Max(Math.Min(range.GetLastColumn(), bounds.GetLastColumn()),bounds.GetFirstColumn());
                }
                else
                {
                    startRow = bounds.GetFirstRow();
                    startColumn = bounds.GetFirstColumn();
                    endRow = bounds.GetLastRow();
                    endColumn = bounds.GetLastColumn();
                }

                // Without a requested range the whole used area becomes the source's range.
                range = new CellRange(sheet, startRow, startColumn, endRow, endColumn);

                if (range.GetRowCount() <= 0 || range.GetColumnCount() <= 0)
                {
                    return null;
                }

                try
                {
                    // Recalculation runs only when asked for, and select mode saves the workbook
                    // only if the source reports itself dirty; save errors in that step are
                    // swallowed.
                    bool isSelect = mode == AccessMode.select;

                    if (recalculate)
                    {
                        workbook.Recalculate(!isSelect);
                    }

                    if (isSelect && source.Dirty)
                    {
                        try
                        {
                            sheet.SaveWorkbook();
                            workbook.SaveFile();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    // With ignorecalcerror set, recalculation and save errors are dropped and the
                    // source is still returned.
                    if (ignoreCalcError == false)
                        throw new MissingParameterException(e);
                }

                // The clamped range replaces any requested range on the source; InsertRow and
                // WriteCells work from this clamped range.
                source.SetRange(range);
                source.Enabled = autoDiscover;

                // The empty-text mode is matched ignoring case; null or "AsIs" gives as_is, and
                // any other unrecognized text leaves ValueMode as it was.
                if (emptyTextMode == null)
                {
                    source.ValueMode = EmptyHandling.as_is;
                }
                else if (StringUtil.EqualsIgnoreCase(emptyTextMode, "AsIs") == true)
                {
                    source.ValueMode = EmptyHandling.as_is;
                }
                else if (StringUtil.EqualsIgnoreCase(emptyTextMode, "EmptyAsNull") == true)
                {
                    source.ValueMode = EmptyHandling.empty_as_null;
                }
                else if (StringUtil.EqualsIgnoreCase(emptyTextMode, "NullAsEmpty") == true)
                {
                    source.ValueMode = EmptyHandling.null_as_empty;
                }

                return source;
            }

            private static void  FillDatabase(SheetRowSource source, SqliteDatabase database)
            {
                // Loads one sheet into the database: creates its table, prepares a single insert
                // for the sheet's columns and executes it once per non-null row, binding the
                // values in column order.
                RowSet rows = source.BuildRowSet();
                Worksheet sheet = source.GetSheet();
                CellKind[] kinds = rows.GetCellKinds();

                StringList headers = new StringList();
                headers.AppendAll(rows.GetHeaders());

                try
                {
                    CreateTable(rows, database);
                    string insert = DatabaseCache.BuildInsert(sheet.GetName(), headers);
                    database.PrepareStatement(insert);

                    for (int i = 0; i < rows.GetRowCount(); i++)
                    {
                        object[] values = rows.GetRow(i);
                        if (values == null)
                        {
                            continue;
                        }

                        for (int j = 0; j < values.Length; j++)
                        {
                            object value = values[j];
                            if (value == null)
                            {
                                // Null values bind as null whatever the column kind.
                                database.AddParameter(value);
                            }
                            else if (j == 0)
                            {
                                // Column 0 is bound unchanged because CreateTable always declares
                                // it as ID INTEGER.
                                database.AddParameter(value);
                            }
                            else
                            {
                                switch (kinds[j])
                                {
                                    case CellKind.Number:
                                    database.AddParameter(value);
                                    break;
                                    case CellKind.Boolean:
                                    // Booleans are stored as 1 or 0, and dates as dateFormat text,
                                    // so queries compare dates by that text form.
                                    database.AddParameter(((bool)value) ? 1 : 0);
                                    break;
                                    case CellKind.DateTime:
                                    database.AddParameter(dateFormat.Format((DateTime)value));
                                    break;
                                    default:
                                    database.AddParameter(value);
                                    break;
                                }
                            }
                        }

                        database.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    throw new MissingParameterException(e);
                }
            }

            private static void  CreateTable(RowSet rows, SqliteDatabase database)
            {
                // Builds CREATE TABLE with the sheet name as table name. The first column is
                // always named ID INTEGER whatever its header says; the rest are bracket-quoted
                // with types from their cell kinds. Example: headers x, Name, Age with kinds Text
                // and Number for the last two give CREATE TABLE [Sheet1] (ID INTEGER,[Name]
                // TEXT,[Age] NUMERIC);
                StringBuilder sql = new StringBuilder();
                Worksheet sheet = rows.Source.GetSheet();
                string[] headers = rows.GetHeaders();
                CellKind[] kinds = rows.GetCellKinds();

                sql.Append("CREATE TABLE [" + sheet.GetName() + "] (");
                sql.Append("ID INTEGER");
                for (int i = 1; i < headers.Length; i++)
                {
                    sql.Append(",");
                    // Quote the name to prevent the column name from generating an error
                    sql.Append("[" + headers[i] + "] ");

                    CellKind kind = kinds[i];
                    switch (kind)
                    {
                        // Boolean and Number both map to NUMERIC, DateTime to DATETIME, and every
                        // other kind to TEXT.
                        case CellKind.Boolean:
                        sql.Append("NUMERIC");
                        break;
                        case CellKind.Number:
                        sql.Append("NUMERIC");
                        break;
                        case CellKind.DateTime:
                        sql.Append("DATETIME");
                        break;
                        default:
                        sql.Append("TEXT");
                        break;
                    }
                }

                sql.Append(");");
                DbHelper.ExecuteRaw(database, sql.ToString());
            }

            private static string[] GetHeaderNames(MIRORELContext context)
            {
                // A missing or empty input gives an empty array; otherwise the comma-separated
                // names are trimmed.
                string headerNames = context.GetInput(OptionKeys.HeaderNamesKey);

                string[] names = new string[0];
                if (!NameValidator.IsNullOrEmpty(headerNames))
                {
                    names = NameValidator.SplitAndTrim(headerNames, ",");
                }

                return names;
            }

            private static HeaderLocation ParseHeaderLocation(string value)
            {
                // Matching ignores case. Callers pass only non-null text, and anything other than
                // the six known words maps to none_vertical.
                string lower = value.ToLower();
                HeaderLocation location;
                if (lower.CompareTo("top") == 0)
                    location = HeaderLocation.top;
                else if (lower.CompareTo("bottom") == 0)
                    location = HeaderLocation.bottom;
                else if (lower.CompareTo("none") == 0)
                    location = HeaderLocation.none;
                else if (lower.CompareTo("left") == 0)
                    location = HeaderLocation.left;
                else if (lower.CompareTo("right") == 0)
                    location = HeaderLocation.right;
                else if (lower.CompareTo("nonevertical") == 0)
                    location = HeaderLocation.none_vertical;
                else 
                    location = HeaderLocation.none_vertical;

                return location;
            }
            
            private static SheetLocation ResolveSheetLocation(Workbook workbook, string sheetName)
            {
                // Accepts three forms. "Sheet#Range" splits at the first '#'. A defined name
                // matched ignoring case takes its sheet and range from the name's value, so "'My
                // Sheet'!$A$1:$C$9" gives sheet My Sheet and range A1:C9. Anything else is a plain
                // sheet name. The sheet must then exist in the workbook.
                int index = -1;
                SheetLocation location = new SheetLocation();
                location.SheetName = sheetName;
                if ((index = sheetName.IndexOf('#')) > -1)
                {
                    location.SheetName = StringUtil.Substring(sheetName, 0, index);
                    location.Range = StringUtil.Substring(sheetName, index+1);
                }
                else
                {
                    DefinedName[] names = workbook.GetDefinedNames();
                    foreach (DefinedName definedName in names)
                    {
                        String name = definedName.Name;
                        if (name.ToLower().Equals(sheetName.ToLower()))
                        {
                            String value = definedName.Value;
                            location.RangeName = name;
                            // A matched name with no '!' in its value keeps the input as the sheet
                            // name but is still flagged as a named range.
                            location.IsNamedRange = true;
                            if ((index = value.IndexOf('!')) > -1)
                            {
                                String sheetPart = StringUtil.Substring(value, 0, index);
                                if (sheetPart.StartsWith("'") && sheetPart.EndsWith("'"))
                                {
                                    // Keeps the text between the single quotes that surround a
                                    // sheet name containing spaces or special characters.
                                    sheetPart = StringUtil.Substring(sheetPart, 1, sheetPart.Length-1);
                                }

                                location.SheetName = sheetPart;
                                // '$' markers are removed so absolute references become plain
                                // ones, and the result must be a valid range reference or an error
                                // is thrown.
                                location.Range = value.Substring(index+1).Replace("$", "");
                                if (!CellAddress.IsRangeReference(location.Range))
                                {
                                    throw new MissingParameterException("Bad cell range encountered. Range: [" + value + "].");
                                }
                            }

                            // The first matching defined name wins.
                            break;
                        }
                    }
                }

                bool found = false;
                for (int i = 0; i < workbook.GetSheetCount(); i++)
                {
                    try
                    {
                        Worksheet sheet = workbook.GetSheet(i);
                        // The existence check ignores case; an empty sheet name never matches, so
                        // it is reported as a sheet that does not exist.
                        if (NameValidator.IsNullOrEmpty(location.SheetName) || !sheet.GetName().ToLower().Equals(location.SheetName.ToLower()))
                            continue;

                        found = true;
                        break;
                    }
                    catch (Exception) 
                    {
                        // A sheet whose lookup throws is skipped and the search moves on.
                        continue;
                    }
                }

                if (!found)
                {
                    String message = "The sheet " + location.SheetName + " does not exist.";

                    // The message gains a note when a range or defined name was involved, since a
                    // range can only refer to a sheet that exists.
                    if (NameValidator.IsNullOrEmpty(location.Range) == false || location.IsNamedRange)
                        message += "You can only specify a range within an existing Sheet.";

                    throw new MissingParameterException(message);
                }

                return location;
            }
            #endregion Private
        }
}
