/*
 * Sorts a feed's items. Exec calls the feed, and FireItem stores a copy of each fired item in a
 * list. Exec then parses the sort and type inputs into the parallel arrays that MIRORELItemSorter
 * expects, sorts the list and pushes the items in order. All items are held in memory until the
 * feed has finished.
 */
using System;

using MelmeTro;

namespace MelmeTro.FeedOps
{
	public class Sort: FeedOp, MIRORELOperation, MIRORELCallback
	{
		/// <summary>
		/// Filled only by FireItem during ctx.Call, and read back after sorting.
		/// </summary>
		private MelmeTro.Support.ObjectList itemsList = new MelmeTro.Support.ObjectList();
		
		public String Info()
		{
			return @"<mirorel:info desc='Sort the items of a feed based on a particular item element.'>"
				+ Core.FEEDNS
				+ HTTP_INFO
				+ PROXY_INFO
				+ NO_LOCAL
				+ @"<input name=feed desc='The url of a feed to call and sort.' required='true' default=''/>"
				+ @"<input name=sort desc='List of attributes to sort by, use the prefix + for ascending sort and - for descending. for e.g (+rss:pubdate, -rss:title) would sort by pudate ascending and title descending.' required='true' default='rss:title'/>"
				+ @"<input name=type desc='The type of the sort:  text, date, textnocase, or numeric for e.g. date, text.' values='date, text, numeric' default='text'/>"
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
			HttpProxySettings httpProxySettings = null;			
			try
			{
				String[] feeds = new String[] { ctx.GetInput("feed") };
				if ("true".Equals(ctx.GetInput("nolocal")))
				{
					CheckLocalAccess(feeds);
				}
				ProcessFeedAuthParamInput(ctx);
				httpProxySettings = ProcessProxyParamInput(ctx);
				
				ctx.Call(ctx.GetInput("feed"), ctx.CreateItem(), this);
				// Sort entries and type names are split on spaces or commas and matched by
				// position; for example, sort '+rss:pubdate,-rss:title' with type 'date' gives
				// pubdate as an ascending date and title as descending case-sensitive text.
				StringList sortList = MelmeTro.Support.FeedHelper.Split(ctx.GetInput("sort"), " ,");
				
				StringList typesList = MelmeTro.Support.FeedHelper.Split(ctx.GetInput("type"), " ,");
				String[] compareElems = new String[sortList.Size()];
				bool[] sortAscending = new bool[sortList.Size()];
				int[] types = new int[sortList.Size()];
				for (int i = 0; i < sortList.Size(); i++)
				{
					bool ascending = true;
					int type = MIRORELItemSorter.TEXT_CASE_SENSITIVE;
					String attribute = (String) sortList.Get(i);
					// A leading '-' or '+' sets the direction and is removed; an attribute with
					// neither sorts ascending.
					if (attribute[0] == '-')
					{
						ascending = false;
						attribute = MelmeTro.Support.StringUtil.Substring(attribute, 1);
					}
					else if (attribute[0] == '+')
					{
						ascending = true;
						attribute = MelmeTro.Support.StringUtil.Substring(attribute, 1);
					}
					// A missing or unrecognised type name, including 'text', keeps case-sensitive
					// text comparison.
					if (typesList.Size() > i)
					{
						String typeName = (String) typesList.Get(i);
						if (typeName.ToLower().Equals("date"))
							type = MIRORELItemSorter.DATE;
						else if (typeName.ToLower().Equals("numeric"))
							type = MIRORELItemSorter.NUMBER;
						else if (typeName.ToLower().Equals("textnocase"))
							type = MIRORELItemSorter.TEXT_CASE_INSENSITIVE;
					}
					compareElems[i] = attribute;
					sortAscending[i] = ascending;
					types[i] = type;
				}

				MIRORELItemSorter sorter = new MIRORELItemSorter(compareElems, sortAscending, types);
				itemsList.Sort(sorter);
				for (int i = 0; i < itemsList.Count; i++)
				{
					MIRORELItem item = (MIRORELItem) itemsList.Get(i);
					// Each stored item is copied into the single output item before it is pushed.
					ctx.GetOutputItem().CopyFrom(item);
					ctx.PushItem();
				}
			}
			finally
			{
				RestoreProxySettings(ctx, httpProxySettings);
			}
		}
		
		public void FireItem(MIRORELItem item)
		{
			// The fired item is copied into a new item before it is stored, rather than kept
			// directly.
			MIRORELItem cloned = ctx.CreateItem();
			cloned.CopyFrom(item);
			itemsList.Add(cloned);
		}
	}
}
