using System;
using MelmeTro;

namespace MelmeTro.FeedOps
{
	/// <summary>
	/// Gets a range of items from a feed.
	/// <p/>
	/// You can also limit the first and last items, and operate 
	/// with a subset of these, for example, to use only the first
	/// item from a range: 
	/// &lt;pre&gt;
	/// RANGE feed=... first=0 last=0 | top
	/// &lt;/pre&gt;
	/// Another example, to process only items 2,3 and 4:
	/// &lt;pre&gt;
	/// RANGE feed=... first=2 last=4 | ...
	/// &lt;/pre&gt;  
	/// <p/> 
	/// This operation can be used to limit the amount of items
	/// returned by a feed, for example from search results.
	/// </summary>
	public class Range: FeedOp, MIRORELOperation, MIRORELCallback
	{
		protected internal long first =  0;
		protected internal long last = 0;
		protected internal long pushedItems = 0;

		public String Info()
		{
			return @"<mirorel:info desc='Gets a range of items from a feed.'>"
				+ Core.FEEDNS
				+ HTTP_INFO
				+ PROXY_INFO
				+ NO_LOCAL
				+ @"<input name=feed desc='The url of the input feed.' required='true'/>"
				+ @"<input name=first desc='The index of the first item returned (starting from 0).' required=true default='0'/>"
				+ @"<input name=last desc='The index of the last item returned (starting from 0).' required=true default='end'/>"
				+ @"<output name='*:*' desc='Attributes from the feeds specified.'/>"
				+ "</mirorel:info>";
		}

		public void Exec(MIRORELContext ctx)
		{
			#region FaaS
			if (MelmeTro.Support.FeedHelper.IsHosted())
            {
				MelmeTro.Support.FeedHelper.InitHosted(ctx, null);
			} 
			#endregion

			HttpProxySettings httpProxySettings = null;
			
			this.ctx = ctx;
			try
			{
				String[] feeds = new String[] { ctx.GetInput("feed") };
				if ("true".Equals(ctx.GetInput("nolocal")))
				{
					CheckLocalAccess(feeds);
				}
				ProcessFeedAuthParamInput(ctx);
				httpProxySettings = ProcessProxyParamInput(ctx);
				first = MIRORELUtils.GetAsLong(ctx.GetInput("first"));
				String lastStr = ctx.GetInput("last");
				if (lastStr.Equals("end"))
				{
					last = Int64.MaxValue;
				}
				else
				{
					last = MIRORELUtils.GetAsLong(lastStr);
				}
				pushedItems = 0;
				ctx.Call(ctx.GetInput("feed"), ctx.CreateItem(), this);
			}
			finally
			{
				RestoreProxySettings(ctx, httpProxySettings);
			}
		}

		public void FireItem(MIRORELItem item)
		{
			if (!(pushedItems < first || (last != -1 && pushedItems > last)))
			{
				ctx.PushItem();
			}
			pushedItems++;
		}
	}
}
