/*
 * Column items come either straight from the provider's schema rows or from matches against
 * supplied or base-table columns. When matched, the schema rows are overwritten from the match so
 * GetSchemaTable reports the same metadata. ReadNext and HasCurrentRow follow the underlying
 * reader. ReadValue converts each value by its item's system type unless SetConvertValues(false)
 * was called. Close closes the reader before releasing the driver.
 */
using System;
using MelmeTro;
using System.Data.Common;
using System.Collections.Generic;
using System.Data;

namespace MelmeTro.Support
{
    /// <summary>
    /// Wraps a live database reader and describes its columns as MIRORELItem entries, one per
    /// schema-table row, so ReadValue can index items by the same ordinal as the underlying reader.
    /// </summary>
    internal sealed class SchemaAwareReader : DataReader
    {
        private IDataReader reader;
        private List<MIRORELItem> items;
        private CacheDriver driver;
        /// <summary>
        /// Holds the result of the last ReadNext and stays false until the first call.
        /// </summary>
        private bool hasRow = false;
        /// <summary>
        /// When false, ConvertValue returns values as the provider gave them, apart from the two
        /// boolean marker strings.
        /// </summary>
        private bool convertValues = true;
        private DataTable schemaTable = new DataTable();

        internal SchemaAwareReader(CacheDriver cacheDriver, IDataReader dataReader, string name)
        {
            reader = dataReader;
            driver = cacheDriver;
            // Items are described straight from the provider's schema rows, without any matching.
            items = CreateItems(dataReader.GetSchemaTable());
            schemaTable = dataReader.GetSchemaTable();
        }
        internal SchemaAwareReader(CacheDriver cacheDriver, IDataReader dataReader, List<MIRORELItem> columns, CacheConnection connection)
        {
            reader = dataReader;
            driver = cacheDriver;
            schemaTable = dataReader.GetSchemaTable();


            // MapSchema edits the rows of schemaTable in place, so the stored schema carries the
            // matched metadata.
            items = MapSchema(connection, ref schemaTable, columns);
        }
        private List<MIRORELItem> MapSchema(CacheConnection connection, ref DataTable dataTable, List<MIRORELItem> columns)
        {
            List<MIRORELItem> mapped = new List<MIRORELItem>();
            Dictionary<string, List<MIRORELItem>> tableColumnsByName = new Dictionary<string, List<MIRORELItem>>();
            // Provider schema columns can be read-only. Clearing the flag lets the assignments
            // below succeed instead of throwing ReadOnlyException.
            foreach (DataColumn column in dataTable.Columns)
            {
                column.ReadOnly = false;
            }
            foreach (DataRow row in dataTable.Rows)
            {
                string baseColumnName = (row["BaseColumnName"] == DBNull.Value ? "" : (string)row["BaseColumnName"]);
                string baseTableName = (row["BaseTableName"] == DBNull.Value ? "" : (string)row["BaseTableName"]);
                MIRORELItem match = null;
                // Supplied columns are tried first. Names are compared ignoring case against the
                // base column name only, so the first item with that name is taken whatever its
                // table.
                foreach (MIRORELItem item in columns)
                {
                    if (!item.GetAttr(SchemaHelper.ColumnNameAttr).ToLower().Equals(baseColumnName.ToLower()))
                    {
                        continue;
                    }
                    match = ItemFactory.CloneItem(item);
                    break;
                }
                // If no supplied column matches, the base table's columns are searched the same
                // way. They are fetched from the connection once per uppercased table name during
                // this call.
                if (match == null && !string.IsNullOrEmpty(baseTableName))
                {
                    string upper = baseTableName.ToUpper();
                    List<MIRORELItem> tableColumns = null;
                    if (!tableColumnsByName.ContainsKey(upper))
                    {
                        tableColumns = connection.GetTableItems(upper);
                        tableColumnsByName[upper] = tableColumns;
                    }
                    else
                    {
                        tableColumns = tableColumnsByName[upper];
                    }
                    foreach (MIRORELItem tableItem in tableColumns)
                    {
                        if (!tableItem.GetAttr(SchemaHelper.ColumnNameAttr).ToLower().Equals(baseColumnName.ToLower()))
                        {
                            continue;
                        }
                        match = ItemFactory.CloneItem(tableItem);
                        break;
                    }
                }
                if (match == null)
                {
                    // An item described from the schema row leaves that row as the reader gave it.
                    mapped.Add(CreateItem(row));
                    continue;
                }
                else
                {
                    // The match keeps its metadata but takes the reader's output name, such as an
                    // alias given to a base column.
                    match.SetAttr(SchemaHelper.ColumnNameAttr, row["ColumnName"].ToString());
                }
                // Each metadata field present in the schema is overwritten with the matched item's
                // attribute. The text is parsed to an int, a bool or a CLR type as the field
                // needs.
                if (dataTable.Columns.Contains("ColumnSize"))
                {
                    row["ColumnSize"] = MIRORELUtils.GetAsInt(match.GetAttr("ColumnSize"));
                }
                if (dataTable.Columns.Contains("NumericPrecision"))
                {
                    row["NumericPrecision"] = MIRORELUtils.GetAsInt(match.GetAttr("NumericPrecision"));
                }
                if (dataTable.Columns.Contains("NumericScale"))
                {
                    row["NumericScale"] = MIRORELUtils.GetAsInt(match.GetAttr("NumericScale"));
                }
                if (dataTable.Columns.Contains("IsUnique"))
                {
                    row["IsUnique"] = MIRORELUtils.GetAsBool(match.GetAttr("IsUnique"));
                }
                if (dataTable.Columns.Contains("IsKey"))
                {
                    row["IsKey"] = MIRORELUtils.GetAsBool(match.GetAttr("IsKey"));
                }
                if (dataTable.Columns.Contains("BaseCatalogName"))
                {
                    row["BaseCatalogName"] = match.GetAttr("BaseCatalogName");
                }
                if (dataTable.Columns.Contains("BaseSchemaName"))
                {
                    row["BaseSchemaName"] = match.GetAttr("BaseSchemaName");
                }
                if (dataTable.Columns.Contains("DataType"))
                {
                    row["DataType"] = ParameterLookup.ToClrType(match.GetAttr("DataType"));
                }
                if (dataTable.Columns.Contains("AllowDBNull"))
                {
                    row["AllowDBNull"] = MIRORELUtils.GetAsBool(match.GetAttr("AllowDBNull"));
                }
                // Adding one item per schema row, in row order, keeps the index shared with the
                // reader.
                mapped.Add(match);
            }
            return mapped;
        }
        private List<MIRORELItem> CreateItems(DataTable dataTable)
        {
            List<MIRORELItem> columns = new List<MIRORELItem>();
            foreach (DataRow row in dataTable.Rows)
            {
                columns.Add(CreateItem(row));
            }
            return columns;
        }
        private MIRORELItem CreateItem(DataRow row)
        {
            // ColumnName, ColumnOrdinal and DataType are cast directly, so a DBNull in any of them
            // throws InvalidCastException. A DBNull IsKey becomes false, and a DBNull base table
            // becomes empty.
            string columnName = (string)row["ColumnName"];
            string baseTableName = (row["BaseTableName"] == DBNull.Value ? "" : (string)row["BaseTableName"]);
            bool isKey = (row["IsKey"] == DBNull.Value ? false : (bool)row["IsKey"]);
            int ordinal = (int)row["ColumnOrdinal"];
            string typeName = ParameterLookup.GetTypeName((Type)row["DataType"]);
            // Concatenating turns a DBNull or missing IsReadOnly into an empty string instead of throwing.
            bool isReadOnly = MIRORELUtils.GetAsBool(string.Concat(row.Table.Columns.Contains("IsReadOnly") ? row["IsReadOnly"] : null).ToLowerInvariant());
            string description = "";
            MIRORELItem item = SchemaHelper.CreateDescribedColumnItem(baseTableName, columnName, ordinal, typeName, isKey, isReadOnly, description);
            // IsExpression is stored as lowercased text, so True becomes "true" and DBNull becomes
            // empty.
            item.SetAttr(SchemaHelper.IsExpressionAttr, string.Concat(row["IsExpression"]).ToLowerInvariant());

            return item;
        }

        /// <summary>
        /// Chains to the name-taking constructor with an empty name.
        /// </summary>
        internal SchemaAwareReader(CacheDriver cacheDriver, IDataReader dataReader) : this(cacheDriver, dataReader, "")
        {
        }

        public override List<MIRORELItem> GetItems()
        {
            return items;
        }

        public void SetConvertValues(bool convert)
        {
            convertValues = convert;
        }

        public override object ReadValue(int index)
        {
            // The same index serves as both the reader ordinal and the item index.
            object value = reader.GetValue(index);
            MIRORELItem item = items[index];
            value = this.ConvertValue(value, item);
            return value;
        }

        private object ConvertValue(object value, MIRORELItem item)
        {
            object result;
            if (value != DBNull.Value)
            {
                string text = value as string;
                // The marker strings become booleans before any other check, even when conversion
                // is off.
                if (text != null && text == "__0_false__")
                {
                    result = false;
                }
                else if (text != null && text == "__1_true__")
                {
                    result = true;
                }
                else if (!convertValues)
                {
                    result = value;
                }
                else
                {
                    if (value != null)
                    {
                        string systemType = item.GetAttr(SchemaHelper.SystemDataTypeAttr);
                        // Any non-boolean target goes through Convert.ChangeType, so a long 5 for
                        // an Int32 column becomes int 5. An incompatible value throws there.
                        if (typeof(bool) != ParameterLookup.ToClrType(systemType))
                        {
                            value = Convert.ChangeType(value, ParameterLookup.ToClrType(systemType));
                        }
                        else if (text != null)
                        {
                            // Boolean text is matched exactly, so only "true" and "1" give true,
                            // while "True" or "yes" give false.
                            if (text != "true" && text != "1" && text != "__1_true__")
                            {
                                value = false;
                            }
                            else
                            {
                                value = true;
                            }
                        }
                        else
                        {
                            // Non-string values use Convert.ToBoolean, so 0 is false and any other
                            // number is true.
                            value = Convert.ToBoolean(value);
                        }
                    }
                    result = value;
                }
            } else
            {
                // DBNull is returned as null.
                result = null;
            }
            return result;
        }

        public override bool HasCurrentRow()
        {
            return hasRow;
        }

        public override bool ReadNext()
        {
            hasRow = reader.Read();
            return hasRow;
        }

        public override void Close()
        {
            // The reader is closed before the driver is released.
            reader.Close();
            driver.Release();
        }

        public override bool HasRows()
        {
            bool hasRows;
            // Only DbDataReader exposes HasRows, so any other IDataReader reports false even when
            // it has rows.
            if (reader is DbDataReader)
            {
                hasRows = ((DbDataReader)reader).HasRows;
            }
            else
            {
                hasRows = false;
            }
            return hasRows;
        }

        public override DataTable GetSchemaTable()
        {
            return schemaTable;
        }
    }
}
