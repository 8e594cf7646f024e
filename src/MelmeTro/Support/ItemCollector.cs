/*
 * Gathers the items passed to FireItem into a list that GetItems returns. With boolean conversion
 * off, each incoming item is marked persistent and stored as is. With it on, the first item starts
 * a scan for columns whose type name begins with "bool": first the context's metadata item, then,
 * unless skipScan was passed, every configured column query. Each item is then copied and those
 * columns are rewritten as "1" or "0". ClearContext drops the context and the list, so the
 * conversion branch stores nothing after it.
 */
using System;
using MelmeTro;

namespace MelmeTro.Support {
  internal sealed class ItemCollector:MelmeTro.MIRORELCallback {
    private MIRORELItem metaItem;
    private ObjectList items = new ObjectList();
    private ObjectList names = new ObjectList();
    private ObjectList types = new ObjectList();
    private ObjectList booleanColumns = new ObjectList();
    private int count = 0;
    private bool skipColumnScan;
    private bool convertBooleans = false;
    private MIRORELContext context = null;
    public ItemCollector(MIRORELContext ctx, bool skipScan) {
      context = ctx;
      skipColumnScan = skipScan;
      }

    public void ClearContext() {
      context = null;
      items = null;
      }

    public void FireItem(MIRORELItem incomingItem) {
      if (!convertBooleans) {
        ((ColumnItem) incomingItem).SetPersistent(true);
        items.Add(incomingItem);
        count++;
        } else {
        if (context != null && items != null) {
          // The column scan runs only while count is 0, so the boolean column list is built once,
          // on the first item, and reused for every later item.
          if (count == 0) {

            //When getting the metadata, find all Boolean columns so their values can be written as 1/0

            metaItem = context.CreateItem();
            metaItem.CopyFrom(context.GetMetaItem());
            var attrs = ((ColumnItem) metaItem).Unwrap();
            types = attrs.GetValues("info:attr@xs:type", false);
            names = attrs.GetValues("info:attr@name", false);
            booleanColumns = new ObjectList();
            // Types and names are paired by index, so the metadata scan is skipped unless both
            // lists exist and have the same size.
            if (types != null && names != null && types.Size() == names.Size()) {
              for (int i = 0; i < types.Size(); i++) {
                // The match ignores case and checks only the prefix, so "boolean" and "Bool" both
                // count.
                if (types.Get(i).ToString().ToLower().StartsWith("bool")) {
                  booleanColumns.Add(names.Get(i));
                  }
                }
              }
            if (!skipColumnScan) { //Looking for customized types
              var columnSet = ((ContextWrapper) context).GetEngineState().Config.ColumnQueries;
              var keys = columnSet.Keys();
              while (keys.HasMoreElements()) {
                var fields = ((ColumnQuery) columnSet.Get(keys.NextElement())).Fields;
                for (int i = 0; i < fields.Size(); i++) {
                  var column = (ColumnInfo) fields.Get(i);
                  if (column.TypeName.ToString().ToLower().StartsWith("bool")) {
                    booleanColumns.Add(column.Name);
                    }
                  }
                }
              }
            }

          //We need to do the copy, vs. just putting pItem into the list, otherwise all the MIRORELItems have the same value in them.
          var item = context.CreateItem();
          var source = ((ColumnItem) incomingItem).Unwrap();
          var target = ((ColumnItem) item).Unwrap();
          target.CopyFrom(source, false);
          for (int i = 0; i < booleanColumns.Size(); i++) {
            String name = (string) booleanColumns.Get(i);
            var value = target.Get(name);
            // Only a case-insensitive "true" becomes "1". A missing value or any other text, such
            // as "yes", becomes "0", so every listed column ends up set.
            if (value != null && StringUtils.EqualsIgnoreCase(value, "true")) {
              target.Set(name, "1");
              } else {
              target.Set(name, "0");
              }
            }

          items.Add(item);
          count++;
          }
        }
      }

    internal ObjectList GetItems() {
      return this.items;
      }

    /// <summary>
    /// Returns the metadata copy made on the first converted item, and null until then.
    /// </summary>
    internal MIRORELItem GetScratchItem() {
      return metaItem;
      }
    }
}
