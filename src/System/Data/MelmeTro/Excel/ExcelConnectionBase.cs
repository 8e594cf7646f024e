using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using MelmeTro;
using MelmeTro.Support;

namespace System.Data.MelmeTro.Excel
{
  /// <summary>
  /// The base of ExcelConnection: its engine (one CacheConnection per connection), the column
  /// names of the DataSourceInformation table, and the schema, last-result and test-connection
  /// work done through the engine.
  /// </summary>
  public abstract class ExcelConnectionBase : DbConnection
  {
    internal static string OrderByColumnsInSelectColumn = DbMetaDataColumnNames.OrderByColumnsInSelect, SupportsNamedParametersColumn = "SupportsNamedParameters", QuotePrefixColumn = "QuotePrefix", QuoteSuffixColumn = "QuoteSuffix", ParameterMarkerColumn = "ParameterMarker";
    internal static string SupportsPositionalParametersColumn = "SupportsPositionalParameters", SupportsBatchQueriesColumn = "SupportsBatchQueries", SupportsMultipleResultsColumn = "SupportsMultipleResults", SupportsTransactionsColumn = "SupportsTransactions", SupportsSchemasColumn = "SupportsSchemas";
    internal static string SupportsCatalogsColumn = "SupportsCatalogs", IsCaseSensitiveColumn = "IsCaseSensitive", SupportsSavepointsColumn = "SupportsSavepoints", GroupByBehaviorColumn = DbMetaDataColumnNames.GroupByBehavior;
    internal static string ParameterNamePatternColumn = DbMetaDataColumnNames.ParameterNamePattern, ParameterMarkerFormatColumn = DbMetaDataColumnNames.ParameterMarkerFormat, ParameterNameMaxLengthColumn = DbMetaDataColumnNames.ParameterNameMaxLength;
    internal static string DataSourceProductNameColumn = DbMetaDataColumnNames.DataSourceProductName, DataSourceProductVersionColumn = DbMetaDataColumnNames.DataSourceProductVersion;

    /// <summary>
    /// The schema collections: name, the system table that answers it, and the column its one
    /// restriction (a name) applies to.
    /// </summary>
    private static readonly string[][] collections = new string[][] {
      new string[] { DbMetaDataCollectionNames.MetaDataCollections, null, null },
      new string[] { DbMetaDataCollectionNames.DataSourceInformation, null, null },
      new string[] { "Tables", SchemaHelper.TablesSysName, SchemaHelper.MetaTableNameAttr },
      new string[] { "Views", SchemaHelper.ViewsSysName, SchemaHelper.MetaTableNameAttr },
      new string[] { "Columns", SchemaHelper.TableColumnsSysName, SchemaHelper.TableNameAttr },
      new string[] { "Procedures", SchemaHelper.ProceduresSysName, SchemaHelper.MetaProcedureNameAttr },
      new string[] { "ProcedureParameters", CacheManager.ProcedureParametersSysName, SchemaHelper.ParameterProcedureNameAttr } };

    internal CacheConnection ConnectionEngine = new CacheConnection();

    internal abstract DataTable BuildDataSourceInformation();

    internal abstract DataTable FillSchemaTable(string commandText, string parameterName, string parameterValue, DataTable table);

    /// <summary>
    /// Runs before a new connection string is taken: it cannot change under an open connection.
    /// </summary>
    internal void EnsureClosed()
    {
      if (ConnectionEngine.IsInitialized())
        throw ExceptionTranslator.CreateError(200);
    }

    /// <summary>
    /// The attributes of the meta item of the last script the engine ran; empty when there is none.
    /// </summary>
    internal Hashtable GetLastResultAttributes()
    {
      Hashtable result = new Hashtable();
      MIRORELItem last = ConnectionEngine.GetLastItem();
      if (last != null)
        foreach (string name in last.ListAttrs())
          result[name] = last.GetAttr(name);
      return result;
    }

    /// <summary>
    /// Runs the connect script; a closed connection is opened for it and closed again.
    /// </summary>
    internal void RunTestConnection()
    {
      bool closed = !ConnectionEngine.IsInitialized();
      if (closed)
        Open();
      try
      {
        ConnectionEngine.TestConnection();
      }
      finally
      {
        if (closed)
          Close();
      }
    }

    internal DataTable BuildSchema(string collection, string[] restrictions)
    {
      if (StringUtil.EqualsIgnoreCase(collection, DbMetaDataCollectionNames.DataSourceInformation))
        return BuildDataSourceInformation();
      DataTable table = new DataTable(collection);
      if (StringUtil.EqualsIgnoreCase(collection, DbMetaDataCollectionNames.MetaDataCollections))
      {
        table.Columns.Add(DbMetaDataColumnNames.CollectionName, typeof(string));
        table.Columns.Add(DbMetaDataColumnNames.NumberOfRestrictions, typeof(int));
        table.Columns.Add(DbMetaDataColumnNames.NumberOfIdentifierParts, typeof(int));
        foreach (string[] entry in collections)
          table.Rows.Add(entry[0], entry[2] == null ? 0 : 1, entry[2] == null ? 0 : 1);
        return table;
      }
      foreach (string[] entry in collections)
      {
        if (entry[1] != null && StringUtil.EqualsIgnoreCase(collection, entry[0]))
        {
          string name = (restrictions != null && restrictions.Length > 0) ? restrictions[0] : null;
          string sql = "SELECT * FROM " + entry[1] + (name == null ? "" : " WHERE " + entry[2] + " = @" + entry[2]);
          return FillSchemaTable(sql, "@" + entry[2], name, table);
        }
      }
      throw new ArgumentException("The requested collection (" + collection + ") is not defined.");
    }
  }
}
