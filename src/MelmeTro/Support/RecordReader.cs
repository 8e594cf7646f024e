/*
 * Presents a list of attribute items as a forward-only result set, where each item in rows is one
 * row and its attributes become columns. The constructor loads optional table metadata from the
 * connection, then InitializeColumns and AddColumns scan every row to build the column list,
 * filtered by the procedure's info:output values when there are any. Attributes with several
 * values are split into numbered columns, which GetValue maps back to the attribute. Callers step
 * with MoveNextRow, starting before the first row, read by column position with GetValue, and call
 * Reset to drop the rows.
 */
using System;
using System.Data;
using System.Collections.Generic;
using MelmeTro;

namespace MelmeTro.Support {
    /// <summary>A DataReader is a result set of data returned from a Driver.</summary>
    internal class RecordReader : CommandResult { 
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // Connection the data was read from.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        private CacheConnection connection;

        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // A list of fields being represented.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        private ItemList<MIRORELItem> columns = new ItemList<MIRORELItem>();

        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // The rows being read.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        private ItemList<MIRORELItem> rows = null;

        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // Variable to hold the metadata for the table being queried.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        private ItemList<MIRORELItem> metadata = new ItemList<MIRORELItem>();

        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // Index pointer to keep track of the current row.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        private int rowIndex = -1;

        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // This field contains a string which will be used to join the values of  
        // multi-valued attributes that are returned in the source result.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        private string separator = ";"; //$NON-NLS-1$

        private LookupMap<int, int> multiFieldMap = new LookupMap<int, int>();

        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // Constructor.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        public RecordReader(String table, ItemList<String> selectedColumns, ItemList<MIRORELItem> rows, MIRORELItem procedure, CacheConnection connection) {
            this.rows = rows;
            this.connection = connection;

            // If the lookup throws, metadata keeps its empty initial list and CreateColumn falls
            // back to SchemaHelper.DefaultLength for every column.
            try {
                metadata = connection.GetItemsForProcedure(table);
            } catch (Exception) {
                // Ignore metadata parsing issues.
            }

            // When the connection reports itself cached, singleValue caps each attribute at one
            // column.
            this.InitializeColumns(table, selectedColumns, procedure, connection.IsCached());
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // This function determines the columns returned by the query.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        private void InitializeColumns(String table, ItemList<String> selectedColumns, MIRORELItem procedure, bool singleValue) {
            bool selectAll = false;
            columns.Clear();

            // An empty selection counts the same as one made of only *.
            if (selectedColumns.Size() == 0 || selectedColumns.IndexOf("*") >= 0)
            {
                selectAll = true;
            }

            StringList dataTypes = null;
            StringList outputs = null;
            StringList descriptions = null;
            // The procedure must be an IItemAttributes or the cast throws; without a procedure
            // outputs stays null and AddColumns turns filtering off.
            if (procedure != null)
            {
                FeedResponse response = ((IItemAttributes)procedure).Unwrap();
                dataTypes = response.GetValues("info:output@datatype", false); //$NON-NLS-1$
                outputs = response.GetValues("info:output", false); //$NON-NLS-1$
                descriptions = response.GetValues("info:output@description", false); //$NON-NLS-1$
            }

            // Example: a selection of * and name has two entries with one being *, so it throws.
            if (selectAll)
            {
                if (selectedColumns.Size() > 1)
                {
                    throw new MIRORELException("", "'*' must be the only column in the query when used."); //$NON-NLS-1$ //$NON-NLS-2$ ; 
                }
            }

            this.AddColumns(table, dataTypes, outputs, descriptions, singleValue);
        }

        private void AddColumns(String table, StringList dataTypes, StringList outputs, StringList descriptions, bool singleValue) {
            // With no rows no columns are created, so ToDataTable describes an empty schema.
            if (rows.Size() == 0) {
                return;
            }

            // Filtering keeps only attributes named in outputs; it is off when there are no
            // outputs or when any output contains *, and then every attribute becomes a column.
            bool filter = true;
            if (outputs != null && outputs.Size() > 0) {
                for (int i = 0; i < outputs.Size(); i++) {
                    String output = (String)outputs.GetAt(i);

                    if (output.Contains("*")) //$NON-NLS-1$
                    {
                        columns.Clear();
                        filter = false;
                    }
                }
            }
            else {
                filter = false;
            }

            int ordinal = 0;
            ItemList<String> added = new ItemList<String>();

            // Columns appear in first-seen order across all rows and added stops repeats. Example:
            // row one has a and b, row two has b and c, giving a at ordinal 0, b at 1 and c at 2.
            for (int r = 0; r < rows.Size(); r++) {
                MIRORELItem row = rows.Get(r);
                String[] names = row.ListAttrs();

                for (int n = 0; n < names.Length; n++) {
                    String name = names[n];

                    if (!filter || this.IsRequested(outputs, name)) {
                        int count = row.GetAttrCount(name);

                        // Example: on a cached connection tag with three values yields only the
                        // column tag, and GetValue then returns all three values joined.
                        if (singleValue) {
                            count = count > 0 ? 1 : 0;
                        }

                        // An attribute with several values gets a base column named name#,
                        // followed by one column per value. For example, three values of tag give
                        // tag#, then tag#1, tag#2 and tag#3.
                        if (count > 1) {
                            String baseName = name + "#"; //$NON-NLS-1$
                            if (!added.Contains(baseName)) {
                                MIRORELItem column = this.CreateColumn(table, baseName, ordinal++);
                                columns.Add(column);
                                added.Add(baseName);
                            }
                        }

                        // A single-valued attribute keeps its plain name; only attributes with
                        // more than one value get numbered names.
                        for (int v = 0; v < count; v++) {
                            String columnName;

                            if (count > 1) {
                                columnName = name + "#" + NameValidator.FormatInt(v + 1); //$NON-NLS-1$
                            }
                            else {
                                columnName = name;
                            }

                            if (!added.Contains(columnName)) {
                                MIRORELItem column = this.CreateColumn(table, columnName, ordinal++);

                                columns.Add(column);
                                added.Add(columnName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Size comes from the info:columnsize of the metadata entry whose info:name matches the
        /// full column name ignoring case, so tag#1 is looked up as tag#1, not tag.
        /// </summary>
        private MIRORELItem CreateColumn(String table, String name, int ordinal) {
            MIRORELItem info = this.FindMetadata(name);

            String size = null;
            if (info != null) {
                size = info.GetAttr("info:columnsize"); //$NON-NLS-1$
            }

            if (size == null || size.Length == 0) {
                size = SchemaHelper.DefaultLength;
            }

            // Every column is declared with the type string, whatever the metadata holds.
            return SchemaHelper.BuildColumnItem(table, name, size, ordinal, "string", false, true, (string)null, "", "", "");
        }

        private MIRORELItem FindMetadata(String name) {
            foreach(MIRORELItem info in metadata) {
                if (StringUtil.EqualsIgnoreCase(name, info.GetAttr("info:name"))) { //$NON-NLS-1$
                    return info;
                }
            }

            return null;
        }

        /// <summary>
        /// An output ending in # is compared without it, so the output tag# requests the attribute
        /// tag.
        /// </summary>
        private bool IsRequested(StringList outputs, String name) {
            for (int i = 0; i < outputs.Size(); i++) {
                String output = (String)outputs.GetAt(i);

                if (output.EndsWith("#")) //$NON-NLS-1$
                {
                    output = StringUtil.Substring(output, 0, output.Length - 1);
                }

                if (StringUtil.EqualsIgnoreCase(name, output)) {
                    return true;
                }
            }

            return false;
        }
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // Get the metadata for the fields being read.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        public override System.Collections.Generic.List<MIRORELItem> GetItems() {
            // The cast works only while ItemList is a List<MIRORELItem>. The live list is returned, so
            // callers that change it also change this reader.
            return columns;
        }

        /// <summary>
        /// QueryHelper.WriteResultWithMeta reads name, data type, ordinal and key flag from each
        /// row of this table, then reads values through GetValue by the same column positions.
        /// </summary>
        public override System.Data.DataTable ToDataTable() {
            return ColumnFlags.ToSchemaTable((System.Collections.Generic.List<MIRORELItem>)columns);
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // This function moves the an iterator to the next element in the list and stops if there are no more elements to move to.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        public override bool MoveNextRow() {
            // rowIndex starts at -1, so the first call moves to row 0; once past the end every
            // later call returns false.
            if (rows == null) {
                return false;
            }

            this.rowIndex++;
            return this.rowIndex < rows.Size();
        }

        /// <summary>
        /// True only between a successful MoveNextRow and the end of the rows.
        /// </summary>
        public override bool HasCurrentRow() {
            if (rows == null) {
                return false;
            }

            if (rowIndex < 0) {
                return false;
            }

            if (rowIndex >= rows.Size()) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the column name back to an attribute of the current row; the row is picked by
        /// rowIndex, so MoveNextRow must have returned true first.
        /// </summary>
        public override Object GetValue(int index) {
            if (index < 0 || index >= columns.Size()) {
                throw new Exception("IndexOutOfRangeException"); //$NON-NLS-1$
            }
			
            MIRORELItem column = columns.Get(index);
            String name = column.GetAttr(SchemaHelper.ColumnNameAttr, 0);

            // A column name#n holds value n of the attribute name, and the column name# all of
            // its values.
            int hashIndex = name.LastIndexOf('#');
            int number = 0;
            // Examples: tag#2 gives name tag and number 2; tag# gives tag with number 0; a#b fails
            // to parse, so the name stays a#b.
            if (hashIndex >= 0 && (hashIndex == name.Length - 1 || int.TryParse(name.Substring(hashIndex + 1), out number))) {
                name = name.Substring(0, hashIndex);
            }

            MIRORELItem row = rows.Get(rowIndex);
            Object value = null;

            // A missing attribute gives null, a numbered column gives that value, and otherwise a
            // single value is returned as is.
            int count = row.GetAttrCount(name);
            if (count == 0) {
                value = null;
            }
            else if (number > 0) {
                value = row.GetAttr(name, number - 1);
            }
            else if (count == 1) {
                value = row.GetAttr(name);
            }
            else {
                // Several values are joined with each one followed by separator, so a, b and c
                // give a;b;c; with a trailing semicolon.
                System.Text.StringBuilder builder = new System.Text.StringBuilder();

                for (int i = 0; i < count; i++) {
                    builder.Append(row.GetAttr(name, i));
                    builder.Append(separator);
                }
				
                value = builder.ToString();
            }

            return value;
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // This function releases the rows and resets the row pointer.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        public override void Reset() {
            // After this MoveNextRow and HasCurrentRow return false; the column list is kept.
            rows = null;
            rowIndex = -1;
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        // This function returns true if there is atleast one row of data.
        //////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        public override bool HasRows() {
            return rows.Size() > 0;
        }
    }

}
