/*
 * Runs the context's "query" input as a text command on a named connection and stores the affected
 * row count on the output item as "rows". If the connection holds any query-cache items, the first
 * one's attributes are copied onto the output item, which is then pushed. Failures are rethrown as
 * a MIRORELException tagged "executestatement", and the reader is closed and the connection reset
 * either way.
 */
using System;
using System.Data;
using MelmeTro;

namespace MelmeTro.Support {
  internal class StatementRunner {

    public static void ExecuteStatement(AdoAction action, MIRORELContext context, string connectionName) {
      CacheConnection connection = QueryHelper.GetConnection(connectionName, context);
      DataReader queryResult = null;
      try {
        action.Run(connection);
        connection.Initialize();
        string query = context.GetInput("query");
        var paramValues = QueryHelper.BuildParameters(context);
        queryResult = QueryHelper.ExecuteQuery(connection, query, paramValues, (int)CommandType.Text);
        int rows = 0;
        // Rows stays 0 unless the result is a CountResult.
        if (queryResult is CountResult) {
          rows = (queryResult as CountResult).GetRowsAffected();
          }

        var items = connection.GetQueryCacheItems();
        var item = context.GetOutputItem();

        item.SetAttr("rows", "" + rows); //Stick number of rows modified on item

        if (items != null && items.Size() > 0) {
          QueryHelper.CopyAttributes(items.Get(0), item);
          }
        context.PushItem();
        } catch (Exception ex) {
        throw new MIRORELException("executestatement", ex.Message);
        } finally {
        try {
          if (queryResult != null) queryResult.Close();
          connection.Reset();
          } catch (Exception) {}
        }
      }
    }
}
