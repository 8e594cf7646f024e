/*
 * Lists profile entries together with the connectors and operations that reference them. Exec
 * first records every set profile attribute. It then calls the list-operations operation with
 * listsource=true and this object as callback, so FireItem runs for each operation item. FireItem
 * attaches each usage to a set entry or creates a missing one. This order matters, since FireItem
 * can only tie usage to set entries already recorded. Finally the chosen list is filtered by mask
 * and pushed as one item per entry.
 */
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
			return @"
				<mirorel:info desc='Shows the attributes held in the profile.'>
                     " + InfoHelper.NamespaceInfo + @"
					<input name=mask desc='The pattern to use to filter profile attributes.' default='*'/>
                    <input name=source desc='The profile to be listed. Options are set and missing.' default='set'/>
					<output name=name desc='The name of the profile attribute.'/>
                    <output name=value desc='The current value of the profile attribute.'/>
                    <output name=connector# desc='The connectors that use this profile entry.'/>
                    <output name=operation# desc='The operations that use this profile entry.'/>
				</mirorel:info>";
		}
		private SortedList missingEntries = new SortedList();
		private SortedList presentEntries = new SortedList();
		public void Exec( MIRORELContext ctx )
		{
			EngineState state = ( ( ContextAccess )ctx ).GetEngineState();
			string mask = ctx.GetInput( "mask" );
			string source = ctx.GetInput( "source" );
			FeedResponse profile = state.LoadProfile( ProfileSource.l );
			presentEntries = new SortedList();
			// First get all entries
			StringList names = profile.GetAttrNames( "*" );
			for ( int i = 0; i < names.Size(); i++ )
			{
				ProfileEntry entry = new ProfileEntry();
				string name = ( string )names.GetAt( i );
				entry.name = name;
				entry.value = profile.Get( name );
				presentEntries.Add( name, entry );
			}
			// Then go through all the connectors to get their names
			ctx.Call( "mirorelListOperations?listsource=true", null, this, null );
			// For source=missing, the output list becomes a copy of the entries that are
			// referenced but not set, whose value stays empty.
			if ( source == "missing" )
			{
				presentEntries = new SortedList( missingEntries );
			}
			IEnumerator keys = presentEntries.Keys.GetEnumerator();
			while ( keys.MoveNext() )
			{
				string key = ( string )keys.Current;
				if ( FeedHelper.MatchesMask( key, mask ) )
				{
					ProfileEntry entry = ( ProfileEntry )( presentEntries[ key ] );
					ctx.SetOutput( "name", entry.name );
					ctx.SetOutput( "value", entry.value );
					// connector# repeats once per using operation, so a connector with two
					// operations using the entry is listed twice.
					for ( int i = 0; i < entry.connectors.Count; i++ )
					{
						ctx.SetOutput( "connector#", ( string )( entry.connectors[ i ] ) );
					}
                    for ( int i = 0; i < entry.operations.Count; i++ )
                    {
                        ctx.SetOutput("operation#", (string)(entry.operations[i]));
                    }
					ctx.PushItem();
				}
			}
		}
		public void FireItem( MIRORELItem item )
		{
			ProfileEntry entry;
			string source = item.GetAttr( "mirorel:source" );
			if ( source != null )
			{
				StringList sources = FeedHelper.Split( source, null );
				for ( int i = 0; i < sources.Size(); i++ )
				{
					// Each referenced name is attached to the set entry if one exists, otherwise
					// to a missing entry created on first sight, so later operations using the
					// same name add to the same record.
					entry = ( ProfileEntry )presentEntries[ ( string )sources.GetAt( i ) ];
					entry = entry != null ? entry : ( ProfileEntry )missingEntries[ ( string )sources.GetAt( i ) ];
					if ( entry == null )
					{
						entry = new ProfileEntry();
						missingEntries[ ( string )sources.GetAt( i ) ] = entry;
					}
					entry.name = ( string )sources.GetAt( i );
					entry.connectors.Add( item.GetAttr( "mirorel:connector" ) );
					entry.operations.Add( item.GetAttr( "mirorel:shortname" ) );
				}
			}
		}
		/// <summary>
		/// Per-entry record in which connectors and operations are filled in parallel, one pair per
		/// referencing operation.
		/// </summary>
		private sealed class ProfileEntry
		{
			public ArrayList connectors = new ArrayList();
			public ArrayList operations = new ArrayList();
			public string value = "";
			public string name = "";
		}
	}
}
