using System;
using MelmeTro.Support;
using MelmeTro;

namespace MelmeTro.FeedOps
{
	public class Union: FeedOp, MIRORELOperation
	{
		
		private AttributeMap itemsMap = new AttributeMap();
		private StringList filterAttrs = new StringList();
		private String lastFeed = "";
		private int sortCounter = 0;
		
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
			if (MelmeTro.Support.FeedHelper.PB())
            {
				MelmeTro.Support.FeedHelper.A(ctx, null);
			} 
			#endregion
			this.ctx = ctx;
			
			bool parallel = MIRORELUtils.GetAsBool(ctx.GetInput("parallel"));
			
			filterAttrs = MelmeTro.Support.FeedHelper.Split(ctx.GetInput("filter"), " ,");
			
			MelmeTro.Support.AuthenticatedFeedOp[] inputParallel = new MelmeTro.Support.AuthenticatedFeedOp[ctx.GetInputCount("feed")];
			String[] feedsForSecurity = new String[ctx.GetInputCount("feed")];

			for (int j = 0; j < inputParallel.Length; j++)
			{
				inputParallel[j] = new MelmeTro.Support.AuthenticatedFeedOp();
				inputParallel[j].Feed = ctx.GetInput("feed", j);
				inputParallel[j].ContextUsed = inputParallel[j].OriginalContext = ctx;
				inputParallel[j].UserName = ctx.GetInput("user", j);
				inputParallel[j].Password = ctx.GetInput("password", j);
				inputParallel[j].AuthMethod = ctx.GetInput("auth", j);
				feedsForSecurity[j] = ctx.GetInput("feed", j);
			}

			if ("true".Equals(ctx.GetInput("nolocal")))
			{
				CheckLocalAccess(feedsForSecurity);
			}
			
			for (int j = 1; j < inputParallel.Length; j++)
			{
				if (parallel)
					FeedOp.StartParallel(inputParallel[j]);
				else
					inputParallel[j].Invoke();
			}
			
			inputParallel[0].Invoke();
			inputParallel[0].DoneEvent.Set();
			
			if (parallel)
				FeedOp.PG(inputParallel);

			for (int j = 0; j < inputParallel.Length; j++)
			{
				sortCounter = 0;
				MelmeTro.Support.AuthenticatedFeedOp feedData = inputParallel[j];
				lastFeed = feedData.Feed;
				//--- Reading items pulled by other threads
				MelmeTro.Support.FeedResponse synCtx = ((MelmeTro.Support.ContextAccess)ctx).GetEngineState().Pe();
				synCtx.CopyFrom(feedData.CurrentItemData, false);
				for (int i = 0; i < feedData.Items.Count; i++)
				{
					MIRORELItem itemParallel = (MIRORELItem) feedData.Items.Get(i);
					fireItem(itemParallel);
				}

			}
			MelmeTro.Support.KeyEnumerator it = itemsMap.Keys();
			while (it.HasMoreElements())
			{
				String key = (String) it.NextElement();
				UnionGroup itemData = (UnionGroup) itemsMap.Get(key);
				ctx.GetOutputItem().ClearAttrs("*");
				ctx.SetOutput("feed:count", "" + itemData.sources.Count);
				for (int i = 0; i < itemData.sources.Count; i++)
				{
					ctx.SetOutput("feed:source", (String) itemData.sources.Get(i), i);
				}
				for (int i = 0; i < itemData.links.Count; i++)
				{
					ctx.SetOutput("feed:link", (String) itemData.links.Get(i), i);
				}
				for (int i = 0; i < itemData.descriptions.Count; i++)
				{
					ctx.SetOutput("feed:description", (String) itemData.descriptions.Get(i), i);
				}
				for (int i = 0; i < itemData.titles.Count; i++)
				{
					ctx.SetOutput("feed:title", (String) itemData.titles.Get(i), i);
				}
				ctx.GetOutputItem().CopyFrom(itemData.firstItem);
				ctx.PushItem();
			}
		}

		private void fireItem(MIRORELItem item)
		{
			MIRORELItem clonedItem = item;
			sortCounter++;
			String filter = "";
			for (int a = 0; a < filterAttrs.Size(); a++)
			{
				String attribute = (String) filterAttrs.Get(a);
				filter = filter + attribute + ":";
				if (item.GetAttrCount(attribute) == 0)
					filter += lastFeed + "#" + sortCounter; 
				for (int j = 0; j < item.GetAttrCount(attribute); j++)
				{
					filter += item.GetAttr(attribute, j);
				}
			}
			UnionGroup itemFeedData = (UnionGroup) itemsMap.Get(filter);
			if (itemFeedData == null)
			{
				itemFeedData = new UnionGroup();
				itemFeedData.firstItem = clonedItem;
			}
			itemFeedData.sources.Add(lastFeed);
			MelmeTro.Support.FeedResponse synCtx = ((MelmeTro.Support.ContextAccess)ctx).GetEngineState().Pe();
			String title = synCtx.Pl("rss:title", false) == null ? "" : synCtx.Pl("rss:title", false);
			String description = synCtx.Pl("rss:description", false) == null ? "" : synCtx.Pl("rss:description", false);
			String link = synCtx.Pl("rss:link", false) == null ? "" : synCtx.Pl("rss:link", false);
			itemFeedData.descriptions.Add(description);
			itemFeedData.links.Add(link);
			itemFeedData.titles.Add(title);
			itemsMap.Put(filter, itemFeedData);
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
