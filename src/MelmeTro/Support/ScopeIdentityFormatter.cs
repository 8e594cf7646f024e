/*
 * Reports the key value of the most recent insert. It reads the columns of the connection's last
 * insert table and, at the first key column that has cached rows, returns that column's value from
 * the first row in the query cache.
 */
using System;
using SNUtils = MelmeTro.MIRORELUtils;

namespace MelmeTro.Support 
{
	internal sealed class ScopeIdentityFormatter : BaseFormatter
	{
		private static string FunctionName = "SCOPE_IDENTITY";
        private CacheConnection connection;

        public ScopeIdentityFormatter(CacheConnection connection) : base(FunctionName, "String", 0, 0) { this.connection = connection; } 

        public override string Format(MelmeTro.MIRORELItem item, IdentityFunction function, string[] values, string[] parameters)
        {
            string tableName = connection.LastInsertTable;
            // Without a recorded insert table there is nothing to look up, so the result is null.
            if(tableName == null || tableName.Length <= 0)
                return null;

			try {
            	ItemList<MelmeTro.MIRORELItem> columns = connection.GetItemsByMode(tableName, 0);
				foreach (MelmeTro.MIRORELItem column in columns)
				{
					if (SNUtils.GetAsBool(column.GetAttr(SchemaHelper.IsKeyAttr)))
					{
						string keyColumn = column.GetAttr(SchemaHelper.ColumnNameAttr);
						ItemList<MelmeTro.MIRORELItem> cachedRows = connection.GetQueryCacheItems();
						// An empty query cache moves the loop on to later key columns; any
						// exception is swallowed and null is returned.
						if (cachedRows != null && cachedRows.Size() > 0) {
							return cachedRows.Get(0).GetAttr(keyColumn);
						}
					}
				}
			}
			catch (Exception) {
			}

			return null;
		}
	}
}
