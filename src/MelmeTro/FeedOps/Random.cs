namespace MelmeTro.FeedOps
{
	using System;
	using MelmeTro.Support;

	/// <summary>
	/// Returns the items of a feed in a random order.
	/// </summary>
	public class Random : FeedOp, MIRORELOperation, MIRORELCallback
	{
		/// <summary>
		/// Describe the usage of this operation.
		/// </summary>
		/// <returns>XML string describing the available options in the service.</returns>
		public string Info()
		{
			return "<mirorel:info desc='Returns the items of a feed in a random order.'>" +
				Core.FEEDNS + HTTP_INFO +
				PROXY_INFO +
				NO_LOCAL +
				"<input name=feed desc='The url of the input feed.' required='true'/>" +
				"<output name='*:*' desc='Attributes from the feeds specified.'/>" +
			"</mirorel:info>";
		}

		/// <summary>
		/// Push the items of the feed in a random order.
		/// </summary>
		/// <param name="ctx">A context interface.</param>
		public void Exec(MIRORELContext ctx)
		{
			this.ctx = ctx;
			if (!FeedHelper.IsInPushMode())
				FeedHelper.Init(ctx, null);
			HttpProxySettings proxySettings = null;
			try
			{
				string[] inputs = new string[1];
				FeedOp.ProcessFeedAuthParamInput(ctx);
				proxySettings = FeedOp.ProcessProxyParamInput(ctx);
				inputs[0] = ctx.GetInput("feed");
				if ("true".Equals(ctx.GetInput("nolocal")))
					FeedOp.CheckLocalAccess(inputs);
				
				// Collect the items via callback
				ctx.Call(ctx.GetInput("feed"), ctx.CreateItem(), this);

				int itemCount = this.Items.Count;
				for (int i=0; i < itemCount; i++)
				{
					// Get a random item and push it
					int itemNum = random.Next(this.Items.Count);
					MIRORELItem item = (MIRORELItem)this.Items.Get(itemNum);
					ctx.GetOutputItem().CopyFrom(item);
					// Remove is given the object itself, so this relies on every copy being a
					// separate object.
					this.Items.Remove(item);
					ctx.PushItem();
				}
			}
			finally
			{
				FeedOp.RestoreProxySettings(ctx, proxySettings);
			}
		}

		/// <summary>
		/// Gets all the items in the feed and adds them to the list.
		/// </summary>
		/// <param name="item">Input MIRORELItem object to add to the list.</param>
		public void FireItem(MIRORELItem item)
		{
			MIRORELItem copy = ctx.CreateItem();
			copy.CopyFrom(item);
			Items.Add(copy);
		}

		internal ObjectList Items = new ObjectList();
		/// <summary>
		/// One generator per operation instance; its seed comes from the clock, so instances
		/// created close together can produce the same order.
		/// </summary>
		private System.Random random = new System.Random();
	}
}
