/*
 * Fetches one or more feeds, loads each into a SQLite table named by its alias and runs the
 * caller's SQL over them, pushing one output item per result row. GetStates builds and runs the
 * feed requests, whose callbacks collect the items. GetDatabase then opens either a named database
 * kept in engine state across calls or a temporary one, rebuilds a table per feed and inserts its
 * records. Exec runs the query, normalizes column names with FixName and closes only a temporary
 * database.
 */
using System;
using System.Data;
using System.Threading;
using MelmeTro;
using MelmeTro.oputils;
using MelmeTro.oputils.sqlite;
using MelmeTro.Support;
using System.Text;

namespace MelmeTro.FeedOps
{
	public class Sql : FeedOp, MIRORELOperation
	{		
        /// <summary>
        /// Maps each generated alias to the request that first claimed that base name, so repeated
        /// names get numeric suffixes; aliases given through feedalias are not recorded here.
        /// </summary>
        private AttributeMap feedAliases = new AttributeMap();
		/// <summary>
		/// Set only when GetDatabase makes an unnamed database, so Exec closes that one, while
		/// named databases stay open in engine state for later calls.
		/// </summary>
		private bool didCreateDatabase = false;

        public string Info()
        {
            return @"<mirorel:info desc='Gets one or more feeds and allows querying their data using SQL.'>" + 
				Core.FEEDNS + 
				@"<input name='sql' desc='The SQL query. Use double-quotes, square brackets, or grave accents to quote identifiers that contain special characters. e.g. ""mirorel:name"", [mirorel:name] or `mirorel:name`.' required='true'/>" +
				@"<input name='feed#' desc='The urls of the feeds o which the SQL query should be executed.'/>" +
				@"<input name='feedalias#' desc='The table name to be given to a feed. If none is provided, the operation name or the domain name will be used.'/>" +
				@"<input name='database' desc='The name of the database in which the feeds should be stored. This parameter can be used to keep the feed results around for more than one call.'/>" +
				@"<input name='separator' desc='The separator to be used separate the values of multi-valued attributes.' default=','/>" + 
				FeedOp.HTTP_INFO_LIST + 
				FeedOp.PROXY_INFO + 
				FeedOp.NO_LOCAL + 
				FeedOp.PARALLEL_SWITCH +
				@"<output name='*:*' desc='Attributes from the feeds specified.'/></mirorel:info>";
        }

        public void Exec(MIRORELContext ctx)
        {
			this.ctx = ctx;
            ObjectList states = GetStates();
            SqliteDatabase sqldb = null;

			try
			{
				sqldb = GetDatabase(states);

				String sql = ctx.GetInput("sql");
                // With no query, no items are pushed, but the feeds have already been fetched and
                // loaded, and the finally block still closes a temporary database.
                if (string.IsNullOrEmpty(sql))
                {
                    return;
                }

				sqldb.PrepareStatement(sql);
				sqldb.ExecuteReader();

				while (sqldb.Next())
				{
				    int columnCount = sqldb.GetColumnCount();
					
				    for (int c = 0; c < columnCount; c++)
				    {
				        string value = sqldb.GetString(c);
				        if (value != null)
				        {
				            ctx.SetOutput(FixName(sqldb.GetColumnName(c)), value);
				        }
				    }
					
				    ctx.PushItem();
				}
			}
			catch(MIRORELException ex)
			{
				// Engine errors are rethrown under the feed:sql code with their message and
				// details; other exception types pass through unchanged.
				throw new MIRORELException("feed:sql", ex.GetMessage(), ex.GetDetails());
			}
			finally
			{
				if (didCreateDatabase)
				{
					DatabaseCache.CloseDatabase(sqldb);
				}
			}
		}        

		/// <summary>
		/// Turns a column name into an attribute name. Letters, digits and - _ : # are kept, and
		/// each run of other characters becomes one underscore. For example, "title (en)" becomes
		/// title_en_: the space and '(' give one '_', and ')' gives another.
		/// </summary>
		static string FixName(String name)
		{
			if (name == null || name.Length <= 0)
				return name;

			StringBuilder sb = new StringBuilder();
			char lastChar = '.';

			foreach (char c in name) 
			{
				if (Char.IsLetterOrDigit(c) ||
					c.Equals('-') || 
					c.Equals('_') ||
					c.Equals(':') ||
					c.Equals('#'))
				{ 
					lastChar = c;
					sb.Append(c); 

				}
				else if (lastChar != '_')
				{
					sb.Append('_');
					lastChar = '_';
				}
			}

			// This catches a kept underscore that follows a substituted one: "x _y" builds x__y
			// and ends as x_y.
			return sb.Replace("__","_").ToString();
		}

		/// <summary>
		/// Loads every fetched feed into the database and returns it open for the query;
		/// multi-valued attributes are joined with separator, which defaults to a comma.
		/// </summary>
		SqliteDatabase GetDatabase(ObjectList states)
        {
			String databaseName = ctx.GetInput("database");
			String separator = ctx.GetInput("separator");
			if (separator == null || separator.Length <= 0)
				separator = ",";
		
		
			SqliteDatabase sqldb = null;

			if (databaseName != null && databaseName.Length > 0)
			{
				databaseName = databaseName.ToLower();

				EngineState state = ((ContextAccess)ctx).GetEngineState();

				// A named database is looked up in engine state under its lowercased name, so
				// "Feeds" and "feeds" share one. It is created on first use and stored there for
				// later calls.
				sqldb = state.NamedObjects.ContainsKey(databaseName) ?
					(SqliteDatabase) state.NamedObjects[databaseName] :
					DatabaseCache.CreateDatabase(databaseName);

				state.NamedObjects.Put(databaseName, sqldb);
			}
			else
			{
				sqldb = DatabaseCache.CreateDatabase(null);
				didCreateDatabase = true;
			}

			DatabaseCache.EnsureOpen(sqldb);

            for (int i = 0; i < states.Count; i++)
            {
                AliasedFeedRequest task = (AliasedFeedRequest) states.Get(i);
                
                string table = task.FeedAlias;
                
                // Each call replaces the feed's table, so a reused database holds only the latest
                // fetch for each alias, and a feed with no items is left with no table.
                if (DbHelper.TableExists(sqldb, table))
				{
                    DbHelper.DropTable(sqldb, table);
				}

				if (task.Items.Count <= 0)
					continue;

				FeedResponse firstItem = GetFeedResponse((MIRORELItem) task.Items.Get(0));
				StringList columns = TableBuilder.GetColumnNames(firstItem, false);
				DatabaseCache.CreateTable(sqldb, columns, table);


				string insertsql = DatabaseCache.BuildInsert(table, columns);

				sqldb.PrepareStatement(insertsql);

				// loop records in the feed
				for (int r = 0; r < task.Items.Count; r++)
				{
					TableBuilder.BindValues(sqldb, GetFeedResponse((MIRORELItem)task.Items.Get(r)), columns, separator);
					
					sqldb.ExecuteNonQuery();
				}
			}
		
			return sqldb;
		}

		static FeedResponse GetFeedResponse(MIRORELItem item) 
		{
			return item == null ?
					null: 
					((IItemAttributes) item).Unwrap();
		}

        /// <summary>
        /// Builds one request per feed input, pairing feed i with user i, password i, auth i and
        /// feedalias i, and runs them all before returning.
        /// </summary>
        ObjectList GetStates()
        {
            bool parallel = MIRORELUtils.GetAsBool(ctx.GetInput("parallel"));

            int feedCount = ctx.GetInputCount("feed");

			ObjectList validFeeds = new ObjectList();
            ObjectList tasks = new ObjectList();

            for (int i = 0; i < feedCount; i++)
            {
                AliasedFeedRequest task = new AliasedFeedRequest();
                task.Feed = ctx.GetInput("feed", i);
                
                task.ContextUsed = task.OriginalContext = ctx;

                task.UserName = ctx.GetInput("user", i);
                task.Password = ctx.GetInput("password", i);
                task.AuthMethod = ctx.GetInput("auth", i);
				task.FeedAlias = ctx.GetInput("feedalias", i);

				if (task.FeedAlias == null || task.FeedAlias.Length <= 0)
					CreateFeedName(task);

				tasks.Add(task);
                validFeeds.Add(task.Feed);
							
			}

			if (validFeeds.Count > 0 && MIRORELUtils.GetAsBool(ctx.GetInput("nolocal"))) 
			{
				CheckLocalAccess((string[]) validFeeds.ToArray(typeof(string)));
			}

			if (tasks.Count > 0)
			{
				// Requests from index 1 on start first, in parallel or one after another, and the
				// first request runs last on this thread. With three sequential feeds, the order
				// is feed 1, feed 2, feed 0.
				for (int i = 1; i < tasks.Count; i++)
				{
					if (parallel)
						FeedOp.StartParallel((AliasedFeedRequest) tasks.Get(i));
					else
						((AliasedFeedRequest) tasks.Get(i)).Invoke();
		
				}
				
                AliasedFeedRequest firstTask = (AliasedFeedRequest) tasks.Get(0);
                firstTask.Invoke();
                // The first request ran inline, so its DoneEvent is set here before WaitAll
                // receives it along with the others.
                firstTask.DoneEvent.Set();            

				if (parallel)
					FeedOp.WaitAll((AliasedFeedRequest[]) tasks.ToArray(typeof(AliasedFeedRequest)));
			}

            return tasks;
        }

		void CreateFeedName(AliasedFeedRequest state)
		{
			String feed = state.Feed;

			if (feed == null ||
				feed.Equals(""))
			{
				throw new MIRORELException("mirorel:url_check", 
					"The URL was null or empty.");
			}

			int questionMarkIndex = feed.IndexOf("?");
			int poundMarkIndex = feed.IndexOf("#");
			int cutIndex = ((poundMarkIndex  != -1 && (questionMarkIndex == -1 || poundMarkIndex  < questionMarkIndex)) ? poundMarkIndex : questionMarkIndex);

			string lowFeed = feed.ToLower();

			if (cutIndex != -1)
			{
				lowFeed = lowFeed.Substring(0, cutIndex);
			}

			string alias = null;

			// Web URLs use a host label: one or two labels give the first, and more give the
			// next-to-last. So news.example.org yields example, and localhost yields localhost.
			if (lowFeed.StartsWith("http://") || lowFeed.StartsWith("https://"))
			{
				Uri uri = new Uri(feed, UriKind.Absolute);
				string[] hostParts = uri.Host.Split(new char[] {'.'});

				if (hostParts.Length <= 0)
				{
					alias = uri.Host;
				}
				else if (hostParts.Length == 1)
				{
					alias = hostParts[0];
				}
				else if (hostParts.Length == 2)
				{
					alias = hostParts[0];
				}
				else
				{
					alias = hostParts[hostParts.Length - 2];
				}
			}
			else if (lowFeed.EndsWith(".mirorel") ||
				lowFeed.EndsWith(".rst") ||
				lowFeed.EndsWith(".rsd") ||
				lowFeed.EndsWith(".rsc"))
			{
				// Script files use their file name without folder or extension, so
				// c:\ops\Weather.rsd yields weather.
				int nameStart = Math.Max(lowFeed.LastIndexOf('\\'), lowFeed.LastIndexOf('/'))+1;
				alias = lowFeed.Substring(nameStart, lowFeed.LastIndexOf('.') - nameStart);
			}
			else
			{
				alias = lowFeed;
			}

			// On a clash, the earlier request becomes name1 if it still holds the bare name, and
			// the new one takes the first free name from name2 on. A second news feed therefore
			// gives news1 and news2, and a third gives news3.
			if (this.feedAliases.ContainsKey(alias))
			{
				AliasedFeedRequest existing = (AliasedFeedRequest) this.feedAliases.Get(alias);
				if (alias.Equals(existing.FeedAlias))
					existing.FeedAlias = existing.FeedAlias + "1";

				int i = 2;
				string candidate;
				do 
				{
					candidate = alias + i++;
				} while (this.feedAliases.ContainsKey(candidate));

				alias = candidate;
			}

			this.feedAliases.Add(alias, state);

			state.FeedAlias = alias;
		}

    }

    /// <summary>
    /// Base for a feed request whose Invoke runs a call with this object as the callback, so each
    /// result item arrives through FireItem; nothing here sets DoneEvent.
    /// </summary>
    public abstract class AsyncState : MIRORELCallback
    {

        public Exception LastException = null;
        public abstract void FireItem(MIRORELItem item);
        public ManualResetEvent DoneEvent = new ManualResetEvent(false);

		public MIRORELContext OriginalContext;
		public MIRORELContext ContextUsed;

        public virtual void Invoke()
        {
			// Auth and proxy inputs are applied to ContextUsed before the call, and the previous
			// proxy settings are restored afterwards even if the call throws.
			FeedOp.ProcessFeedAuthParamInput(ContextUsed);
			HttpProxySettings savedProxySettings = FeedOp.ProcessProxyParamInput(ContextUsed);

			try
			{
				// Each call writes its items into an output item of its own: parallel calls shared
				// the context's one and mixed (or failed to copy) each other's items.
				ContextUsed.Call(Feed, ContextUsed.CreateItem(), this, 
						ContextUsed.CreateItem(), ContextUsed.CreateItem());
			}
			finally
			{
				FeedOp.RestoreProxySettings(ContextUsed, savedProxySettings);
			}
        }

		public String Feed = null;
    }
}
