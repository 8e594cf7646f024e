/*
 * Picks one of five shared format objects from the context's "format" input, prepares it and
 * returns it. Matching ignores case, and any other value throws. The chosen object keeps the
 * context so that later reads and writes can reach it through GetContext or EnsureContext.
 */
using System;
using System.IO;
using MelmeTro;

namespace MelmeTro.Support
{
	/// <summary>
	/// Reads and writes items in one of the supported file formats.
	/// </summary>
	internal abstract class ItemFormat
	{
        /// <summary>
        /// These static instances are the only objects CreateFormat returns, so every caller asking
        /// for the same format gets the same instance and its stored context.
        /// </summary>
        public static ItemFormat XmlFormat = new XmlFeedWriter();

		public static ItemFormat JsonFormat = new JsonFeedWriter();

		public static ItemFormat AtomFormat = new AtomFeedWriter();

		public static ItemFormat RssFormat = new RssFeedWriter();

		public static ItemFormat VCardFormat = new VCardItemFormat();

        private MelmeTro.MIRORELContext context = null;

		/// <summary>
		/// Reads an item from the specified reader.
		/// </summary>
		public abstract void ReadFrom(System.IO.StreamReader reader);
		
      	/// <summary>
        /// Writes the item to the specified writer.
		/// </summary>
		public abstract void WriteTo(System.IO.StreamWriter writer);

		public abstract void Initialize();

		/// <summary>
		/// Returns the format named by the 'format' input of the context.
		/// </summary>
		public static ItemFormat CreateFormat(MelmeTro.MIRORELContext ctx)
		{			
            if(ctx == null)
			{
				throw new MelmeTro.MIRORELException("mirorel:context", "The context cannot be null.");
			}
			
			String type = ctx.GetInput("format");
            ItemFormat parser = null;         

			// Upper-casing makes the match case-insensitive, so "rss" or "Rss" both select
			// RssFormat.
			type = type.ToUpper();
			
			if (type.Equals("XML"))
			{
				parser = XmlFormat;
			}
			else if (type.Equals("JSON"))
			{
				parser = JsonFormat;
			}
			else if (type.Equals("RSS"))
			{
				parser = RssFormat;
			}
			else if (type.Equals("ATOM"))
			{
				parser = AtomFormat;
			}
			else if (type.Equals("VCARD"))
			{
				parser = VCardFormat;
			}
			
			// Any other value, such as "csv", leaves parser null and ends here.
			if (parser == null)
			{
				throw new MelmeTro.MIRORELException("mirorel:format", "Unable to read the item from the file. The format of the file is not supported.");
			}
			
			// Initialize runs before SetContext, so during it GetContext still returns the
			// previous caller's context, or null on first use.
			parser.Initialize();
			parser.SetContext(ctx);
			return parser;
		}

        internal void SetContext(MelmeTro.MIRORELContext ctx)
        {
            context = ctx;
        }

        internal MelmeTro.MIRORELContext GetContext()
        {
            return context;
        }
        /// <summary>
        /// Only checks; throws when no non-null context has been set on this instance.
        /// </summary>
        protected internal void EnsureContext()
        {
            MelmeTro.MIRORELContext ctx = GetContext();
            if (ctx == null)
            {
                throw new MelmeTro.MIRORELException("mirorel:context", "Cannot retrieve the execution context.");
            }
        }
	}
}
