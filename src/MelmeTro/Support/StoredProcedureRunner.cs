/*
 * Runs the context's "procedure" input as a stored procedure on a named connection and writes the
 * result rows to the context through QueryHelper.WriteRows. Any failure, including one while
 * getting the connection, is rethrown as a MIRORELException tagged "executesp".
 */
using System;
using System.Data;
using MelmeTro;

namespace MelmeTro.Support {
  internal class StoredProcedureRunner {
    public static void ExecuteProcedure(AdoAction action, MIRORELContext context, string connectionName) {
      CacheConnection connection = null;
      try {
        connection = QueryHelper.GetConnection(connectionName, context);
        action.Run(connection);
        connection.Initialize();
        string procedureName = context.GetInput("procedure");
        var paramValues = QueryHelper.BuildParameters(context);
        var result = QueryHelper.ExecuteQuery(connection, procedureName, paramValues, (int)CommandType.StoredProcedure);
        QueryHelper.WriteRows(result, context);
        return;
        } catch (Exception ex) {
        throw new MIRORELException("executesp", ex.Message);
        } finally {
        try {
          // Connection is still null if GetConnection threw, and any exception from Reset is
          // swallowed here.
          if (connection != null) connection.Reset();
          } catch (Exception) {}
        }
      }
    }
}
