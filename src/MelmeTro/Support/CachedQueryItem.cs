using System;
using MelmeTro;

namespace MelmeTro.Support {
  ///<summary>Represents an item whose attributes are resolved from a cached query.</summary>
  public class CachedQueryItem:MIRORELBasicItem {
    private ExpressionFactory query = null;
    private ItemList<ColumnSpec> parameters = null;
    private CacheConnection connection = null;
    public CellKindMap<string, ItemList<MIRORELItem>> itemsByName = new CellKindMap<string, ItemList<MIRORELItem>>();
    public CellKindMap<string, ItemList<MIRORELItem>> itemsByKey = new CellKindMap<string, ItemList<MIRORELItem>>();
    #region Constructors

    /// <summary>
    /// Each instance gets its own id, returned for "_hashcode" instead of querying.
    /// </summary>
    public string sessionId = IdGenerator.NewId();

    internal CachedQueryItem(ExpressionFactory queryStatement, ItemList<ColumnSpec> queryParameters, CacheConnection cacheConnection) {
      parameters = queryParameters;
      query = queryStatement;
      connection = cacheConnection;
      }
    public ExpressionFactory GetQuery() {
      return query;
      }

    ///<summary>Retrieves the value of the attribute <b>name</b>.</summary>
    /**
     <param name="name"></param>
     <returns>The string value of a particular field.</returns>
    */
    public string GetAttr(string name) {
      var statement = this.query;
      if (!name.Equals("_hashcode")) {
        // The statement is rebuilt as "*" over the same table and condition, so every column is
        // available when the attribute is resolved.
        if (this.query != null && this.query.AsCacheStatement() != null) {
          var select = new SelectQuery();
          select.Where = this.query.AsCacheStatement().Where;
          select.TableAlias = this.query.AsCacheStatement().TableAlias;
          select.Columns.Add(new QueryColumn("*"));
          statement = ExpressionFactory.FromStatement(select);
          }
        // When the second form is present it replaces the select above; if building it fails, the
        // earlier statement is kept.
        if (this.query != null && this.query.AsLoadMemoryStatement() != null) {
          try {
            statement = ExpressionFactory.Parse(this.query.AsLoadMemoryStatement().Body);
            } catch (Exception) {
            }
          }
        return QueryItem.Create().GetAttr(name, new SourceBinding(statement, this.itemsByKey, this.itemsByName, parameters, connection));
        } else {
        return sessionId;
        }
      }

    public string SetAttr(string name, string val) {
      return null;
      }

    public string[] ListAttrs() {
      var attrs = QueryItem.Create().ListAttrs();
      return attrs.ToTypedArray(typeof(String));
      }

    ///<summary>Returns the name of the source this item came from.</summary>
    /**
     <returns>The name of a DataSource that this item came from.</returns>
    */
    public string GetName() {
      return NameConstants.Query;
      }
    #endregion
    }
}
