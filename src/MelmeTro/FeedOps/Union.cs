/*
 * Merges several feeds into one set of distinct items. Exec builds one request per feed input and
 * runs the requests, optionally in parallel. It then walks each request's collected items in input
 * order through CollectItem, which groups items by a key built from the filter attributes. Each
 * group keeps its first item plus the source feed and the channel title, description and link of
 * every occurrence, and one item is pushed per group with those lists and the occurrence count.
 * lastFeed, itemNumber and the engine channel are shared between Exec and CollectItem, and must be
 * set before each feed's items are collected.
 */
using System;
using MelmeTro.Support;
using MelmeTro;

namespace MelmeTro.FeedOps
{
	public class Union: FeedOp, MIRORELOperation
	{
		
		/// <summary>
		/// Maps each uniqueness key to its UnionGroup.
		/// </summary>
		private AttributeMap itemsMap = new AttributeMap();
		private StringList filterAttrs = new StringList();
		private String lastFeed = "";
		private int itemNumber = 0;
		
		public String Info()
		{
			return @"<mirorel:info desc='Gets the items from all the feeds avoiding repetitions, i.e. the union of the feeds specified.'>"
				+ Core.FEEDNS
				+ HTTP_INFO_LIST
				+ PROXY_INFO
				+ NO_LOCAL
				+ @"<input name=feed# desc='The urls of the feeds to compare.' required=true/>"
				+ @"<input name=filter desc='List of attributes used to determine uniqueness. for e.g. cust:name, cust:email' default='rss:guid' />"
				+ PARALLEL_SWITCH
				+ @"<output name='feed:source#' desc='The source feeds of the item.' />"
				+ @"<output name='feed:title' desc='The title of the feed that the item belongs to. Note this is the channel title.'/>"
				+ @"<output name='feed:description' desc='The description of the feed that the item belongs to. Note this is the channel description.'/>"
				+ @"<output name='feed:link' desc='The link of the feed that the item belongs to. Note this is the channel link.'/>"
				+ @"<output name='feed:count' desc='The number of repetitions of this item.' />"
				+ @"<output name='*:*' desc='Attributes from the feeds specified.'/>"
				+ @"</mirorel:info>";
		}
		
		public void Exec(MIRORELContext ctx)
		{
			#region FaaS
			if (MelmeTro.Support.FeedHelper.IsHosted())
            {
				MelmeTro.Support.FeedHelper.InitHosted(ctx, null);
			} 
			#endregion
			this.ctx = ctx;
			
			bool parallel = MIRORELUtils.GetAsBool(ctx.GetInput("parallel"));
			
			filterAttrs = MelmeTro.Support.FeedHelper.Split(ctx.GetInput("filter"), " ,");
			
			// The user, password and auth inputs are read with the same index as the feed, so the
			// i-th credentials go with the i-th feed.
			MelmeTro.Support.AuthenticatedFeedOp[] requests = new MelmeTro.Support.AuthenticatedFeedOp[ctx.GetInputCount("feed")];
			String[] feedsForSecurity = new String[ctx.GetInputCount("feed")];

			for (int j = 0; j < requests.Length; j++)
			{
				requests[j] = new MelmeTro.Support.AuthenticatedFeedOp();
				requests[j].Feed = ctx.GetInput("feed", j);
				requests[j].ContextUsed = requests[j].OriginalContext = ctx;
				requests[j].UserName = ctx.GetInput("user", j);
				requests[j].Password = ctx.GetInput("password", j);
				requests[j].AuthMethod = ctx.GetInput("auth", j);
				feedsForSecurity[j] = ctx.GetInput("feed", j);
			}

			if ("true".Equals(ctx.GetInput("nolocal")))
			{
				CheckLocalAccess(feedsForSecurity);
			}
			
			// Feeds from index 1 onward are started first; feed 0 then runs on this thread, and
			// its done event is set by hand so that waiting on all requests also covers it.
			for (int j = 1; j < requests.Length; j++)
			{
				if (parallel)
					FeedOp.StartParallel(requests[j]);
				else
					requests[j].Invoke();
			}
			
			requests[0].Invoke();
			requests[0].DoneEvent.Set();
			
			if (parallel)
				FeedOp.WaitAll(requests);

			for (int j = 0; j < requests.Length; j++)
			{
				// Item numbers restart at zero for each feed and are incremented before use, so
				// the first item of a feed is number 1.
				itemNumber = 0;
				MelmeTro.Support.AuthenticatedFeedOp request = requests[j];
				lastFeed = request.Feed;
				//--- Reading items pulled by other threads
				MelmeTro.Support.FeedResponse channel = ((MelmeTro.Support.ContextAccess)ctx).GetEngineState().GetChannel();
				// The feed's channel data is copied into the engine channel so that CollectItem
				// reads this feed's title, description and link.
				channel.CopyFrom(request.CurrentItemData, false);
				for (int i = 0; i < request.Items.Count; i++)
				{
					MIRORELItem item = (MIRORELItem) request.Items.Get(i);
					CollectItem(item);
				}

			}
			MelmeTro.Support.KeyEnumerator it = itemsMap.Keys();
			while (it.HasMoreElements())
			{
				String key = (String) it.NextElement();
				UnionGroup group = (UnionGroup) itemsMap.Get(key);
				ctx.GetOutputItem().ClearAttrs("*");
				// feed:count counts occurrences, so an item that appears twice inside one feed
				// counts 2 and lists that feed twice.
				ctx.SetOutput("feed:count", "" + group.sources.Count);
				for (int i = 0; i < group.sources.Count; i++)
				{
					ctx.SetOutput("feed:source", (String) group.sources.Get(i), i);
				}
				for (int i = 0; i < group.links.Count; i++)
				{
					ctx.SetOutput("feed:link", (String) group.links.Get(i), i);
				}
				for (int i = 0; i < group.descriptions.Count; i++)
				{
					ctx.SetOutput("feed:description", (String) group.descriptions.Get(i), i);
				}
				for (int i = 0; i < group.titles.Count; i++)
				{
					ctx.SetOutput("feed:title", (String) group.titles.Get(i), i);
				}
				// Attributes come from the first occurrence only; later duplicates contribute just
				// their source and channel fields.
				ctx.GetOutputItem().CopyFrom(group.firstItem);
				ctx.PushItem();
			}
		}

		private void CollectItem(MIRORELItem item)
		{
			MIRORELItem clonedItem = item;
			itemNumber++;
			// The key joins each filter attribute with its values; for example, filter 'rss:guid'
			// with guid 'abc' gives 'rss:guid:abc'. An item that lacks an attribute gets the feed,
			// '#' and its item number instead, so such items never merge.
			String filter = "";
			for (int i = 0; i < filterAttrs.Size(); i++)
			{
				String attribute = (String) filterAttrs.Get(i);
				filter = filter + attribute + ":";
				if (item.GetAttrCount(attribute) == 0)
					filter += lastFeed + "#" + itemNumber; 
				// Several values of one attribute are concatenated without a separator.
				for (int j = 0; j < item.GetAttrCount(attribute); j++)
				{
					filter += item.GetAttr(attribute, j);
				}
			}
			UnionGroup group = (UnionGroup) itemsMap.Get(filter);
			if (group == null)
			{
				group = new UnionGroup();
				group.firstItem = clonedItem;
			}
			// Every occurrence, including the first, appends to all four lists, which keeps the
			// lists the same length.
			group.sources.Add(lastFeed);
			MelmeTro.Support.FeedResponse channel = ((MelmeTro.Support.ContextAccess)ctx).GetEngineState().GetChannel();
			String title = channel.Get("rss:title", false) == null ? "" : channel.Get("rss:title", false);
			String description = channel.Get("rss:description", false) == null ? "" : channel.Get("rss:description", false);
			String link = channel.Get("rss:link", false) == null ? "" : channel.Get("rss:link", false);
			group.descriptions.Add(description);
			group.links.Add(link);
			group.titles.Add(title);
			// Put is done for new and existing groups alike; for an existing group it stores the
			// same group again.
			itemsMap.Put(filter, group);
		}

		#region Inner Classes
		internal sealed class UnionGroup
		{
			public MIRORELItem firstItem = null;
			public MelmeTro.Support.ObjectList sources = new MelmeTro.Support.ObjectList();
			public MelmeTro.Support.ObjectList titles = new MelmeTro.Support.ObjectList();
			public MelmeTro.Support.ObjectList descriptions = new MelmeTro.Support.ObjectList();
			public MelmeTro.Support.ObjectList links = new MelmeTro.Support.ObjectList();
		}

		#endregion


	}
}
