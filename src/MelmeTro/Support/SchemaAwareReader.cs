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
        private bool hasRow = false;
        private bool convertValues = true;
        private DataTable schemaTable = new DataTable();

        internal SchemaAwareReader(CacheDriver cacheDriver, IDataReader dataReader, string name)
        {
            reader = dataReader;
            driver = cacheDriver;
            // The items are built from one schema table and the exposed schema from a second call,
            // so the two stay separate objects and edits to one never reach the other.
            items = CreateItems(dataReader.GetSchemaTable());
            schemaTable = dataReader.GetSchemaTable();
        }
        internal SchemaAwareReader(CacheDriver cacheDriver, IDataReader dataReader, List<MIRORELItem> miroRelItems, CacheConnection connection)
        {
            reader = dataReader;
            driver = cacheDriver;
            schemaTable = dataReader.GetSchemaTable();


            // The schema table is passed by ref and its rows are rewritten in place, so the table
            // returned by GetSchemaTable reflects the matched item attributes rather than the raw
            // reader schema.
            items = MapSchema(connection, ref schemaTable, miroRelItems);
        }
        /// <summary>
        /// Resolves each reader column to an item: first by a case-insensitive name match against
        /// the supplied items, then against the cached items of its base table, and only then by
        /// describing the raw schema row.
        /// </summary>
        private List<MIRORELItem> MapSchema(CacheConnection connection, ref DataTable dataTable, List<MIRORELItem> miroRelItems)
        {
            List<MIRORELItem> miroRelItems1 = new List<MIRORELItem>();
            Dictionary<string, List<MIRORELItem>> strs = new Dictionary<string, List<MIRORELItem>>();
            foreach (DataColumn column in dataTable.Columns)
            {
                // Schema tables from a reader can mark their columns read-only; writing ColumnSize
                // and the other attributes below would throw without clearing that flag.
                column.ReadOnly = false;
            }
            foreach (DataRow row in dataTable.Rows)
            {
                string str = (row["BaseColumnName"] == DBNull.Value ? "" : (string)row["BaseColumnName"]);
                string str1 = (row["BaseTableName"] == DBNull.Value ? "" : (string)row["BaseTableName"]);
                MIRORELItem rSItem = null;
                foreach (MIRORELItem miroRelItem in miroRelItems)
                {
                    if (!miroRelItem.GetAttr(SchemaHelper.ColumnNameAttr).ToLower().Equals(str.ToLower()))
                    {
                        continue;
                    }
                    rSItem = ItemFactory.CloneItem(miroRelItem);
                    break;
                }
                if (rSItem == null && !string.IsNullOrEmpty(str1))
                {
                    string upper = str1.ToUpper();
                    List<MIRORELItem> cs = null;
                    // Table items are fetched once per upper-cased table name and reused for later
                    // columns of the same table.
                    if (!strs.ContainsKey(upper))
                    {
                        cs = (List<MIRORELItem>)connection.GetTableItems(upper);
                        strs[upper] = cs;
                    }
                    else
                    {
                        cs = strs[upper];
                    }
                    foreach (MIRORELItem miroRelItem1 in cs)
                    {
                        if (!miroRelItem1.GetAttr(SchemaHelper.ColumnNameAttr).ToLower().Equals(str.ToLower()))
                        {
                            continue;
                        }
                        rSItem = ItemFactory.CloneItem(miroRelItem1);
                        break;
                    }
                }
                if (rSItem == null)
                {
                    // An item described from the schema row leaves that row as the reader gave it.
                    miroRelItems1.Add(CreateItem(row));
                    continue;
                }
                else
                {
                    // A cloned item keeps the reader's own column name, so an aliased column is
                    // reported under its alias and not under the base name.
                    rSItem.SetAttr(SchemaHelper.ColumnNameAttr, row["ColumnName"].ToString());
                }
                // Each attribute is copied only if the schema table has that column, since readers
                // differ in which schema columns they return.
                if (dataTable.Columns.Contains("ColumnSize"))
                {
                    row["ColumnSize"] = MIRORELUtils.GetAsInt(rSItem.GetAttr("ColumnSize"));
                }
                if (dataTable.Columns.Contains("NumericPrecision"))
                {
                    row["NumericPrecision"] = MIRORELUtils.GetAsInt(rSItem.GetAttr("NumericPrecision"));
                }
                if (dataTable.Columns.Contains("NumericScale"))
                {
                    row["NumericScale"] = MIRORELUtils.GetAsInt(rSItem.GetAttr("NumericScale"));
                }
                if (dataTable.Columns.Contains("IsUnique"))
                {
                    row["IsUnique"] = MIRORELUtils.GetAsBool(rSItem.GetAttr("IsUnique"));
                }
                if (dataTable.Columns.Contains("IsKey"))
                {
                    row["IsKey"] = MIRORELUtils.GetAsBool(rSItem.GetAttr("IsKey"));
                }
                if (dataTable.Columns.Contains("BaseCatalogName"))
                {
                    row["BaseCatalogName"] = rSItem.GetAttr("BaseCatalogName");
                }
                if (dataTable.Columns.Contains("BaseSchemaName"))
                {
                    row["BaseSchemaName"] = rSItem.GetAttr("BaseSchemaName");
                }
                if (dataTable.Columns.Contains("DataType"))
                {
                    row["DataType"] = ParameterLookup.ToClrType(rSItem.GetAttr("DataType"));
                }
                if (dataTable.Columns.Contains("AllowDBNull"))
                {
                    row["AllowDBNull"] = MIRORELUtils.GetAsBool(rSItem.GetAttr("AllowDBNull"));
                }
                miroRelItems1.Add(rSItem);
            }
            return miroRelItems1;
        }
        private List<MIRORELItem> CreateItems(DataTable dataTable)
        {
            List<MIRORELItem> miroRelItems = new List<MIRORELItem>();
            foreach (DataRow row in dataTable.Rows)
            {
                miroRelItems.Add(CreateItem(row));
            }
            return miroRelItems;
        }
        private MIRORELItem CreateItem(DataRow row)
        {
            // ColumnName and ColumnOrdinal are cast without a DBNull check, so a schema row
            // missing either throws here; BaseTableName and IsKey fall back to empty and false.
            string _ColumnName = (string)row["ColumnName"];
            string str = (row["BaseTableName"] == DBNull.Value ? "" : (string)row["BaseTableName"]);
            bool flag = (row["IsKey"] == DBNull.Value ? false : (bool)row["IsKey"]);
            int num = (int)row["ColumnOrdinal"];
            string str1 = ParameterLookup.GetTypeName((Type)row["DataType"]);
            // Concatenating turns a DBNull or missing IsReadOnly into an empty string instead of throwing.
            bool asBool = MIRORELUtils.GetAsBool(string.Concat(row.Table.Columns.Contains("IsReadOnly") ? row["IsReadOnly"] : null).ToLowerInvariant());
            string str2 = "";
            MIRORELItem item = SchemaHelper.CreateDescribedColumnItem(str, _ColumnName, num, str1, flag, asBool, str2);
            item.SetAttr(SchemaHelper.IsExpressionAttr, string.Concat(row["IsExpression"]).ToLowerInvariant());

            return item;
        }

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

        /// <summary>
        /// The value at index is converted using the item at the same index, so items must keep
        /// reader column order.
        /// </summary>
        public override object ReadValue(int index)
        {
            object value = reader.GetValue(index);
            MIRORELItem item = items[index];
            value = this.ConvertValue(value, item);
            return value;
        }

        private object ConvertValue(object value, MIRORELItem item)
        {
            object obj;
            if (value != DBNull.Value)
            {
                string str = value as string;
                // These marker strings stand for stored booleans and are turned into bool even
                // when conversion is switched off.
                if (str != null && str == "__0_false__")
                {
                    obj = false;
                }
                else if (str != null && str == "__1_true__")
                {
                    obj = true;
                }
                else if (!convertValues)
                {
                    obj = value;
                }
                else
                {
                    if (value != null)
                    {
                        string attr = item.GetAttr(SchemaHelper.SystemDataTypeAttr);
                        // Non-boolean targets go through Convert.ChangeType, which throws if the
                        // value cannot become the declared system type.
                        if (typeof(bool) != ParameterLookup.ToClrType(attr))
                        {
                            value = Convert.ChangeType(value, ParameterLookup.ToClrType(attr));
                        }
                        else if (str != null)
                        {
                            // For a boolean column, only "true" and "1" read as true; any other
                            // string, including "True", reads as false.
                            if (str != "true" && str != "1" && str != "__1_true__")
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
                            value = Convert.ToBoolean(value);
                        }
                    }
                    obj = value;
                }
            } else
            {
                // DBNull is handed to callers as null.
                obj = null;
            }
            return obj;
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
            reader.Close();
            driver.Release();
        }

        public override bool HasRows()
        {
            bool hasRows;
            // Only a DbDataReader can report rows in advance; any other reader reports none.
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
