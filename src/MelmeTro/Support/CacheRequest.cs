/*
 * Runs one parsed statement either against the live source through commandBuilder or against a
 * local cache driver, and returns a CommandResult. Execute first sets this query's filters and
 * table maps on the shared connection. ExecuteStatement then picks a path by statement kind and
 * connection mode: meta queries go to the cache source, memory and load-memory statements to a
 * cache driver, system tables to a query scope, and other online statements to the command
 * builder, optionally through the query cache. Online results can be wrapped in a CallbackReader
 * whose callbacks copy each row into the cache or an index. rowsAffected is a one-element slot
 * that the helpers write counts into.
 */
namespace MelmeTro.Support {
    using System;
    using System.Data;
    internal class CacheRequest {
        public Statement statement;
        public CommandBuilder commandBuilder;
        public CacheConnection connection;
        public int commandBehavior;
        /// <summary>
        /// Shared by the filters built in Execute and by every execution path, so parameters are
        /// bound once per request.
        /// </summary>
        public ItemList<ColumnSpec> parameters = new ItemList<ColumnSpec>();
        /// <summary>
        /// Any value other than Text skips all statement-kind dispatch: it goes straight to
        /// BuildCommand, or fails with error 450 when offline.
        /// </summary>
        public int commandType = (int)CommandType.Text;
        /// <summary>
        /// A one-element array used as an out slot so helpers can report a count while returning a
        /// CommandResult; -1 marks a count that is not known.
        /// </summary>
        public int[] rowsAffected = new int[] { -1 };
        /// <summary>
        /// Sets the builder's statement and the connection's primary and secondary filters and
        /// table maps from this query before anything runs, then records the final result on the
        /// connection through SetCacheItemHolder.
        /// </summary>
        public CommandResult Execute(Statement query) {
            statement = query;
            commandBuilder.SetStatement(query);
            rowsAffected[0] = -1;
            connection.PrimaryFilter = new CachedQueryItem(query, parameters, connection);
            connection.SecondaryFilter = new QueryColumnItem(query, parameters);
            connection.LoadTableMaps(query);
            CommandResult result = this.ExecuteStatement(commandBehavior, rowsAffected);
            // A statement that returns no rows, run as text and not as an offline passthrough, has
            // its reader closed with Close() and replaced by an EmptyResult carrying only the
            // affected-row count.
            if(!(ReturnsRows(statement) || commandType != (int)CommandType.Text || connection.IsOffline() && connection.IsQueryPassthrough())) {
                result.Close();
                result = new EmptyResult(rowsAffected[0]);
            }
            connection.SetCacheItemHolder(result);
            return result;
        }
        /// <summary>
        /// Branch order decides the path. Meta, memory and load-memory statements and system tables
        /// are checked before the offline test, so they take their own path in either mode. For
        /// example, an offline, non-passthrough SELECT on an ordinary table is not cache-named, so
        /// ToCacheStatement renames its table with ToCacheName and RunCacheQuery reads it from the
        /// cache.
        /// </summary>
        private CommandResult ExecuteStatement(int behavior, int[] rows) {
            // Starts at 0 so that paths which report no count leave 0, not the -1 set by Execute.
            rows[0] = 0;
            if(commandType == (int)CommandType.Text) {
                if(statement.AsMetaStatement() != null)
                    return this.ExecuteSourceQuery();
                else if(statement.AsMemoryStatement() != null)
                    return this.ExecuteCacheQuery(behavior, parameters, rows);
                else if(statement.AsLoadMemoryStatement() != null) {
                    // Offline, a load-memory statement does nothing and returns an empty result
                    // without touching the live source.
                    if(this.IsOffline())
                        return new EmptyResult();
                    return this.ExecuteCacheStatement();
                }
                else if(IsSystemTable(statement))
                    return this.ExecuteSystemQuery();
                else if(this.IsOffline())
                    if(connection.IsQueryPassthrough()) {
                        CacheDriver cache = connection.cacheDriver;
                        cache.Acquire();
                        try {
                            System.Data.IDataReader reader = cache.ExecuteReader(statement.GetStoredText(), ParameterLookup.ToCommandBehavior(behavior), parameters);
                            return new SchemaAwareReader(cache, reader, new ItemList<MelmeTro.MIRORELItem>(), connection);
                        }
                        catch(System.Exception ex) {
                            cache.Release();
                            throw DataErrors.WrapException(ex);
                        }
                    }
                    else if(statement.AsCacheStatement() != null) {
                        rows[0] = 0;
                        return new EmptyResult();
                    }
                    else {
                        // Offline, only row-returning statements can be answered from the cache;
                        // any other kind fails with error 450.
                        if(!ReturnsRows(statement))
                            throw DataErrors.CreateError(450);
                        Statement cacheStatement = this.ToCacheStatement(statement);
                        return this.RunCacheQuery(cacheStatement, behavior, parameters, rows);
                    }
                else if(this.IsCacheStatement(statement))
                    return this.RunCacheQuery(statement, behavior, parameters, rows);
                else if(statement.AsCacheStatement() != null)
                    return this.RunCacheStatement(statement, parameters, rows);
                else {
                    CommandResult result = null;
                    QueryCache queryCache = connection.queryCache;
                    // The query cache is used only when online, when behavior bit 2 is clear, and
                    // when the select has no joined tables.
                    if(queryCache != null && !connection.IsOffline() && (behavior & 2) == 0 && statement.AsSelectStatement() != null && statement.AsSelectStatement().Tables.Size() <= 0) {
                        SelectQuery select = statement.AsSelectStatement();
                        result = queryCache.Query(this, select, connection.queryCacheSize);
                    }
                    // Falls back to the command builder when the query cache was not used or
                    // returned null.
                    if(result == null)
                        result = this.BuildCommand(behavior, parameters, rows);
                    // Caching is applied before indexing, so when both are on, the index wrapper
                    // ends up outermost around the cache wrapper.
                    if(this.IsAutoCache())
                        result = this.WrapForCaching(connection.cacheDriver, result);
                    // The AutoIndex option is compared to "true" in lower case; an absent value or
                    // any other value skips indexing.
                    if(connection.GetOption("AutoIndex") != null && connection.GetOption("AutoIndex").ToLower().Equals("true"))
                        result = this.WrapForIndexing(result);
                    return result;
                }
            }
            else if(this.IsOffline())
                throw DataErrors.CreateError(450);
            return this.BuildCommand(behavior, parameters, rows);
        }
        private CommandResult BuildCommand(int behavior, ItemList<ColumnSpec> commandParameters, int[] rows) {
            return commandBuilder.BuildCommand(behavior, commandParameters, rows);
        }
        /// <summary>
        /// Does nothing unless the IndexLocation option is non-empty. Columns come from the result
        /// itself when the table kind is None, otherwise from the connection's table items. When
        /// the columns do not match the query and CachePartial is not set, the result is returned
        /// unwrapped; caching throws in that case instead.
        /// </summary>
        private CommandResult WrapForIndexing(CommandResult result) {
            if(!NameValidator.IsNullOrEmpty(connection.GetOption("IndexLocation"))) {
                var index = new IndexWriter(connection.GetOption("IndexLocation"), connection.GetOption("Location"));
                SelectQuery select = statement.AsSelectStatement();
                if(!(index == null) && !(select == null)) {
                    bool matches = false;
                    var tableName = SchemaHelper.FromCacheName(select.TableAlias);
                    var kind = SchemaHelper.GetTableKind(connection.GetLocation(), select.TableAlias);
                    ItemList<MelmeTro.MIRORELItem> columns = null;
                    if(kind == TableLocation.None) {
                        columns = (ItemList<MelmeTro.MIRORELItem>)result.GetItems();
                    }
                    else {
                        columns = connection.GetTableItems(tableName);
                    }
                    matches = SchemaHelper.ColumnsMatchQuery(select, columns);
                    bool cachePartial = MelmeTro.MIRORELUtils.GetAsBool(connection.GetOption(CacheConnection.CachePartialOption));
                    if(matches || cachePartial) {
                        index.BeginChangeSet(tableName, columns);
                        try {
                            // Each row read is upserted into the index with the writer context.
                            // The end callback closes the change set with the success flag it
                            // receives.
                            result = new CallbackReader(result, row => index.Upsert(row, connection.MirorelWriterInstance.GetContext()), ok => index.EndChangeSet(ok));
                        }
                        catch(System.Exception) {
                            index.EndChangeSet(false);
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the result unchanged when no cache driver is given or the statement is not a
        /// select.
        /// </summary>
        internal CommandResult WrapForCaching(CacheDriver cache, CommandResult result) {
            if(cache != null) {
                SelectQuery select = statement.AsSelectStatement();
                if(select != null) {
                    bool matches = false;
                    var tableName = SchemaHelper.FromCacheName(select.TableAlias);
                    var kind = SchemaHelper.GetTableKind(connection.GetLocation(), tableName);
                    ItemList<MelmeTro.MIRORELItem> columns = null;
                    if(kind == TableLocation.None) {
                        columns = (ItemList<MelmeTro.MIRORELItem>)result.GetItems();
                    }
                    else {
                        columns = connection.GetTableItems(tableName);
                    }
                    matches = SchemaHelper.ColumnsMatchQuery(select, columns);
                    bool cachePartial = MelmeTro.MIRORELUtils.GetAsBool(connection.GetOption(CacheConnection.CachePartialOption));
                    if(matches || cachePartial) {
                        // Begins the connection's cache log with truncate false, so rows are
                        // merged into the cached table rather than replacing it.
                        connection.WriteCacheBegin(tableName, columns, false);
                        cache.BeginChangeSet(tableName, columns);
                        try {
                            // Every row read is written to the connection's cache log and upserted
                            // into the cache. The end callback closes the log and the change set,
                            // passing on the success flag.
                            result = new CallbackReader(result, row => {
                                        connection.WriteCacheInsert(tableName, row);
                                        cache.Upsert(row);
                                    }, ok => {
                                        connection.WriteCacheEnd(tableName);
                                        cache.EndChangeSet(ok);
                                    });
                        }
                        catch(System.Exception) {
                            connection.WriteCacheEnd(tableName);
                            cache.EndChangeSet(false);
                        }
                    }
                    else {
                        // Caching a select whose columns do not match the table, with CachePartial
                        // off, fails with error 500 instead of writing an incomplete cache table.
                        throw DataErrors.CreateErrorWithDetail(500, "Unable to cache partial columns.");
                    }
                }
            }
            return result;
        }
        private bool IsAutoCache() {
            return connection.IsAutoCache();
        }
        /// <summary>
        /// Requires a configured cacheDriver. It passes writeCache true, so the connection's cache
        /// log is written along with the cache.
        /// </summary>
        private CommandResult RunCacheStatement(Statement query, ItemList<ColumnSpec> queryParameters, int[] rows) {
            CacheDriver cache = connection.cacheDriver;
            if(cache == null)
                throw new System.Exception("Cannot execute command from cache if it has not been configured.");
            return this.CacheTable(cache, query, queryParameters, rows, true);
        }
        /// <summary>
        /// Copies the whole source table named by the D statement into the cache with a SELECT *,
        /// keeping its filter. rows[0] ends as the number of rows copied; a failed copy stays at 0
        /// and throws its error.
        /// </summary>
        public CommandResult CacheTable(CacheDriver cache, Statement query, ItemList<ColumnSpec> queryParameters, int[] rows, bool writeCache) {
            rows[0] = 0;
            Statement selectAll = this.CreateSelectAll(query);
            var tableName = query.Statement.TableAlias;
            var cacheName = tableName;
            ItemList<MelmeTro.MIRORELItem> columns = connection.GetTableItems(tableName);
            // The builder's statement is replaced with the SELECT * and is not restored
            // afterwards.
            commandBuilder.SetStatement(selectAll);
            // The primary filter is swapped for one built from the SELECT * only when a query
            // cache exists. The finally block restores the previous filter on success and on
            // failure.
            CachedQueryItem previousFilter = connection.PrimaryFilter;
            if(connection.queryCache != null)
                connection.PrimaryFilter = new CachedQueryItem(selectAll, queryParameters, connection);
            // Runs with behavior 0, so the query-cache bit tested in ExecuteStatement plays no
            // part here.
            CommandResult reader = commandBuilder.BuildCommand(0, queryParameters, rows);
            bool truncate;
            int count;
            try {
                truncate = query.AsCacheStatement().Truncate;
                if(writeCache) {
                    connection.WriteCacheBegin(cacheName, columns, truncate);
                }
                cache.BeginChangeSet(cacheName, columns);
                // A truncating copy empties the cache table first and then uses plain inserts. A
                // non-truncating copy upserts each row so that existing keys are replaced.
                if(truncate) {
                    cache.ClearTable();
                }
                // count rises once per row read; for three source rows, rows[0] ends as 3.
                for(count = 0; reader.ReadNext(); count++) {
                    if(writeCache) {
                        connection.WriteCacheInsert(cacheName, reader);
                    }
                    if(truncate) {
                        cache.Insert(reader);
                    }
                    else {
                        cache.Upsert(reader);
                    }
                }
                if(writeCache) {
                    connection.WriteCacheEnd(cacheName);
                }
                cache.EndChangeSet(true);
                rows[0] = count;
            }
            catch(System.Exception ex) {
                if(writeCache) {
                    connection.WriteCacheEnd(cacheName);
                }
                cache.EndChangeSet(false);
                throw DataErrors.WrapException(ex);
            }
            finally {
                reader.Close();
                connection.PrimaryFilter = previousFilter;
            }
            // The copy returns no rows; callers learn the count only through rows.
            return new EmptyResult();
        }
        /// <summary>
        /// Builds a SELECT * over the cache statement's table, keeping its Where clause, so only
        /// the filtered rows are copied.
        /// </summary>
        private Statement CreateSelectAll(Statement query) {
            SelectQuery select = new SelectQuery();
            select.TableAlias = query.AsCacheStatement().TableAlias;
            select.Columns.Add(new Column("*"));
            select.Where = query.AsCacheStatement().Where;
            return Statement.FromStatement((TableSpec)select);
        }
        /// <summary>
        /// True only when the statement has a table spec and its table name passes
        /// SchemaHelper.IsCacheName; statements without a table spec give false.
        /// </summary>
        private bool IsCacheStatement(Statement query) {
            bool result;
            if(query.Statement == null) {
                result = false;
            }
            else {
                string tableName = query.Statement.TableAlias;
                result = SchemaHelper.IsCacheName(tableName);
            }
            return result;
        }
        private CommandResult RunCacheQuery(Statement query, int queryBehavior, ItemList<ColumnSpec> queryParameters, int[] rows) {
            CacheDriver cache = connection.cacheDriver;
            if(cache == null)
                throw new System.Exception("Cannot execute command from cache if it has not been configured.");
            return this.QueryCacheTable(cache, query, queryBehavior, queryParameters, rows);
        }
        /// <summary>
        /// Converts the cache name back to the base table name and writes it into the statement in
        /// place, so the caller's statement is changed. The driver stays acquired for a
        /// row-returning read; for a non-query it is released after ExecuteNonQuery stores the
        /// affected count in rows[0].
        /// </summary>
        public CommandResult QueryCacheTable(CacheDriver cache, Statement query, int queryBehavior, ItemList<ColumnSpec> queryParameters, int[] rows) {
            rows[0] = 0;
            string tableName = ToTableName(query.Statement.TableAlias);
            query.Statement.TableAlias = tableName;
            string sql = query.GetText();
            ItemList<MelmeTro.MIRORELItem> columns = connection.GetTableItems(tableName);
            cache.Acquire();
            try {
                bool exists = cache.TableExists(tableName);
                // A missing cache table raises an error, which the catch wraps after releasing the
                // driver.
                if(!exists) {
                    throw new System.Exception("Attempting to run a query from cached data. The table " + tableName + " does not exist in the Cache.");
                }
                if(ReturnsRows(query)) {
                    System.Data.IDataReader reader = cache.ExecuteReader(cache.QuoteNames(statement.GetStoredText()), ParameterLookup.ToCommandBehavior(queryBehavior), queryParameters);
                    return new SchemaAwareReader(cache, reader, columns, connection);
                }
                rows[0] = cache.ExecuteNonQuery(cache.QuoteNames(sql), queryParameters);
                cache.Release();
                return new EmptyResult();
            }
            catch(System.Exception ex) {
                cache.Release();
                throw DataErrors.WrapException(ex);
            }
        }
        /// <summary>
        /// A statement that is already cache-named is returned as it is. Otherwise this request's
        /// statement is shallow-copied with its table alias converted to a cache name, so the
        /// original spec is not renamed.
        /// </summary>
        private Statement ToCacheStatement(Statement query) {
            Statement result;
            if(this.IsCacheStatement(query)) {
                result = query;
            }
            else {
                if(statement.Statement == null)
                    throw new System.Exception("Trying to execute non text command in cache.");
                TableSpec spec = statement.Statement.ShallowCopy();
                spec.TableAlias = SchemaHelper.ToCacheName(spec.TableAlias);
                result = Statement.FromStatement(spec);
            }
            return result;
        }
        /// <summary>
        /// Fills the cache from the live source for the table named inside the CACHE statement. Without
        /// auto-cache, a new driver is built from the connection's cache provider settings and
        /// stored in secondaryDriver.
        /// </summary>
        private CommandResult ExecuteCacheStatement() {
            CacheDriver cache = null;
            if(this.IsAutoCache()) {
                cache = connection.cacheDriver;
            }
            else {
                cache = new CacheDriver(connection.GetCacheProvider(), connection.GetCacheConnection());
            }
            cache.Logger = connection;
            // A verbosity above 10 turns off connection reuse on the driver.
            if(connection.GetVerbosity() > 10) {
                cache.ReuseConnection = false;
            }
            // Stores the driver so that later memory queries without offline or auto-cache mode
            // read from it.
            connection.secondaryDriver = cache;
            // The statement body is parsed as its own statement; only its table alias and Where
            // clause are carried into the CacheQuery.
            Statement inner = Statement.Parse(statement.AsLoadMemoryStatement().Body);
            CacheQuery cacheQuery = new CacheQuery(true);
            cacheQuery.TableAlias = inner.Statement.TableAlias;
            cacheQuery.Where = inner.Statement.Where;
            Statement cacheStatement = Statement.FromStatement((TableSpec)cacheQuery);
            // The copy count goes into this local array, so rowsAffected does not receive it.
            int[] rows = new int[1];
            // Passes writeCache false, so the connection's cache log is not written, and falls
            // back to an empty parameter list when parameters is null.
            return this.CacheTable(cache, cacheStatement, parameters != null ? parameters : new ItemList<ColumnSpec>(), rows, false);
        }
        /// <summary>
        /// Reads from the offline or auto cache, or from the secondaryDriver that an earlier cache
        /// statement set up.
        /// </summary>
        private CommandResult ExecuteCacheQuery(int behavior, ItemList<ColumnSpec> queryParameters, int[] rows) {
            CacheDriver cache = null;
            if(this.IsOffline() || this.IsAutoCache()) {
                cache = connection.cacheDriver;
            }
            else {
                cache = connection.secondaryDriver;
            }
            try {
                cache.Acquire();
                string tableName = statement.AsMemoryStatement().TableAlias;
                // Runs the memory statement body as written, with CommandBehavior.KeyInfo.
                System.Data.IDataReader reader = cache.ExecuteReader(statement.AsMemoryStatement().Body, System.Data.CommandBehavior.KeyInfo, parameters);
                ItemList<MelmeTro.MIRORELItem> columns = new ItemList<MelmeTro.MIRORELItem>();
                // When the table has no known columns, the lookup error is ignored and the reader
                // gets an empty column list.
                try {
                    columns = connection.GetTableItems(tableName);
                }
                catch(System.Exception) {
                }
                return new SchemaAwareReader(cache, reader, columns, connection);
            }
            catch(System.Exception ex) {
                cache.Release();
                throw DataErrors.WrapException(ex);
            }
        }
        private bool IsOffline() {
            return connection.IsOffline();
        }
        /// <summary>
        /// Runs METAQUERY statements on the cacheSource driver after making sure it exists and is in sync.
        /// Result values are passed through without conversion.
        /// </summary>
        private CommandResult ExecuteSourceQuery() {
            // Ensures the cache source exists before its driver is read; SynchronizeCache then
            // runs while the driver is acquired, before the query.
            connection.EnsureCacheSource();
            CacheDriver source = connection.cacheSource;
            System.Data.IDataReader reader;
            SchemaAwareReader result;
            try {
                source.Acquire();
                connection.SynchronizeCache();
                if(source != null) {
                    reader = source.ExecuteReader(statement.AsMetaStatement().Text, System.Data.CommandBehavior.Default, parameters);
                    result = new SchemaAwareReader(source, reader);
                    result.SetConvertValues(false);
                    return result;
                }
            }
            catch(System.Exception ex) {
                source.Release();
                throw DataErrors.WrapException(ex);
            }
            return new EmptyResult();
        }
        /// <summary>
        /// Only SELECT, METAQUERY and MEMORYQUERY statements produce rows.
        /// </summary>
        private bool ReturnsRows(Statement query) {
            return query.AsSelectStatement() != null || query.AsMetaStatement() != null || query.AsMemoryStatement() != null;
        }
        private string ToTableName(string cacheName) {
            return SchemaHelper.FromCacheName(cacheName);
        }
        private CommandResult ExecuteSystemQuery() {
            return connection.CreateQueryScope(statement, parameters);
        }
        /// <summary>
        /// Lower-cases the select's table alias and tests it against SchemaHelper.SysPrefix; any
        /// statement that is not a select gives false.
        /// </summary>
        public static bool IsSystemTable(Statement query) {
            bool result;
            if(query.AsSelectStatement() != null) {
                string tableName = query.AsSelectStatement().TableAlias.ToLower();
                result = tableName.StartsWith(SchemaHelper.SysPrefix);
            }
            else {
                result = false;
            }
            return result;
        }
    }
}
