using System.Collections;

using MelmeTro.Support;

using MelmeTro;

namespace MelmeTro.BeldeVio
{
	/**
	 * Lists the entries of the profile, either those that are set or those that
	 * are used by operations but missing, with the connectors and operations
	 * that use each entry.
	 */
	public class GetProfile : MIRORELOperation, MIRORELCallback
	{
		public string Info()
		{
			string r = 
				@"
				<mirorel:info desc='Shows the attributes held in the profile.'>
                     " + InfoHelper.P + @"
					<input name=mask desc='The pattern to use to filter profile attributes.' default='*'/>
                    <input name=source desc='The profile to be listed. Options are set and missing.' default='set'/>
					<output name=name desc='The name of the profile attribute.'/>
                    <output name=value desc='The current value of the profile attribute.'/>
                    <output name=connector# desc='The connectors that use this profile entry.'/>
                    <output name=operation# desc='The operations that use this profile entry.'/>
				</mirorel:info>";
			return r;
		}
		private SortedList missingEntries = new SortedList();
		private SortedList presentEntries = new SortedList();
		public void Exec( MIRORELContext ctx )
		{
			EngineState cx = ( ( ContextAccess )ctx ).PU();
			string mask = ctx.GetInput( "mask" );
			string source = ctx.GetInput( "source" );
			FeedResponse rs = cx.PJ( ProfileSource.l );
			presentEntries = new SortedList();
			// First get all entries
			StringList SDi = rs.GetAttrNames( "*" );
			for ( int i = 0; i < SDi.Size(); i++ )
			{
				ProfileEntry pe = new ProfileEntry();
				string name = ( string )SDi.GetAt( i );
				pe.name = name;
				pe.value = rs.Get( name );
				presentEntries.Add( name, pe );
			}
			// Then go through all the connectors to get their names
			ctx.Call( "mirorelListOperations?listsource=true", null, this, null );
			if ( source == "missing" )
			{
				presentEntries = new SortedList( missingEntries );
			}
			IEnumerator keys = presentEntries.Keys.GetEnumerator();
			while ( keys.MoveNext() )
			{
				string key = ( string )keys.Current;
				if ( FeedHelper.c( key, mask ) )
				{
					ProfileEntry pe = ( ProfileEntry )( presentEntries[ key ] );
					ctx.SetOutput( "name", pe.name );
					ctx.SetOutput( "value", pe.value );
					for ( int i = 0; i < pe.connectors.Count; i++ )
					{
						ctx.SetOutput( "connector#", ( string )( pe.connectors[ i ] ) );
					}
                    for ( int i = 0; i < pe.operations.Count; i++ )
                    {
                        ctx.SetOutput("operation#", (string)(pe.operations[i]));
                    }
					ctx.PushItem();
				}
			}
		}
		public void FireItem( MIRORELItem item )
		{
			ProfileEntry pe;
			string source = item.GetAttr( "mirorel:source" );
			if ( source != null )
			{
				StringList ri = FeedHelper.Split( source, null );
				for ( int i = 0; i < ri.Size(); i++ )
				{
					pe = ( ProfileEntry )presentEntries[ ( string )ri.GetAt( i ) ];
					pe = pe != null ? pe : ( ProfileEntry )missingEntries[ ( string )ri.GetAt( i ) ];
					if ( pe == null )
					{
						pe = new ProfileEntry();
						missingEntries[ ( string )ri.GetAt( i ) ] = pe;
					}
					pe.name = ( string )ri.GetAt( i );
					pe.connectors.Add( item.GetAttr( "mirorel:connector" ) );
					pe.operations.Add( item.GetAttr( "mirorel:shortname" ) );
				}
			}
		}
		private sealed class ProfileEntry
		{
			public ArrayList connectors = new ArrayList();
			public ArrayList operations = new ArrayList();
			public string value = "";
			public string name = "";
		}
	}
}
