using System;
using SNUtils = MelmeTro.MIRORELUtils;

namespace MelmeTro.Support 
{
	internal sealed class ScopeIdentityFormatter : BaseFormatter
	{
		private static string FunctionName = "SCOPE_IDENTITY";
        private CacheConnection connection;

        public ScopeIdentityFormatter(CacheConnection connection) : base(FunctionName, "String", 0, 0) { this.connection = connection; } 

        /// <summary>
        /// Returns null when nothing was inserted, when the table has no key column or the query
        /// cache is empty, or on any error.
        /// </summary>
        public override string Format(MelmeTro.MIRORELItem item, IdentityFunction function, string[] values, string[] parameters)
        {
            string syh = connection.LastInsertTable;
            if(syh == null || syh.Length <= 0)
                return null;

			try {
            	// Only the first key column found is used, read from the first row of the query
            	// cache.
            	ItemList<MelmeTro.MIRORELItem> linq = connection.GetItemsByMode(syh, 0);
				foreach (MelmeTro.MIRORELItem message in linq)
				{
					if (SNUtils.GetAsBool(message.GetAttr(SchemaHelper.IsKeyAttr)))
					{
						string syh2 = message.GetAttr(SchemaHelper.ColumnNameAttr);
						ItemList<MelmeTro.MIRORELItem> linq2 = connection.GetQueryCacheItems();
						if (linq2 != null && linq2.Size() > 0) {
							return linq2.Get(0).GetAttr(syh2);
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
