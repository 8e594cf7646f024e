/*
 * Lists formatter types and their metadata, pushing one output item per formatter. Without an
 * assembly input, Exec reads formatters from OpCache's process-wide memory catalog and filters
 * them by mask. With an assembly, it loads that assembly and turns each type entry into an
 * OperationEntry through formatWriteTypeEntry. Both paths end in formatWrite, which filters by the
 * formatterType field that Exec sets first, writes the attributes and then pushes the item.
 */
using System;
using System.Collections;
using System.IO;
using MelmeTro.Support;

namespace MelmeTro.BeldeVio
{
	public class ListFormatters : MIRORELOperation
	{
        /// <summary>
        /// Set by Exec from the "type" input and read by formatWrite as its kind filter, so Exec
        /// must assign it before any formatWrite call.
        /// </summary>
        public string formatterType;

		public string Info()
		{
			return @"
				<mirorel:info desc='Lists the formatters, and their usage information if available.'>
                     "+ InfoHelper.NamespaceInfo +@"
					<input name=assembly desc='The name of the assembly to probe for formatters.'/>
                    <input name=mask desc='The pattern to use to list formatters.' default='*'/>
                    <input name=type desc='The type of formatters to list.' values='attribute, item, feed, all' default='all'/>
					<output name=mirorel:name desc='The name of the formatter.'/>
                    <output name=mirorel:shortname desc='An alias for the formatter if available.'/>
                    <output name=mirorel:type desc='The type of the formatter.'/>
					<output name=mirorel:description desc='Brief description of what the formatter does.'/>
                    <output name=mirorel:output desc='The output of the formatter.'/>
                    <output name=mirorel:module desc='The module name of the formatter.'/>
                    <output name=mirorel:group desc='The category of the formatter.'/>
                    <output name=mirorel:library desc='The library that contains the formatter.'/>
                    <output name=mirorel:input_name# desc='The name of the input parameter.'/>
                    <output name=mirorel:input_desc# desc='A short description of the input parameter.'/>
                    <output name=mirorel:input_required# desc='Whether the input parameter is required or not.'/>
				</mirorel:info>";		
		}
			
		/// <summary>
		/// Writes one output item for a formatter that matches the requested type, with its inputs
		/// as indexed attributes.
		/// </summary>
		private void formatWrite( MIRORELContext ctx, OperationEntry entry )
		{
			string opname = entry.FullName;
			OperationDescriptor descriptor = new OperationDescriptor(opname);
			EngineState state = ((ContextAccess)ctx).GetEngineState();

			// formatterType is compared lowercased to entry.Kind ("Attribute", "Item", "Feed"). A
			// null entry.Kind throws here.
			if ( formatterType != "all" && formatterType != entry.Kind.ToLower() )
				return;

            // The parsed info XML supplies the description, title, groups, inputs and outputs used
            // below.
            descriptor.ParseInfo(entry.InfoXml);

			ctx.SetOutput("mirorel:name", opname );
			ctx.SetOutput("mirorel:shortname", InfoHelper.GetShortName(opname, 2) );
			ctx.SetOutput("mirorel:description", descriptor.GetDescription() );
			ctx.SetOutput("mirorel:usage", descriptor.Title );

            // Only the first group is written, and only when the formatter declares at least one.
            if ( descriptor.GetGroups().Size() > 0 )
                ctx.SetOutput("mirorel:group", (string)descriptor.GetGroups().Get(0));

            ctx.SetOutput("mirorel:type", entry.Kind);

			int i;

			// Each input's attributes share the input's position as their index, so the second
			// input writes mirorel:input_name at index 1, and so on.
			for ( i=0;i<descriptor.Inputs.Size();i++)
			{
				ParamInfo input = (ParamInfo) descriptor.Inputs.Get(i);
				StringList allowedValues = input.Values;

				// For values ["a", "b"] the loop below yields "a, b". An empty list leaves "".
				string valuesText = "";
				int m;

				// Allowed values are joined as "a, b, c".
				for (m=0;m<allowedValues.Size();m++)
				{
					if ( m != 0 )
					{
						valuesText = valuesText + ", ";
					}

					valuesText = valuesText + (string) allowedValues.Get(m);
				}
				
				ctx.SetOutput("mirorel:input_name", input.ParamName, i );
				ctx.SetOutput("mirorel:input_desc", input.Description, i );
				// Concatenating a bool gives "True" or "False".
				ctx.SetOutput("mirorel:input_required", "" + input.IsRequired, i);
				ctx.SetOutput("mirorel:input_values", valuesText, i );
				// A missing default is written as "" rather than null.
				ctx.SetOutput("mirorel:input_default", input.DefaultValue ?? "", i );
			}

            for (i = 0; i < descriptor.Outputs.Size(); i++)
            {
                ParamInfo output = (ParamInfo)descriptor.Outputs.Get(i);
                // Each output is written to the same non-indexed attribute, so only the last one
                // remains.
                ctx.SetOutput("mirorel:output", output.Description );
            }
			
				ctx.SetOutput("mirorel:library", entry.Library);
			
				// The item is named after the info title. With an empty title, a formatter named
				// x.y is pushed as "Formatter x.y".
				if ( descriptor.Title == "" )
					ctx.PushItem("Formatter " + opname, null );
				else
					ctx.PushItem( descriptor.Title, null );
		}
		
		private void formatWriteTypeEntry( MIRORELContext ctx, TypeEntry typeEntry, string kind )
		{
			// The info XML is resolved before the assembly lookup.
			string info = typeEntry.ResolveInfoXml();
			// TypeName must resolve through Type.GetType, which generally needs an
			// assembly-qualified name, otherwise it returns null and this line throws.
			string assemblyLoc = Path.GetFileName(Type.GetType(typeEntry.TypeName).Assembly.Location).ToLower();
			// Builds the same kind of entry the cache holds, so formatWrite treats both Exec paths
			// alike. It derives its own shortname output from the full name.
			OperationEntry entry = new OperationEntry();

			entry.FullName = typeEntry.Name;
			entry.ShortName = InfoHelper.GetShortName(typeEntry.Name, typeEntry.ShortNameLength);
			entry.InfoXml = info;
			entry.Library = assemblyLoc;
			entry.Kind = kind;

			formatWrite(ctx, entry);
		}

		/// <summary>
		/// Without an assembly it lists formatters from the shared memory catalog, building it once
		/// on a miss. With one it probes only that assembly.
		/// </summary>
		public void Exec(MIRORELContext ctx)
		{
			EngineState state = ((ContextAccess)ctx).GetEngineState();
			
			string mask = ctx.GetInput("mask");
			string assemblyName = ctx.GetInput("assembly");
            formatterType = ctx.GetInput("type");

			if ( assemblyName == null )
			{		
				// The bin directory is the cache key, so memory catalog entries are shared by
				// every OpCache built with the same bin directory.
				OpCache cache = new OpCache(null, state.GetCatalog(), state.ErrorSink, state.Config.BinDirectory);
			
                bool isCached;
				
				// updateFromMem swaps in the shared lists when all three are cached. Otherwise the
				// catalog is scanned and its lists are stored for later calls.
				if ( (isCached = cache.updateFromMem()) == false)
				{
					cache.generateCache();
					cache.cacheToMem();
				}

				// formatters is a SortedList, so items come out ordered by full type name.
				IEnumerator keys = cache.formatters.Keys.GetEnumerator();

				while ( keys.MoveNext())
				{
					string info = (string)keys.Current;
					OperationEntry oInfo = (OperationEntry) cache.formatters[info];

					// A formatter is listed when either its full name or its short name matches
					// the mask.
					if ( FeedHelper.MatchesMask(oInfo.FullName, mask) || 
						FeedHelper.MatchesMask(oInfo.ShortName, mask) )
					{
						// Clears the previous item's mirorel attributes so indexed inputs do not carry
						// over between formatters.
						ctx.GetOutputItem().ClearAttrs("mirorel");
						formatWrite(ctx, oInfo);
					}
				}
			}
			else
			{
				// The assembly's own directory seeds a separate catalog, so this path bypasses the
				// memory cache entirely.
				string dir = Path.GetDirectoryName(assemblyName);

				ConnectorCatalog catalog = new ConnectorCatalog(dir, state.ErrorSink);

				ConnectorAssembly connectorAssembly = catalog.LoadAssembly(assemblyName);

                // Type groups 2, 3 and 4 are the Attribute, Item and Feed formatters, the same
                // grouping generateCache uses. Each kind label is passed on so formatWrite's
                // filter accepts it.
                if (formatterType == "all" || formatterType == "attribute")
                    foreach (TypeEntry typeEntry in connectorAssembly.GetTypeEntries(2))
                        formatWriteTypeEntry(ctx, typeEntry, "Attribute");

                if (formatterType == "all" || formatterType == "item")
                    foreach (TypeEntry typeEntry in connectorAssembly.GetTypeEntries(3))
                        formatWriteTypeEntry(ctx, typeEntry, "Item");

                if (formatterType == "all" || formatterType == "feed")
                    foreach (TypeEntry typeEntry in connectorAssembly.GetTypeEntries(4))
                        formatWriteTypeEntry(ctx, typeEntry, "Feed");
			}
		}
	}
}
