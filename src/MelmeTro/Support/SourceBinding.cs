/*
 * Holds the inputs of one statement: its source and target column lists, looked up by table name,
 * plus the query parameters and the connection.
 */
using System;
using MelmeTro;

namespace MelmeTro.Support
{
    public class SourceBinding
    {
        public ExpressionFactory source;
        public ItemList<MIRORELItem> sourceItems;
        public ItemList<MIRORELItem> targetItems;
        public CellKindMap<string, ItemList<MIRORELItem>> targetLookup;
        public CellKindMap<string, ItemList<MIRORELItem>> sourceLookup;
        public ItemList<ColumnSpec> parameters;
        public CacheConnection context;

        /// <summary>
        /// Returns the list under whichever key the enumeration yields last, or null for an empty
        /// map. With one entry, that is its only list.
        /// </summary>
        private ItemList<MIRORELItem> GetLastList(CellKindMap<string, ItemList<MIRORELItem>> lookup)
        {
            ItemList<MIRORELItem> result = null;
            for (EntryEnumerator enumerator = lookup.Keys(); enumerator.HasMoreElements(); )
            {
                string key = (string)enumerator.NextElement();
                result = lookup.Get(key);
            }
            return result;
        }

        public SourceBinding(ExpressionFactory statement, CellKindMap<string, ItemList<MIRORELItem>> sourceMap, CellKindMap<string, ItemList<MIRORELItem>> targetMap, ItemList<ColumnSpec> queryParameters, CacheConnection connection)
        {
            source = statement;
            sourceLookup = sourceMap;
            targetLookup = targetMap;
            // A select statement picks both lists by its lowercased table alias.
            if (statement.AsSelectStatement() != null)
            {
                string name = statement.AsSelectStatement().TableAlias.ToLower();
                targetItems = targetMap.Get(name);
                sourceItems = sourceMap.Get(name);
            }
            else if (sourceMap.Count == 1)
            {
                sourceItems = GetLastList(sourceMap);
                targetItems = GetLastList(targetMap);
            }
            parameters = queryParameters;
            context = connection;
        }
    }
}
