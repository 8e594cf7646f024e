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
        private AttributeMap feedAliases = new AttributeMap();
		private bool didCreateDatabase = false;

        public string Info()
        {
            string info =  @"<mirorel:info desc='Gets one or more feeds and allows querying their data using SQL.'>" + 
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
            return info;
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
                if (string.IsNullOrEmpty(sql))
                {
                    return;
                }

				sqldb.PrepareStatement(sql);
				sqldb.ExecuteReader();

				while (sqldb.Next())
				{
				    int cols = sqldb.GetColumnCount();
					
				    for (int c = 0; c < cols; c++)
				    {
				        string val = sqldb.GetString(c);
				        if (val != null)
				        {
				            ctx.SetOutput(FixName(sqldb.GetColumnName(c)), val);
				        }
				    }
					
				    ctx.PushItem();
				}
			}
			catch(MIRORELException mirorelE)
			{
				throw new MIRORELException("feed:sql", mirorelE.GetMessage(), mirorelE.GetDetails());
			}
			finally
			{
				if (didCreateDatabase)
				{
					DatabaseCache.CloseDatabase(sqldb);
				}
			}
		}        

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

			return sb.Replace("__","_").ToString();
		}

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

				EngineState sqlCache = ((ContextAccess)ctx).GetEngineState();

				sqldb = sqlCache.NamedObjects.ContainsKey(databaseName) ?
					(SqliteDatabase) sqlCache.NamedObjects[databaseName] :
					DatabaseCache.CreateDatabase(databaseName);

				sqlCache.NamedObjects.Put(databaseName, sqldb);
			}
			else
			{
				sqldb = DatabaseCache.CreateDatabase(null);
				didCreateDatabase = true;
			}

			DatabaseCache.EnsureOpen(sqldb);

            for (int i = 0; i < states.Count; i++)
            {
                FeedTask2 astate = (FeedTask2) states.Get(i);
                
                string table = astate.FeedAlias;
                
                if (DbHelper.TableExists(sqldb, table))
				{
                    DbHelper.DropTable(sqldb, table);
				}

				if (astate.Items.Count <= 0)
					continue;

				FeedResponse part0 = GetFeedResponse((MIRORELItem) astate.Items.Get(0));
				StringList columns = TableBuilder.GetColumnNames(part0, false);
				DatabaseCache.CreateTable(sqldb, columns, table);


				string insertsql = DatabaseCache.BuildInsert(table, columns);

				sqldb.PrepareStatement(insertsql);

				// loop records in the feed
				for (int r = 0; r < astate.Items.Count; r++)
				{
					TableBuilder.BindValues(sqldb, GetFeedResponse((MIRORELItem)astate.Items.Get(r)), columns, separator);
					
					sqldb.ExecuteNonQuery();
				}
			}
		
			return sqldb;
		}

		static FeedResponse GetFeedResponse(MIRORELItem ri) 
		{
			return ri == null ?
					null: 
					((IItemAttributes) ri).Unwrap();
		}

        ObjectList GetStates()
        {
            bool parallel = MIRORELUtils.GetAsBool(ctx.GetInput("parallel"));

            int feedCount = ctx.GetInputCount("feed");

			ObjectList validFeeds = new ObjectList();
            ObjectList alloutputs = new ObjectList();

            for (int i = 0; i < feedCount; i++)
            {
                FeedTask2 os = new FeedTask2();
                os.Feed = ctx.GetInput("feed", i);
                
                os.ContextUsed = os.OriginalContext = ctx;

                os.UserName = ctx.GetInput("user", i);
                os.Password = ctx.GetInput("password", i);
                os.AuthMethod = ctx.GetInput("auth", i);
				os.FeedAlias = ctx.GetInput("feedalias", i);

				if (os.FeedAlias == null || os.FeedAlias.Length <= 0)
					CreateFeedName(os);

				alloutputs.Add(os);
                validFeeds.Add(os.Feed);
							
			}

			if (validFeeds.Count > 0 && MIRORELUtils.GetAsBool(ctx.GetInput("nolocal"))) 
			{
				CheckLocalAccess((string[]) validFeeds.ToArray(typeof(string)));
			}

			if (alloutputs.Count > 0)
			{
				for (int i = 1; i < alloutputs.Count; i++)
				{
					if (parallel)
						FeedOp.StartParallel((FeedTask2) alloutputs.Get(i));
					else
						((FeedTask2) alloutputs.Get(i)).Invoke();
		
				}
				
                FeedTask2 os = (FeedTask2) alloutputs.Get(0);
                os.Invoke();
                os.DoneEvent.Set();            

				if (parallel)
					FeedOp.PG((FeedTask2[]) alloutputs.ToArray(typeof(FeedTask2)));
			}

            return alloutputs;
        }

		void CreateFeedName(FeedTask2 state)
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
			int idx = ((poundMarkIndex  != -1 && (questionMarkIndex == -1 || poundMarkIndex  < questionMarkIndex)) ? poundMarkIndex : questionMarkIndex);

			string lowFeed = feed.ToLower();

			if (idx != -1)
			{
				lowFeed = lowFeed.Substring(0, idx);
			}

			string alias = null;

			if (lowFeed.StartsWith("http://") || lowFeed.StartsWith("https://"))
			{
				Uri uri = new Uri(feed, UriKind.Absolute);
				string[] tmp = uri.Host.Split(new char[] {'.'});

				if (tmp.Length <= 0)
				{
					alias = uri.Host;
				}
				else if (tmp.Length == 1)
				{
					alias = tmp[0];
				}
				else if (tmp.Length == 2)
				{
					alias = tmp[0];
				}
				else
				{
					alias = tmp[tmp.Length - 2];
				}
			}
			else if (lowFeed.EndsWith(".mirorel") ||
				lowFeed.EndsWith(".rst") ||
				lowFeed.EndsWith(".rsd") ||
				lowFeed.EndsWith(".rsc"))
			{
				int idx2 = Math.Max(lowFeed.LastIndexOf('\\'), lowFeed.LastIndexOf('/'))+1;
				alias = lowFeed.Substring(idx2, lowFeed.LastIndexOf('.') - idx2);
			}
			else
			{
				alias = lowFeed;
			}

			if (this.feedAliases.ContainsKey(alias))
			{
				FeedTask2 f = (FeedTask2) this.feedAliases.Get(alias);
				if (alias.Equals(f.FeedAlias))
					f.FeedAlias = f.FeedAlias + "1";

				int i = 2;
				string nk;
				do 
				{
					nk = alias + i++;
				} while (this.feedAliases.ContainsKey(nk));

				alias = nk;
			}

			this.feedAliases.Add(alias, state);

			state.FeedAlias = alias;
		}

    }

    public abstract class AsyncState : MIRORELCallback
    {

        public Exception LastException = null;
        public abstract void FireItem(MIRORELItem item);
        public ManualResetEvent DoneEvent = new ManualResetEvent(false);

		public MIRORELContext OriginalContext;
		public MIRORELContext ContextUsed;

        public virtual void Invoke()
        {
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
