/*
 * Reads one item from a local file: Exec checks that the file input is non-empty and that the file
 * exists, builds an item format from the context, and has that format read the file through a
 * UTF-8 reader. Info returns the markup that describes the operation's inputs and output.
 */
using System;
using System.IO;
using System.Text;
using MelmeTro;

namespace MelmeTro.BeldeVio
{
	
	public class ReadItem: MIRORELOperation
	{
		
		public String Info()
		{
			return @"<mirorel:info desc='Reads an mirorel item from a file.'>"
				+ MelmeTro.Support.InfoHelper.NamespaceInfo
                + @"<input name=file desc='The path of the file from which to read the item.' required='true'/>"
                + @"<input name=format desc='The format of the file.' values='XML,JSON,RSS,ATOM,VCARD' def='XML'/>"
                + @"<input name=cardpropertyonly desc='Indicates whether to output vCard pre-defined properties only.' def='false'/>"
                + @"<input name=params:* desc='Specifies parameters for a vCard properties. For example, params:tel@type=WORK.' />"
                + @"<output name=* desc='The output varies depends on the file.'/>"
				+ "</mirorel:info>";
		}
		
		public void Exec(MIRORELContext ctx)
		{
			String fileName = ctx.GetInput("file");
			// An empty string is rejected the same way as a missing input.
			if (fileName == null || fileName.Equals(""))
			{
				throw new MIRORELException("mirorel:read", "The file name cannot be null.");
			}
			MelmeTro.Support.LocalFile file = new MelmeTro.Support.LocalFile(fileName);
			if (!(file.Exists()))
			{
				throw new MIRORELException("mirorel:read", "Unable to find the file specified.");
			}
			
			// The format is created outside the try block, so any exception it raises passes
			// through as is rather than as the open error below.
			MelmeTro.Support.ItemFormat parser = MelmeTro.Support.ItemFormat.CreateFormat(ctx);
			MelmeTro.Support.FileReadStream fs = null;
			StreamReader freader = null;
			try
			{
				fs = new MelmeTro.Support.FileReadStream(fileName);
				freader = new StreamReader(fs, System.Text.Encoding.UTF8);
				parser.ReadFrom(freader);
			}
			catch (System.Exception e)
			{
				// Any failure while opening, decoding or parsing is reported with this one
				// message, and the underlying exception is not attached.
				throw new MIRORELException("mirorel:read", "Unable to open the file.");
			}
			finally
			{					
				// The reader is closed before its underlying stream, and any error from closing is
				// discarded so that it cannot replace an exception thrown above.
				try
				{
					if (freader != null)
					{
						freader.Close();
					}
					if (fs != null)
					{
						fs.CloseStream();
					}
				}
				catch (System.Exception)
				{}
			}
		}
	}
}
