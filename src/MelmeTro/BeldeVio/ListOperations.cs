/*
 * Pushes one item per operation, drawn from one of three sources. With none of assembly,
 * connector_info and info_file given, the engine's cached catalog is used. Otherwise an operation
 * cache is built from connector_info or an info file, or the types of a loaded assembly are read.
 * Every source is turned into OperationEntry objects and passed to PushOperation. PushOperation
 * filters them by name mask and connector and emits name, description, connector and library, plus
 * the full info and profile sources on request.
 */
using System;
using System.Collections;
using System.IO;

using MelmeTro.Support;

using MelmeTro;

namespace MelmeTro.BeldeVio
{
	/**
	 * Lists the operations known to the engine, those described by a
	 * connector info or info file, or those found in a given assembly.
	 */
	public class ListOperations : MIRORELOperation
	{
		private bool listSource = false;
		public void Exec( MIRORELContext ctx )
		{
			EngineState state = ( ( ContextAccess )ctx ).GetEngineState();
			string mask = ctx.GetInput( "mask" );
			string conn = ctx.GetInput( "connector" );
			string assembly = ctx.GetInput( "assembly" );
            string connector_info = ctx.GetInput("connector_info");
            string info_file = ctx.MapPath(ctx.GetInput("info_file"));
			// listSource is on whenever the listsource input is present, whatever its value, and
			// PushOperation reads it later.
			listSource = ctx.GetInput( "listsource" ) != null;
			string cachePath = state.Config.BinDirectory;
			if ( assembly == null && connector_info == null && info_file == null )
			{
				// The catalog cache is reused from memory when updateFromMem succeeds; otherwise
				// it is generated and stored with cacheToMem.
				OpCache opc =
					new OpCache(null, state.GetCatalog(), state.ErrorSink, cachePath);
				if ( !opc.updateFromMem() )
				{
					opc.generateCache();
					opc.cacheToMem();
				}
				IEnumerator keys = opc.operations.Keys.GetEnumerator();
				while ( keys.MoveNext() )
				{
					string key = ( string )keys.Current;
					OperationEntry op = ( OperationEntry )( opc.operations[ key ] );
                    PushOperation(ctx, op, mask, conn);
				}
			}
			else if ( connector_info != null || info_file != null )
			{
				// This cache has no catalog source, and connector_info wins when both it and
				// info_file are supplied.
				OpCache opc = new OpCache(null, ( CacheSource )null, state.ErrorSink, cachePath);
				if ( connector_info != null )
				{
					opc.updateFromString( connector_info );
				}
				else
				{
					opc.updateFromFile( info_file );
				}
				IEnumerator keys = opc.operations.Keys.GetEnumerator();
				while ( keys.MoveNext() )
				{
					string key = ( string )keys.Current;
					OperationEntry op = ( OperationEntry )( opc.operations[ key ] );
                    PushOperation(ctx, op, mask, conn);
				}
			}
			else
			{
				// The catalog is rooted at the assembly's directory and that assembly is then
				// loaded. Each of its type entries becomes an entry whose ShortName is the type
				// entry's Description and whose Library is the assembly's full name.
				string dir = System.IO.Path.GetDirectoryName( assembly );
				ConnectorCatalog catalog = new ConnectorCatalog(dir, state.ErrorSink);
				ConnectorAssembly connectorAssembly = catalog.LoadAssembly( assembly );
				System.Collections.Generic.IEnumerator<TypeEntry> typeEntries = connectorAssembly.GetTypeEntries( 1 ).GetEnumerator();
				while ( typeEntries.MoveNext() )
				{
					TypeEntry typeEntry = typeEntries.Current;
					OperationEntry op = new OperationEntry();
					op.FullName = typeEntry.Name;
					op.ShortName = typeEntry.Description;
					op.InfoXml = typeEntry.ResolveInfoXml();
					op.Library = connectorAssembly.GetAssembly().FullName;
                    PushOperation(ctx, op, mask, conn);
				}
			}
		}
        private void PushOperation(MIRORELContext ctx, OperationEntry op, string mask, string connector)
        {
            string conn = "";
            // The connector is the part of the full name before the last dot, so
            // 'MelmeTro.FileOps.Copy' gives 'MelmeTro.FileOps'; a name with no dot gives an empty
            // connector.
            int hashPos = op.FullName.LastIndexOf('.');
            if (hashPos != -1)
            {
                conn = op.FullName.Substring(0, hashPos);
            }
            // The operation passes when the mask matches its full or short name and the connector
            // filter also passes. That filter passes when conn matches connector as a mask, or
            // equals 'MelmeTro.'+connector or 'MelmeTro.'+connector+'ops' ignoring case, so
            // connector 'File' also selects 'MelmeTro.FileOps'.
            if ((FeedHelper.MatchesMask(op.FullName, mask) || FeedHelper.MatchesMask(op.ShortName, mask)) && (FeedHelper.MatchesMask(conn, connector) || conn.Equals("MelmeTro." + connector, StringComparison.OrdinalIgnoreCase) || conn.Equals("MelmeTro." + connector + "ops", StringComparison.OrdinalIgnoreCase)))
            {
                // The info XML is parsed into a descriptor so the description, the info and the
                // input sources can be read from it.
                OperationDescriptor rsdi = new OperationDescriptor(op.FullName);
                rsdi.ParseInfo(op.InfoXml);
                ctx.SetOutput("mirorel:name", op.FullName);
                ctx.SetOutput("mirorel:shortname", op.ShortName);
                ctx.SetOutput("mirorel:description", rsdi.GetDescription());
                ctx.SetOutput("mirorel:connector", conn);
                ctx.SetOutput("mirorel:library", op.Library);
                if (MIRORELUtils.GetAsBool(ctx.GetInput("listinfo")))
                {
                    string info = InfoHelper.ToInfoXml(rsdi);
                    ctx.SetOutput("mirorel:info", info);
                }
                // Set the include info
                if (this.listSource)
                {
                    // Non-empty input sources are joined with a space before each one, so sources
                    // 'a' and 'b' give ' a b'.
                    string includeList = "";
                    for (int inc = 0; inc < rsdi.Inputs.Size(); inc++)
                    {
                        string includePath = ((ParamInfo)rsdi.Inputs.GetAt(inc)).Source;
                        if (includePath != "")
                        {
                            includeList = includeList + " " + includePath;
                        }
                    }
                    ctx.SetOutput("mirorel:source", includeList);
                }
                // Each pushed item gets 'Operation: ' plus the short name as its title and the
                // parsed description.
                ctx.PushItem("Operation: " + op.ShortName, rsdi.GetDescription());
            }
        }
		/// <summary>
		/// Declares this operation's inputs and the mirorel:-prefixed columns of its rows.
		/// </summary>
		public string Info()
		{
			return @"
				<mirorel:info desc='Lists the operations available to the engine or in the specified assembly.' treatas='list'>" + InfoHelper.NamespaceInfo + @"
                    <input name=mask desc='To select the operations listed based on name.' default='*' />
                    <input name=connector desc='To select the operations listed based on connector.' default='*' />
                    <input name=connector_info desc='The complete info of a connector.' style='multi-line'/>
                    <input name=info_file desc='The file from which to read the info.'/>
                    <input name=listinfo desc='To optionally list the entire info of the operation.' default='false' value='false, true'/>
        					  <output name=mirorel:name desc='The name of the operation.'/>
        					  <output name=mirorel:description desc='Brief description of what the operation does.'/>
        					  <output name=mirorel:shortName desc='The alias of the operation.'/>
                    <output name=mirorel:connector desc='The name of the connector.'/>
                    <output name=mirorel:library desc='The library that contains this operation.'/>
                    <output name=mirorel:info desc='Info of the operation.'/>
				</mirorel:info>";
		}
	}
}
