using System;
using System.Collections.Generic;
using MelmeTro;

namespace MelmeTro.Support {
  ///<summary>Provides in-memory caching of table contents.</summary>
  internal class QueryCache {
    #region Fields
    CellKindMap<string, CacheEntry> entries = new CellKindMap<string, CacheEntry>();
    ExpiryTimer timer = null;
    CacheDriver driver = null;
    /// <summary>
    /// One cache per database name, shared by all callers in the process.
    /// </summary>
    static CellKindMap<string, QueryCache> caches = new CellKindMap<string, QueryCache>();
    static object syncRoot = new object();

    #endregion

    #region Constructors

    private QueryCache() {
      //Our timer is in here.
      timer = new ExpiryTimer(this);
      }

    #endregion

    #region Methods
    ///<summary>Retrieves an instance of this class based on database name.</summary>
    ///<param name="name">The database name.</param> 
    public static QueryCache FindCache(string name) {
      // Returns null when no cache exists for the name.
      lock (QueryCache.caches) {
        return caches.Get(name);
        }
      }

    /// <summary>
    /// Locking the map keeps two callers from each creating a cache under one name.
    /// </summary>
    public static QueryCache GetOrCreateCache(string name) {
      lock (QueryCache.caches) {
        if (caches.ContainsKey(name)) {
          return caches.Get(name);
          }
        var cache = new QueryCache();
        caches.Put(name, cache);
        return cache;
        }
      }

    //Removes the cached table with the given name
    public void Invalidate(string name) {
      // Failures are swallowed so the timer thread, which calls this, keeps running.
      try {
        this.Run(1, name);
        } catch (Exception) {
        }
      }

    public string[] GetEntryNames() {
      var names = new ItemList<string>();
      var it = this.entries.Keys();
      while (it.HasMoreElements()) {
        names.Add((string) it.NextElement());
        }
      return names.ToTypedArray(typeof(string));
      }

    public CacheEntry GetEntry(string name) {
      // Names are stored in lowercase, so lookups are case-insensitive.
      return this.entries.Get(name.ToLower());
      }
    ///<summary>Returns the cached rows for a statement, or null when the cache cannot serve it.</summary>
    public DataReader Query(CacheRequest request, SelectQuery select, int lifetime) {
      var operation = 0;
      object[] args = new object[3];
      args[0] = request;
      args[1] = select;
      args[2] = lifetime;
      // Operation 0 goes through Run so loading and reading happen under the global lock.
      return (DataReader) this.Run(operation, args);
      }

    ///<summary>Determines if we can use cache based on the statement contents (single field with * and no where clause)</summary>

    private bool CanCache(SelectQuery select) {
      // Only an unfiltered "SELECT *" qualifies, so the cached table always holds the whole source
      // table.
      return select.Columns.Size() == 1 && "*".Equals(select.Columns.Get(0).name) && select.Where == null;
      }
    ///<summary>Checks in memory to see if the cache has a copy</summary> 
    private bool HasEntry(string name) {
      return this.entries.ContainsKey(name.ToLower());
      }

    ///<summary>Inserts items from a connection into the cache</summary>

    private bool Load(CacheRequest request, SelectQuery select, int lifetime) {
      if (this.driver == null) {
        return false;
        }
      try {
        // Between Acquire and Release the rows of the source table are copied into the in-memory
        // table.
        this.driver.Acquire();
        var rows = new int[1];
        var cacheQuery = new CacheQuery(true);
        cacheQuery.TableAlias = select.TableAlias;
        request.CacheTable(this.driver, ExpressionFactory.FromStatement(cacheQuery), null, rows, false);
        // An empty or failed copy leaves no entry, so the next query tries to load again.
        if (rows[0] <= 0) {
          this.Remove(select.TableAlias);
          return false;
          }
        this.AddEntry(select.TableAlias, lifetime);
        return true;
        } catch (System.Exception) {
        return false;
        } finally {
        try {
          this.driver.Release();
          } catch (System.Exception) {}
        }
      }
    /// Updates our in-memory copy

    private void AddEntry(string name, int lifetime) {
      this.entries.Put(name.ToLower(), new CacheEntry(lifetime));
      this.timer.Start();
      }

    ///<summary>Runs a cache operation under the global lock</summary> 
    private object Run(int operation, object args) {
      // One lock for all caches serializes every cache operation, including timer-driven removal.
      lock (QueryCache.syncRoot) {
        switch (operation) {
          case 0: {
            var request = (CacheRequest) ((object[]) args) [0];
            var select = (SelectQuery) ((object[]) args) [1];
            var lifetime = (int) ((object[]) args) [2];
            // Null is returned when the cache cannot serve the statement, so the caller must fall
            // back to its own source.
            if (!this.EnsureLoaded(request, select, lifetime)) break;
            try {
              this.driver.Acquire();
              var reader = this.driver.ExecuteReader(request.statement.GetText(), ParameterLookup.ToCommandBehavior(request.commandBehavior), request.parameters);
              // The schema is taken before ReadItems closes the reader.
              var schema = reader.GetSchemaTable();
              var rows = this.ReadItems(reader);
              if (rows != null) {
                return new MappedDataReader(rows, schema,
                                  select, request.connection);
                }
              } catch (System.Exception) {
                // A failed read drops the table so a stale or partial copy is not served again.
                this.Remove(select.TableAlias);
              } finally {
              // Remove may have destroyed the driver.
              if (this.driver != null) this.driver.Release();
              }
            break;
            }

          case 1: {
            var name = (string) args;
            this.Remove(name);
            break;
            }
          }
        return null;
        }
      }
    /// Delete the cached table for just the name given

    private void Remove(string name) {
      if (this.driver == null) {
        return;
        }
      // If the delete fails the whole cache is destroyed, but the entry is still removed below.
      if (this.entries.ContainsKey(name.ToLower())) {
        try {
          var sql = "DELETE FROM \"" + name.Replace("\"", "\"\"") + "\"";
          this.driver.ExecuteNonQuery(sql, new ItemList<ColumnSpec>());
          } catch (System.Exception) {
          this.Destroy();
          }
        this.entries.Remove(name.ToLower());
        }
      // Once the last entry is gone the in-memory database is closed and the timer stopped.
      if (this.entries.Count > 0) {
        return;
        }
      this.Destroy();
      }

    private List<MIRORELItem> ReadItems(System.Data.IDataReader reader) {
      try {
        var items = new List<MIRORELItem>();
        while (reader.Read()) {
          var response = new ItemCopy();
          var columnItem = new ColumnItem(response);
          columnItem.SetPersistent(true);
          var item = columnItem;
          var i = 0;
          while (i < reader.FieldCount) {
            var fieldName = reader.GetName(i);
            var val = reader.GetValue(i);
            var attrName = ColumnParser.ToAttributeName(fieldName);
            // Null values leave the attribute unset instead of storing an empty string.
            if (val != null) item.SetAttr(attrName, val.ToString());
            i++;
            }
          items.Add(item);
          }
        return items;

        } catch (System.Exception) {
        return null;
        } finally {
        // The reader is always closed, even on failure, which returns null.
        reader.Close();
        }
      }
    /// Makes sure the table of the statement is in the cache
    private bool EnsureLoaded(CacheRequest request, SelectQuery select, int lifetime) {
      if (this.HasEntry(select.TableAlias)) {
        //Item is in cache right now, let's see if it's still good
        var entry = this.GetEntry(select.TableAlias);
        // The caller's lifetime, not the one stored at load time, decides here whether the copy is
        // still fresh.
        if (!entry.IsExpiredAfter(lifetime)) {
          return true;
          } else this.Remove(select.TableAlias);
        }
      if (!this.CanCache(select)) return false;
      // One time only for this instance of the class
      try {
        if (this.driver == null) {
          // The database lives only in memory, so every cached table is lost when the driver
          // closes.
          this.driver = new CacheDriver(SqliteDialect.SqliteProvider, "data source=file::memory:");
          this.driver.Acquire();
          }
        } catch (System.Exception) {
        this.Destroy();
        // Any failure to open the in-memory connection tears down the cache before reporting that
        // only SQLite is supported.
        throw new System.Exception("Unable to establish a connection. QueryCache only works with [" + SqliteDialect.SqliteProvider + "].");
        }
      return this.Load(request, select, lifetime);
      }
    /// Destroys the entire cache
    private void Destroy() {
      try {
        if (this.driver != null) this.driver.Close();
        } catch (System.Exception) {}
      this.driver = null;
      this.timer.Stop();
      this.entries.Clear();
      }
    #endregion
    }
}
