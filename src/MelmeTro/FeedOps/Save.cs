/*
 * Saves a called feed to a local file. Exec opens the file through the engine's file service,
 * writes the feed start, and calls the feed with itself as callback so that each fired item is
 * written. It then writes the feed end, closes the file, and pushes one result item carrying the
 * file name, the item count and the file size. FireItem shares the item counter, the limit, the
 * writer and the engine state with Exec. Running hosted is refused before anything else.
 */
using System;
using System.IO;
using MelmeTro;

namespace MelmeTro.FeedOps
{
	public class Save: MIRORELOperation, MIRORELCallback
	{
		private int itemCount = 0;
		/// <summary>
		/// -1 means no limit, and it is also the fallback when maxitems is absent or cannot be read
		/// as a number.
		/// </summary>
		private long maxItems = -1;
		private MelmeTro.Support.FeedWriter fileFeedWriter = null;
		private MelmeTro.Support.EngineState state = null;
		
		public String Info()
		{
			return @"<mirorel:info desc='Saves a feed to a file.'>"
				+ Core.FEEDNS
				+ FeedOp.HTTP_INFO
				+ FeedOp.PROXY_INFO
				+ FeedOp.NO_LOCAL
				+ @"<input name=feed desc='The url of the feed to save.' required=true/>"
				+ @"<input name=file desc='The file that the feed will be saved to.' required='true'/>"
				+ @"<input name=maxitems desc='Maximum number of items to save to the file.' default='-1'/>"
				+ @"<output name=file desc='The name of the file that the feed was saved to.'/>"
				+ @"<output name=items desc='The number of items saved in the file.'/>"
				+ @"<output name=size desc='The size of the file.'/>"
				+ "</mirorel:info>";
		}
		
		public void Exec(MIRORELContext ctx)
		{
			#region FaaS
			if (MelmeTro.Support.FeedHelper.IsHosted())
            {
				throw new MIRORELException("", "Oops! This operation doesn't work in GAE platform.");
            }
			#endregion

			FileStreamBase file = null;
			String fileName = ctx.GetInput("file");
			HttpProxySettings httpProxySettings = null;
			// The engine state is kept in a field because FireItem needs it to write each item.
			state = ((MelmeTro.Support.ContextAccess)ctx).GetEngineState();
			try
			{
				String[] feeds = new String[] { ctx.GetInput("feed") };
				if ("true".Equals(ctx.GetInput("nolocal")))
				{
					FeedOp.CheckLocalAccess(feeds);
				}
				maxItems = -1;
				try
				{
					maxItems = MIRORELUtils.GetAsLong(ctx.GetInput("maxitems"));
				}
				catch (Exception)
				{
					maxItems = -1;
				}
				MIRORELFileService fs = (MIRORELFileService)state.GetService(MelmeTro.Support.ServiceNames.FileService);
				
				// The file is opened before the feed is called, so a failure to open stops the
				// operation before any item is requested.
				file = fs.OpenWrite(fileName, "wf", true);
				FeedOp.ProcessFeedAuthParamInput(ctx);
				httpProxySettings = FeedOp.ProcessProxyParamInput(ctx);
				fileFeedWriter = new MelmeTro.Support.FeedWriter();
				fileFeedWriter.output = file;
				fileFeedWriter.WriteStart(state);
				ctx.Call(ctx.GetInput("feed"), ctx.CreateItem(), this);
				fileFeedWriter.WriteEnd(state);
				// Clearing the writer and the file here marks success, so the finally block
				// neither writes the end again nor closes the file a second time.
				fileFeedWriter = null;
				file.CloseStream();
				file = null;
				ctx.GetOutputItem().ClearAttrs("mirorel");
				MelmeTro.Support.LocalFile saveFile = new MelmeTro.Support.LocalFile(fileName);
				ctx.SetOutput("file", fileName);
				// itemCount counts every fired item, so the reported count is capped at maxItems;
				// for example, 10 fired items with maxitems=3 reports 3.
				ctx.SetOutput("items", "" + (maxItems != -1 && itemCount > maxItems ? maxItems : itemCount));
				ctx.SetOutput("size", "" + saveFile.GetLength());
				ctx.PushItem("Feed " + ctx.GetInput("feed") + " saved to file " + fileName, null);
			}
			catch (System.IO.IOException e)
			{
				throw new MIRORELException("mirorel:savefeed", "Could not save the feed to the file '" + fileName + "' because of the following error." + MelmeTro.Support.ErrorFormatter.GetMessage(e));
			}
			catch (MIRORELException ex)
			{
				// Engine errors are thrown again under this operation's code, with their formatted
				// message.
				throw new MIRORELException("mirorel:savefeed", MelmeTro.Support.ErrorFormatter.GetMessage(ex));
			}
			finally
			{
				// A writer is still set here only when something failed after WriteStart, so the
				// feed end is still written before the file is closed.
				if (fileFeedWriter != null)
				{
					fileFeedWriter.WriteEnd(state);
				}
				
				if (file != null)
				{
					try
					{
						file.CloseStream();
					}
					catch (System.IO.IOException e)
					{
						throw new MIRORELException("mirorel:savefeed", "Could not save the feed to the file '" + fileName + "' because of the following error." + MelmeTro.Support.ErrorFormatter.GetMessage(e));
					}
				}
				FeedOp.RestoreProxySettings(ctx, httpProxySettings);
			}
		}
		
		public void FireItem(MIRORELItem item)
		{
			this.itemCount++;
			// Items beyond the limit are still counted but not written; with maxItems 3, the
			// fourth call raises itemCount to 4 and skips the write.
			if (maxItems == -1 || maxItems >= this.itemCount)
			{
				MelmeTro.Support.FeedResponse data = ((MelmeTro.Support.IItemAttributes)item).Unwrap();
				this.fileFeedWriter.WriteItem(state, data);
			}
		}

	}
}
