/*
 * Pushes one feed item for each .mirorel and .rsd script file under a mapped path. Exec copies the
 * inputs into fields and hands off to Dump. Dump reads those fields instead of taking them as
 * arguments, so Exec must set them before Dump runs. Within a directory, all .mirorel files are
 * pushed before the .rsd files. With recurse set, each subdirectory is then walked depth-first
 * after its parent's files.
 */
using System.Collections.Generic;
using System.IO;

using MelmeTro.Support;

namespace MelmeTro.BeldeVio
{
	public class ListFeeds : MIRORELOperation
	{
		public string Info()
		{
			return @"
				<mirorel:info desc='Lists the feeds currently installed in MelmeTro.' treatas='list'>
                    " + InfoHelper.NamespaceInfo + InfoHelper.ListFeedsNamespaceInfo + @"
                    <input name=recurse desc='To selectively recurse through sub-directories.' default='false' values='true, false'/>
                    <input name=listinfo desc='To optionally list the info of the script.' def='true' values='false, true'/>
                    <input name=path desc='List the feeds at the path specified. Ideally you should leave the default unchanged so that the path changes as you drop the .mirorel in different directories.' def='.'/>
                    <input name=siteurl desc='The operation will use the siteURL to form the complete URL to be advertized for the scripts.'/>
                    <output name=title desc='The title of the script.'/> 
                    <output name=description desc='The description of the script.'/>     
                    <output name=url desc='The URL of the script.'/>    
                    <output name=infourl desc='The URL of the info (meta-data) of the script.'/>
                    <output name=cdate desc='The date on which this feed was created.'/> 
                    <output name=mdate desc='The date on which this feed was modified.'/>
                    <output name=filename desc='The filename of the script.'/>
                    <output name=infoxml desc='The metadata for the feed.'/>     
               </mirorel:info>";
		}
		private string siteURL = null;
		private string connectorURL = null;
		private bool recurse = false;
		private bool listInfo = false;
		/// <summary>
		/// Context saved for Dump, which pushes items through it during the recursive walk.
		/// </summary>
		private MIRORELContext mycontext = null;
		public void Exec( MIRORELContext ctx )
		{
			mycontext = ctx;
			string path = ctx.MapPath( ctx.GetInput( "path" ) );
			recurse = MIRORELUtils.GetAsBool( ctx.GetInput( "recurse" ) );
			listInfo = MIRORELUtils.GetAsBool( ctx.GetInput( "listinfo" ) );
			siteURL = ctx.GetInput( "siteurl" );
			EngineState state = ( ( ContextAccess )ctx ).GetEngineState();
			connectorURL = state.Config.RootDirectory;
			Dump( path );
		}
		private void Dump( string path )
		{
			DirectoryInfo di = new DirectoryInfo( path );
			// A path that does not exist makes GetFiles throw, which ends Exec with that
			// exception.
			FileInfo[] files = di.GetFiles( "*.mirorel" );
            for (int i = 0; i < files.Length; i++)
            {
                FileInfo fi = files[i];
                // Each file becomes one item, and listInfo decides whether PushScriptItem includes
                // the script's info.
                FeedHelper.PushScriptItem(fi.FullName, mycontext, listInfo);
            }
            files = di.GetFiles("*.rsd");
            for (int i = 0; i < files.Length; i++)
            {
                FileInfo fi = files[i];
                FeedHelper.PushScriptItem(fi.FullName, mycontext, listInfo);
            }
			// Each subdirectory is dumped in full, its files and then its own subdirectories,
			// before the next sibling is visited.
			if ( recurse )
			{
				DirectoryInfo[] subDirectories = di.GetDirectories();
                for (int i = 0; i < subDirectories.Length; i++)
                {
                    DirectoryInfo subDirectory = subDirectories[i];
                    Dump(subDirectory.FullName);
                }
			}
		}
	}
}
