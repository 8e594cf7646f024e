using System;
using System.Collections;
using System.IO;
using MelmeTro.Support;

namespace MelmeTro.BeldeVio
{
	public class ListFormatters : MIRORELOperation
	{
        public string fType;

		public string Info()
		{
			return @"
				<mirorel:info desc='Lists the formatters, and their usage information if available.'>
                     "+ InfoHelper.P +@"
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
			string opname = entry.f;
			OperationDescriptor fio = new OperationDescriptor(opname);
			EngineState myob = ((ContextAccess)ctx).PU();

			// fType is compared lowercased to entry.B ("Attribute", "Item", "Feed"). A null
			// entry.B throws here.
			if ( fType != "all" && fType != entry.B.ToLower() )
				return;

            fio.PB(entry.l);

			ctx.SetOutput("mirorel:name", opname );
			ctx.SetOutput("mirorel:shortname", InfoHelper.Pn(opname, 2) );
			ctx.SetOutput("mirorel:description", fio.Pc() );
			ctx.SetOutput("mirorel:usage", fio.aol );

            if ( fio.PD().Size() > 0 )
                ctx.SetOutput("mirorel:group", (string)fio.PD().Get(0));

            ctx.SetOutput("mirorel:type", entry.B);

			int i;

			for ( i=0;i<fio.aog.Size();i++)
			{
				ParamInfo vo = (ParamInfo) fio.aog.Get(i);
				StringList kh = vo.adk;

				string str = "";
				int m;

				// Allowed values are joined as "a, b, c".
				for (m=0;m<kh.Size();m++)
				{
					if ( m != 0 )
					{
						str = str + ", ";
					}

					str = str + (string) kh.Get(m);
				}
				
				ctx.SetOutput("mirorel:input_name", vo.B, i );
				ctx.SetOutput("mirorel:input_desc", vo.P, i );
				ctx.SetOutput("mirorel:input_required", "" + vo.adj, i);
				ctx.SetOutput("mirorel:input_values", str, i );
				ctx.SetOutput("mirorel:input_default", vo.l ?? "", i );
			}

            for (i = 0; i < fio.aoh.Size(); i++)
            {
                ParamInfo fo = (ParamInfo)fio.aoh.Get(i);
                // Each output is written to the same non-indexed attribute, so only the last one
                // remains.
                ctx.SetOutput("mirorel:output", fo.P );
            }
			
				ctx.SetOutput("mirorel:library", entry.P);
			
				if ( fio.aol == "" )
					ctx.PushItem("Formatter " + opname, null );
				else
					ctx.PushItem( fio.aol, null );
		}
		
		private void formatWrite2( MIRORELContext ctx, TypeEntry te, string kind )
		{
			string info = te.ResolveInfoXml();
			// TypeName must resolve through Type.GetType, which generally needs an
			// assembly-qualified name, otherwise it returns null and this line throws.
			string assemblyLoc = Path.GetFileName(Type.GetType(te.TypeName).Assembly.Location).ToLower();
			OperationEntry entry = new OperationEntry();

			entry.f = te.Name;
			entry.M = InfoHelper.Pn(te.Name, te.ShortNameLength);
			entry.l = info;
			entry.P = assemblyLoc;
			entry.B = kind;

			formatWrite(ctx, entry);
		}

		/// <summary>
		/// Without an assembly it lists formatters from the shared memory catalog, building it once
		/// on a miss. With one it probes only that assembly.
		/// </summary>
		public void Exec(MIRORELContext ctx)
		{
			EngineState myob = ((ContextAccess)ctx).PU();
			
			string mask = ctx.GetInput("mask");
			string assemblyName = ctx.GetInput("assembly");
            fType = ctx.GetInput("type");

			if ( assemblyName == null )
			{		
				OpCache ropc = new OpCache(null, myob.PR(), myob.apn, myob.apc.R);
			
                bool iresult;
				
				if ( (iresult = ropc.updateFromMem()) == false)
				{
					ropc.generateCache();
					ropc.cacheToMem();
				}

				IEnumerator myEnumerator = ropc.elist.Keys.GetEnumerator();

				while ( myEnumerator.MoveNext())
				{
					string info = (string)myEnumerator.Current;
					OperationEntry oInfo = (OperationEntry) ropc.elist[info];

					if ( FeedHelper.c(oInfo.f, mask) || 
						FeedHelper.c(oInfo.M, mask) )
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
				string dir = Path.GetDirectoryName(assemblyName);

				ConnectorCatalog catalog = new ConnectorCatalog(dir, myob.apn);

				ConnectorAssembly ce = catalog.Po(assemblyName);

                if (fType == "all" || fType == "attribute")
                    foreach (TypeEntry myEnumerator3 in ce.Px(2))
                        formatWrite2(ctx, myEnumerator3, "Attribute");

                if (fType == "all" || fType == "item")
                    foreach (TypeEntry myEnumerator3 in ce.Px(3))
                        formatWrite2(ctx, myEnumerator3, "Item");

                if (fType == "all" || fType == "feed")
                    foreach (TypeEntry myEnumerator3 in ce.Px(4))
                        formatWrite2(ctx, myEnumerator3, "Feed");
			}
		}
	}
}
