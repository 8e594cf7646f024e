using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelmeTro.Support;

namespace MelmeTro.BeldeVio
{
	/// <summary>
	/// In-memory catalog of connector libraries (mlist, keyed by library), operations (olist) and
	/// formatters (elist), both keyed by full type name. It is filled by scanning assemblies, from
	/// a process-wide memory cache, or by parsing info XML.
	/// </summary>
	public class OpCache : ConnectorBase
	{
		/// <summary>
		/// Builds the info XML for the first library whose module prefixes start with conname,
		/// ignoring case, plus every operation and formatter whose name starts with conname.
		/// Returns null when no library matches, so no file is written for it.
		/// </summary>
		public string serialize(string conname)
		{
			string xstr = "<mirorel:connector xmlns:mirorel=\"" + ProfileNames.aps + "\"";
			bool tf = false;
			string key;
			ConnectorInfo cInfo;
			OperationEntry oInfo;
			string pname;
			
			if ( mlist.Count > 0 )
			{
				IEnumerator myEnumerator = mlist.Keys.GetEnumerator();
				while ( myEnumerator.MoveNext() )
				{
					key = (string)myEnumerator.Current;
					cInfo = (ConnectorInfo) mlist[key];
					
					IEnumerator myEnumerator2 = cInfo.akg.Keys.GetEnumerator();
					while ( myEnumerator2.MoveNext() )
					{
						pname = (string) myEnumerator2.Current;
						// Prefix match, not equality, so a conname of "a" also matches modules
						// such as "abc".
						if ( pname.ToLower().StartsWith( conname.ToLower() ) )
						{
							xstr += " company=\"" + FeedHelper.W( cInfo.l ) + "\"";
							xstr += " configuration=\"" + FeedHelper.W( cInfo.P ) + "\"";
							xstr += " copyright=\"" + FeedHelper.W( cInfo.M ) + "\"";
							xstr += " description=\"" + FeedHelper.W( cInfo.f ) + "\"";
							xstr += " product=\"" + FeedHelper.W( cInfo.G ) + "\"";
							xstr += " title=\"" + FeedHelper.W( cInfo.n ) + "\"";
							xstr += " version=\"" + FeedHelper.W( cInfo.U ) + "\"";
							xstr += " platforms=\"" + FeedHelper.W( cInfo.H ) + "\"";
						
							// The jar path is the library path with its last ".dll" and anything
							// after it replaced by ".jar". A W with no ".dll" (read from a jar
							// attribute) is the jar path itself.
							if ( cInfo.H.IndexOf("JAVA") >= 0 )
							{
								int dll = cInfo.W.LastIndexOf(".dll");
								xstr += " jar=\"" + FeedHelper.W(
									dll < 0 ? cInfo.W : cInfo.W.Substring(0, dll) + ".jar") +
									"\"";
							}

							xstr += " library=\"" + FeedHelper.W( cInfo.W ) + "\"";
							xstr += " keywords=\"" + FeedHelper.W( cInfo.x ) + "\"";
							xstr += " url=\"" + FeedHelper.W( cInfo.o ) + "\"";

							xstr += ">\n";
							tf = true;

							// Only the first matching library supplies the connector attributes;
							// the flag below then ends the outer loop too.
							break;
						 }
						 else
							continue;
					}

					if ( tf )
						break;		
				}	
			}

			if ( !tf )
				return null;

			if ( olist.Count > 0 )
			{
				string info;
				IEnumerator myEnumerator = olist.Keys.GetEnumerator();
				while ( myEnumerator.MoveNext() )
				{
					info = (string)myEnumerator.Current;
					oInfo = (OperationEntry) olist[info];
					
					// Operations are filtered by name prefix alone, not by which library they came
					// from.
					if ( oInfo.f.ToLower().StartsWith(conname.ToLower()) == false )
						continue;
				
					xstr += "<mirorel:operation name=\"" + 
						FeedHelper.W( oInfo.f ) +
						"\" shortname=\"" +
						FeedHelper.W( oInfo.M ) +
						"\" modname=\"" +
						FeedHelper.W( oInfo.P ) + 
						"\">\n";
				
					OperationDescriptor io = new OperationDescriptor(oInfo.f);					
					// Operation info is parsed and written back out through InfoHelper, while
					// formatter info below is appended as the raw stored XML.
					io.PB(oInfo.l);
					xstr += InfoHelper.PW( io );		

					xstr += "\n</mirorel:operation>\n";
				}			
			}
			
			if ( elist.Count > 0 )
			{
				string info;
				IEnumerator myEnumerator = elist.Keys.GetEnumerator();
				while ( myEnumerator.MoveNext() )
				{
					info = (string)myEnumerator.Current;
					oInfo = (OperationEntry) elist[info];
					
					if ( oInfo.f.ToLower().StartsWith(conname.ToLower()) == false )
						continue;

						xstr += "<mirorel:formatter name=\"" + 
							FeedHelper.W( oInfo.f ) +
							"\" shortname=\"" +
							FeedHelper.W( oInfo.M ) +
							"\" modname=\"" +
							FeedHelper.W( oInfo.P ) +
							"\" type=\"" +
							FeedHelper.W( oInfo.B ) +
							"\">\n";
				
						xstr += oInfo.l;

						xstr += "\n</mirorel:formatter>\n";
				}			
			}			

			xstr += "</mirorel:connector>\n\n";		

			return xstr;
		}
		
		/// <summary>
		/// Writes serialize(conname) to "&lt;pat&gt;/&lt;conname&gt;.info", replacing any existing
		/// file, and creates the directory first. When nothing matches, no file is created.
		/// </summary>
		private void save2Path(string pat, string conname)
		{
			FileStream fs = null;
			string info;
			byte[] thebytes;
			
			try
			{
				if ( !Directory.Exists( pat ) )
					Directory.CreateDirectory( pat );

				info = serialize(conname);

				if ( info == null )
					return;
				
				fs = new FileStream( Path.Combine(pat, conname+".info") , FileMode.Create, FileAccess.Write);
				
				thebytes = encoding.GetBytes( info );
			
				fs.Write( thebytes, 0, thebytes.Length );
			}
			catch (Exception exc)
			{
				throw( exc );
			}
			finally
			{
				if ( fs!= null )
					fs.Close();
			}	
		}
		
		/// <summary>
		/// Streams an info file through the XML reader in 1024-byte chunks. Any failure gives
		/// false, and the lists may then hold a partial load.
		/// </summary>
		public bool updateFromFile(string file)
		{
			bool isuccess = false;
			int n = 0;
			
			try
			{
				reader = new ProfileXmlReader(this, this);
				reader.PV(true);
				fileStream = new FileStream( file, FileMode.Open, FileAccess.Read );
				Decoder decoder = encoding.GetDecoder();
				char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];
				
				while ((n = fileStream.Read(buffer, 0, buffer.Length)) != 0)
				{		
					// The decoder keeps the bytes of a multi-byte UTF-8 character split across a
					// chunk boundary until the next chunk completes it.
					reader.PR( new string( chars, 0, decoder.GetChars( buffer, 0, n, chars, 0 ) ) );
				}	
				
				isuccess = true;
				
			}
			catch (Exception)
			{
			}
			finally
			{
				if ( fileStream != null)
					fileStream.Close();
			}	
			
			return isuccess;		
		}

		public OpCache(string cpath)
		{
			cachePath = cpath;			
		}

		public OpCache()
		{
			cachePath = null;			
		}
  
		/// <summary>
		/// The source must actually be a ConnectorCatalog or the cast throws.
		/// </summary>
		internal OpCache( string cpath, CacheSource source)
		{
			cachePath = cpath;
			catalog = (ConnectorCatalog) source;			
		}

		internal OpCache(string cpath, CacheSource source, IErrorSink sink) : this(cpath, source)
		{
			errorSink = sink;
		}

		internal OpCache(string cpath, CacheSource source, IErrorSink sink, string key) : this(cpath, source, sink)
		{
			this.cacheKey = key;
		}
		
		private OperationEntry currentEntry = null;
		private ConnectorCatalog catalog = null;
		private IErrorSink errorSink = null;
		private string cachePath = null;	
		
		private string cacheKey = "";
		public  SortedList olist = new SortedList();
		public  SortedList elist = new SortedList();
		public  SortedList mlist = new SortedList();
		/// <summary>
		/// Shared by every instance in the process and keyed by cacheKey; access it only under
		/// memLock.
		/// </summary>
		private static Hashtable memCache = new Hashtable();
		private static Object memLock = new Object();
		
		private ProfileXmlReader reader = null;
		private byte[] buffer = new byte[1024];
		private string infoNamespace = ProfileNames.aps;
		private UTF8Encoding encoding = new UTF8Encoding();
		private FileStream fileStream = null;
		
		/// <summary>
		/// Scans every catalog assembly and fills the lists from type groups 1 (operations), 2
		/// (Attribute), 3 (Item) and 4 (Feed) formatters. Returns how many types were added.
		/// </summary>
		public int generateCache()
		{
			int cnt = 0;
			IEnumerator<ConnectorAssembly> myEnumerator = 
                this.catalog.PQ().GetEnumerator();
			ConnectorAssembly oentry;
			int i;
			
			while ( myEnumerator.MoveNext() )
			{
				oentry = myEnumerator.Current;					
				
                ConnectorInfo temp2 = null;

                try 
                {
                    temp2 = oentry.Pi();
                    // Libraries are keyed by lowercased path. A later assembly with the same key,
                    // or the same type name, overwrites the earlier entry.
                    mlist[temp2.W.ToLower()] = temp2;
                }
				catch (Exception exc)
				{
					if ( errorSink!= null )
						errorSink.PG("error", "Failed to get the assembly information of a connector assembly." +
							exc.Message );
                    // Without assembly information there is no module name to record, so the whole
                    // assembly is skipped.
                    continue;
				}

				IEnumerator<TypeEntry> myEnumerator2 = 
                    oentry.Px(1).GetEnumerator();

                OperationEntry x1;

                while (myEnumerator2.MoveNext())
                {
                    TypeEntry thet = myEnumerator2.Current;

                    try
                    {
                        x1 = new OperationEntry();

                        x1.f = thet.Name;
                        x1.M = thet.Description;
                        x1.l = thet.ResolveInfoXml();
                        x1.P = Path.GetFileName(temp2.B).ToLower();

                        olist[x1.f] = x1;

                        // The module prefix is the name before its last dot: "a.b.c" registers
                        // "a.b". serialize and cacheToFile rely on these prefixes.
                        i = thet.Name.LastIndexOf('.');
                        if (i != -1)
                            temp2.akg[thet.Name.Substring(0, i)] = thet.Name.Substring(0, i);

                        cnt++;
                    }
                    catch (Exception rexc)
                    {
                        if (errorSink != null)
                            errorSink.PG("error", "Failed to get the meta data for the type:" + thet.Name +
                                ". Error: " + rexc.Message);

                    }
                }
                myEnumerator2 = oentry.Px(2).GetEnumerator();

                while (myEnumerator2.MoveNext())
                {
                    TypeEntry thet = myEnumerator2.Current;

                    try
                    {
                        x1 = new OperationEntry();

                        x1.f = thet.Name;
                        x1.M = thet.Description;
                        x1.l = thet.ResolveInfoXml();
                        x1.P = Path.GetFileName(temp2.B).ToLower();
                        x1.B = "Attribute";
                        elist[x1.f] = x1;
                        cnt++;
                    }
                    catch (Exception rexc)
                    {
                        if (errorSink != null)
                            errorSink.PG("error", "Failed to get the meta data for the type:" + thet.Name +
                                ". Error: " + rexc.Message);

                    }
                }

                myEnumerator2 = oentry.Px(3).GetEnumerator();

                while (myEnumerator2.MoveNext())
                {
                    TypeEntry thet = myEnumerator2.Current;

                    try
                    {

                        x1 = new OperationEntry();

                        x1.f = thet.Name;
                        x1.M = thet.Description;
                        x1.l = thet.ResolveInfoXml();
                        x1.P = Path.GetFileName(temp2.B).ToLower();
                        x1.B = "Item";
                        elist[x1.f] = x1;
                        cnt++;
                    }
                    catch (Exception rexc)
                    {
                        if (errorSink != null)
                            errorSink.PG("error", "Failed to get the meta data for the type:" + thet.Name +
                                ". Error: " + rexc.Message);

                    }
                }

                myEnumerator2 = oentry.Px(4).GetEnumerator();
                while ( myEnumerator2.MoveNext() )
				{
                    TypeEntry thet = myEnumerator2.Current;
						
					try
					{

                        x1 = new OperationEntry();
                        
                        x1.f = thet.Name;
                        x1.M = thet.Description;
                        x1.l = thet.ResolveInfoXml();
                        x1.P = Path.GetFileName(temp2.B).ToLower();
                        x1.B = "Feed";
                        elist[x1.f] = x1;
                        cnt++;
                    }
					catch (Exception rexc)
					{
						if ( errorSink!= null )
							errorSink.PG("error", "Failed to get the meta data for the type:" + thet.Name + 
								". Error: " + rexc.Message );
													
					}
				}
				
			}
		
			return ( cnt );
		}
		
		/// <summary>
		/// Writes one info file per module prefix of each library. The pat argument is ignored and
		/// cachePath is used, so it must be set.
		/// </summary>
		public  void cacheToFile(string pat)
		{
			IEnumerator enume = this.mlist.Values.GetEnumerator();
            
			while ( enume.MoveNext() )
			{
                ConnectorInfo oInfo = (ConnectorInfo)enume.Current;
				IEnumerator modEnum = oInfo.akg.Keys.GetEnumerator();
				string conname;
				while ( modEnum.MoveNext() )
				{
					conname = (string) modEnum.Current;
					save2Path( cachePath, conname );
				}
			}			
		}
		
		/// <summary>
		/// Hashtable.Add throws on an existing key, which is swallowed. The first stored catalog
		/// for a key is kept and later calls change nothing. The stored lists are shared by
		/// reference with this instance.
		/// </summary>
		public  void cacheToMem()
		{
			try
			{	
				lock (memLock)
				{
                    memCache.Add("_opcache" + cacheKey, olist);
				    memCache.Add("_formatcache" + cacheKey, elist);
				    memCache.Add("_modcache" + cacheKey, mlist);
				}					
			}
			catch (Exception)
			{
			}
		}
		
		/// <summary>
		/// Succeeds only when all three lists are present. Otherwise it starts new empty lists and
		/// returns false so the caller regenerates. On success the lists are the shared cached
		/// objects, not copies; they are never cleared here.
		/// </summary>
		public bool updateFromMem()
		{
			olist = new SortedList();
			elist = new SortedList();
			mlist = new SortedList();			
			SortedList temp;
			int x = 0;
			
			try
			{	
				lock (memLock)
				{
                    temp = (SortedList)memCache["_modcache" + cacheKey];

					if ( temp != null )
					{
						mlist = temp;
						x++;
					}

                    temp = (SortedList)memCache["_opcache" + cacheKey];

					if ( temp != null )
					{
						olist = temp;
						x++;
					}

                    temp = (SortedList)memCache["_formatcache" + cacheKey];

					if ( temp != null )
					{
						elist = temp;
						x++;
					}
				}					
			}
			catch (Exception)
			{
			}

			if ( x != 3)
			{
				olist = new SortedList();
				elist = new SortedList();
				mlist = new SortedList();			
				return false;
			}

			return true;
		}

		public bool updateFromString(string info_xml)
		{
			bool isuccess=false;
			
			try
			{
				reader = new ProfileXmlReader(this, this);
				reader.Pc(true);
				reader.PV(true);
				reader.PR( info_xml );

				isuccess=true;	
			}
			catch (Exception)
			{
			}	
			
			return isuccess;		
		}
		
		#region IInfoHandler Members

		/// <summary>
		/// Character data is appended to the open operation or formatter only. Text outside one is
		/// dropped.
		/// </summary>
		public void FireCharacters(byte[] text)
		{
			if ( currentEntry != null )
				currentEntry.l += encoding.GetString(text);
		}

		public void FireComment(string text)
		{
		}

		/// <summary>
		/// Attribute names and values are collected in parallel lists so each name's index finds
		/// its value.
		/// </summary>
		public void FireEndElement(string nameSpace, string element, string QName, bool isEmpty)
		{		
            ParseState keys = reader.cob;
            StringList r = new StringList();
            StringList values = new StringList();
			int idx;
			
			for (idx = 0;idx<keys.cmu.Size();idx++)
			{
                ElementEntry ab = (ElementEntry)keys.cmu.Get(idx);
                r.Add(ab.PD());
				values.Add( ab.PT() );
			}
			
			if ( element.Equals("connector") )
			{
				ConnectorInfo oInfo = new ConnectorInfo();
				int si = -1;

                // "library" is read after "jar", so when both are present the library value wins.
                if ((si = r.IndexOf("jar")) != -1)
                        oInfo.W = (string)values.Get(si);

                if ((si = r.IndexOf("library")) != -1)
					oInfo.W = (string) values.Get( si );

                if ((si = r.IndexOf("product")) != -1)
					oInfo.G = (string) values.Get( si );

                if ((si = r.IndexOf("configuration")) != -1)
					oInfo.P = (string) values.Get( si );

                if ((si = r.IndexOf("company")) != -1)
					oInfo.l = (string) values.Get( si );

                if ((si = r.IndexOf("copyright")) != -1)
					oInfo.M = (string) values.Get( si );

                if ((si = r.IndexOf("description")) != -1)
					oInfo.f = (string) values.Get( si );

                if ((si = r.IndexOf("title")) != -1)
					oInfo.n = (string) values.Get( si );

                if ((si = r.IndexOf("version")) != -1)
					oInfo.U = (string) values.Get( si );

                if ((si = r.IndexOf("keywords")) != -1)
					oInfo.x = (string) values.Get( si );

                if ((si = r.IndexOf("url")) != -1)
					oInfo.o = (string) values.Get( si );

                if ((si = r.IndexOf("platforms")) != -1)
					oInfo.H = (string) values.Get( si );

				// The comparison is with the empty string only. A null W passes the check, and
				// null is not a valid SortedList key.
				if ( oInfo.W != "" )
					mlist[oInfo.W] = oInfo;

            }
			else if ( element.Equals("operation") || element.EndsWith("formatter") )
			{
				int si = -1;

                if ((si = r.IndexOf("name")) != -1)
					currentEntry.f = (string) values.Get( si );

                if ((si = r.IndexOf("shortname")) != -1)
					currentEntry.M = (string) values.Get( si );

                if ((si = r.IndexOf("modname")) != -1)
					currentEntry.P = (string) values.Get( si );

                if ((si =r.IndexOf("type")) != -1)
					currentEntry.B = (string) values.Get( si );

				ParseState sitem = null;

                // A nested info element replaces any text gathered from characters or CDATA with
                // the raw source slice.
                if ((sitem = keys.Ml("info")) != null)
                    currentEntry.l = sitem.cnf.PK(sitem.cmx, sitem.cmy);

				if ( element.Equals("operation") )
					olist[currentEntry.f] = currentEntry;
				else
					elist[currentEntry.f] = currentEntry;
				
				currentEntry = null;
            }
        }

		public void FireEndPrefixMapping(string prefix)
		{
		}

		public void FireError(int errorCode, string description)
		{
		}

		public void FireEvalEntity(string entity, string[] value)
		{
		}

		public void FireIgnorableWhitespace(string text)
		{
		}

		public void FireMeta(string text)
		{
		}

		public void FirePI(string text)
		{
		}

		public void FireSpecialSection(string sectionId, string text)
		{
			// Assumes a CDATA section only appears inside an operation or formatter. Elsewhere
			// currentEntry is null.
			if ( sectionId.Equals("CDATA") )
				currentEntry.l += text;
		}

		public void FireStartElement(string nameSpace, string element, string QName, bool isEmpty)
		{
            if (element.Equals("operation") || element.Equals("formatter"))
                currentEntry = new OperationEntry();
		}

		public void FireStartPrefixMapping(string prefix, string URI)
		{
		}

		#endregion

	}
}
