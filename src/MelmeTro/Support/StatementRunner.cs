using System;
using MelmeTro;

namespace MelmeTro.Support {
  internal class StatementRunner {

    public static void ExecuteStatement(AdoAction statement, MIRORELContext context, string filename) {
      // Getting the connection is outside the try, so its failure is not wrapped as an
      // "executestatement" error.
      CacheConnection connref = QueryHelper.GetConnection(filename, context);
      DataReader queryResult = null;
      try {
        statement.Run(connref);
        connref.Initialize();
        string query = context.GetInput("query");
        var paramValues = QueryHelper.BuildParameters(context);
        queryResult = QueryHelper.ExecuteQuery(connref, query, paramValues, 1);
        // Zero is reported when the result carries no affected-row count.
        int rows = 0;
        if (queryResult is CountResult) {
          rows = (queryResult as CountResult).G();
          }

        var items = connref.GetQueryCacheItems();
        var item = context.GetOutputItem();

        item.SetAttr("rows", "" + rows); //Stick number of rows modified on item

        // Only the first cached query item's attributes are copied onto the output.
        if (items != null && items.Size() > 0) {
          QueryHelper.CopyAttributes(items.Get(0), item);
          }
        context.PushItem();
        } catch (Exception ex) {
        throw new MIRORELException("executestatement", ex.Message);
        } finally {
        try {
          // The reader is released before the connection is reset; a failure in either is ignored.
          if (queryResult != null) queryResult.Close();
          connref.Reset();
          } catch (Exception) {}
        }
      }
    }
}
