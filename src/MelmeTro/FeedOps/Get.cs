/*
 * Fetches one feed through FeedTask, optionally caching it in a cache file, and writes the result
 * into the request's meta item. Exec reads the inputs, rejects push=new without a cache file, and
 * configures the FeedTask. The first fetched response replaces every attribute of the meta item.
 * Later responses are copied into fresh responses and added to the engine state. Error attributes
 * on the first response are turned into an exception only after all responses are stored, and the
 * proxy settings are restored in every case. HttpProxySettings is the plain holder that the proxy
 * processing returns and the restore step takes back.
 */
using System;
using MelmeTro.Support;

namespace MelmeTro.FeedOps
{
	/// <summary>
	/// Gets a feed based on a URL and outputs all data within it.
	/// </summary>
	public class Get : MIRORELOperation
	{
		/// <summary>
		/// Describe the usage of this operation.
		/// </summary>
		/// <returns>XML string describing the available options in the service.</returns>
		public string Info()
		{
			return "<mirorel:info desc='Gets a feed.'>" +
				Core.FEEDNS + FeedOp.HTTP_INFO +
				FeedOp.PROXY_INFO +
				FeedOp.NO_LOCAL +
				"<input name=feed desc='The url of the feed to fetch. This may also be the name of an operation.' required=true/>" +
				"<input name=cachefile desc='The cache to be used for this feed, if specified the feed is fetched and cached.'/>" +
				"<input name=uselink desc='If new items are requested and GUID is not available link will be used to determine if the item is available in the cached feed.' default='true'/>" +
				"<input name=push desc='The desired output, options being all and new. The options new is applicable only if a cachefile is also specified.' default='all' values='all,new'/>" +
				"<output name='*:*' desc='Attributes from the feeds specified.'/>" +
				"</mirorel:info>";
		}

		/// <summary>
		/// Gets the contents of a feed
		/// </summary>
		/// <param name="ctx">A context interface.</param>
		/// <exception cref="MIRORELException">If the URL cannot be reached.</exception>
		public void Exec(MIRORELContext ctx)
		{
			EngineState cache = ((ContextAccess)ctx).GetFeedCache();
			// Init is skipped when FeedHelper already reports push mode; otherwise it also
			// receives the cachefile input name.
			if (!FeedHelper.IsInPushMode())
			{
				FeedHelper.Init(ctx, new string[]{"cachefile"});
			}
			// Declared outside the try so the finally can pass it back; it stays null if an
			// exception occurs before ProcessProxyParamInput returns.
			HttpProxySettings proxySettings = null;
			try
			{
				// The one-slot array exists only so CheckLocalAccess can take the feed URL in the
				// array form it expects.
				string[] inputs = new string[1];
				// The meta item's _path attribute is given to FeedTask alongside the feed URL.
				String feed = ctx.GetMetaItem().GetAttr("_path");
				// Not used currently.
				int timeout = (int)MIRORELUtils.GetAsLong(ctx.GetInput("timeout"));
				String cachefile = ctx.GetInput("cachefile");
			
				String feedUrl = inputs[0] = ctx.GetInput("feed");
				String push = ctx.GetInput("push");
				FeedOp.ProcessFeedAuthParamInput(ctx);
				proxySettings = FeedOp.ProcessProxyParamInput(ctx);
				if ("true".Equals(ctx.GetInput("nolocal")))
					FeedOp.CheckLocalAccess(inputs);
				// if push is new then the feed must be cached.
				if ("new".Equals(push) && cachefile == null) {
					throw new MIRORELException("feed:get", "Please specify a cache-file. A feed has to be cached to get 'new' items.");
				}

				bool useLink = MIRORELUtils.GetAsBool(ctx.GetInput("uselink"));
				FeedTask feedTask = new FeedTask(feed, feedUrl);
				feedTask.CachePath = ctx.MapPath(cachefile);
				feedTask.CacheMode = FeedTask.DefaultCacheMode;

				// A push value other than "all" or "new", including null, leaves PushMode as
				// FeedTask already had it.
				if ("all".Equals(push))
				{
					feedTask.PushMode = FeedTask.PushAll;
				}
				else if ("new".Equals(push))
				{
					feedTask.PushMode = FeedTask.PushNew;
				}
				feedTask.InitConvertor(cache);
				FeedResponse metaData = ((IItemAttributes)ctx.GetMetaItem()).Unwrap();
				// Clearing every attribute before the copy keeps anything already on the meta item
				// from mixing with the fetched feed.
				metaData.RemoveAll("*");
				FeedResponse response = feedTask.FetchFeed(0);
				metaData.CopyFrom(response, false);
				// Index 0 already went into the meta item, so the loop starts at 1. With
				// GetCount() of 3, results 1 and 2 each get a fresh cache response and are added
				// to the engine state.
				for (int i = 1; i < feedTask.GetCount(); i++)
				{
					FeedResponse item = cache.CreateResponse();
					item.CopyFrom(feedTask.FetchFeed(i), false);
					cache.AddFeed(item);
				}
				// Only the first response is checked. Either attribute alone raises the error, and
				// a missing half is filled with a default scope or message.
				string errNs = response.Get("mirorel:ecode");
				string errMsg = response.Get("mirorel:emessage");
				if (errNs != null || errMsg != null) 
				{
					if (errNs == null)
						errNs = "feed:get";
					if (errMsg == null)
						errMsg = "Error in retrieving feed " + feedUrl;
					throw new MIRORELException(errNs, errMsg);
				}
				
			}
			finally
			{
				// Runs after success and after any exception, including the push=new check above.
				FeedOp.RestoreProxySettings(ctx, proxySettings);
			}
		}
	}

	/// <summary>
	/// Plain string fields with no behaviour of their own; the values are filled and consumed by
	/// FeedOp's proxy methods.
	/// </summary>
	public class HttpProxySettings
	{
		public string server;
		public string port;
		public string user;
		public string password;
		public string type;
		public string auto;
		public string auth;
		public string ssl;
		public HttpProxySettings() {}
	}
}
