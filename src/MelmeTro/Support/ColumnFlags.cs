using System;
using System.Collections.Generic;
using System.Data;

namespace MelmeTro.Support
{
    internal static class ColumnFlags
    {
        internal static class Mode { internal const CacheManager.SchemaKind Default = CacheManager.SchemaKind.Procedure; }

        /// <summary>
        /// The schema table of a list of column items: the SchemaHelper.ColumnAttrNames columns,
        /// one row per item, each value converted to its column's type.
        /// </summary>
        public static DataTable ToSchemaTable(List<MIRORELItem> columns)
        {
            DataTable table = new DataTable();
            for (int i = 0; i < SchemaHelper.ColumnAttrNames.Length; i++)
                table.Columns.Add(SchemaHelper.ColumnAttrNames[i], SchemaHelper.ColumnAttrTypes[i]);
            foreach (MIRORELItem column in columns)
            {
                DataRow row = table.NewRow();
                foreach (DataColumn dataColumn in table.Columns)
                    row[dataColumn] = ParameterLookup.ConvertText(column.GetAttr(dataColumn.ColumnName), dataColumn.DataType, "") ?? DBNull.Value;
                table.Rows.Add(row);
            }
            return table;
        }
    }
}
