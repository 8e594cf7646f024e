/*
 * Builds a catalog of connector libraries, operations and formatters, and moves it between
 * assemblies, XML and memory. generateCache scans the assemblies of the catalog source. It records
 * each library under its lowercased path, each operation and formatter under its full type name,
 * and each operation's module prefix on its library. serialize gathers everything whose name
 * starts with a prefix into one connector XML document, and cacheToFile writes one such ".info"
 * file per prefix. updateFromFile and updateFromString rebuild the lists by parsing that XML, with
 * this object receiving the reader's Fire callbacks. cacheToMem and updateFromMem share the three
 * lists through a static table under a lock, keyed by cacheKey.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelmeTro.Support;

namespace MelmeTro.BeldeVio
{
	/// <summary>
	/// In-memory catalog of connector libraries (keyed by library), operations and formatters
	/// (both keyed by full type name). It is filled by scanning assemblies, from a process-wide
	/// memory cache, or by parsing info XML.
	/// </summary>
	public class OpCache : ConnectorBase
	{
		/// <summary>
		/// Picks the first library, in sorted key order, that has a module prefix starting with
		/// conname (ignoring case) and writes its attributes; returns null if none matches. It then
		/// appends every operation and formatter whose full name starts with conname, also ignoring
		/// case. For example, conname "net.mail" matches the prefix "Net.Mail" and the operation
		/// "Net.Mail.Send".
		/// </summary>
		public string serialize(string conname)
		{
			// The root tag is left open until a matched library's attributes are added and closed
			// with '>'; without a match the string is thrown away.
			string xml = "<mirorel:connector xmlns:mirorel=\"" + ProfileNames.InfoNamespace + "\"";
			bool found = false;
			string key;
			ConnectorInfo cInfo;
			OperationEntry oInfo;
			string modulePrefix;
			
			if ( libraries.Count > 0 )
			{
				IEnumerator myEnumerator = libraries.Keys.GetEnumerator();
				while ( myEnumerator.MoveNext() )
				{
					key = (string)myEnumerator.Current;
					cInfo = (ConnectorInfo) libraries[key];
					
					IEnumerator myEnumerator2 = cInfo.ModulePrefixes.Keys.GetEnumerator();
					while ( myEnumerator2.MoveNext() )
					{
						modulePrefix = (string) myEnumerator2.Current;
						// This is a plain prefix test, so conname "net" matches both "Net.Mail"
						// and "Network"; the first match ends both loops.
						if ( modulePrefix.ToLower().StartsWith( conname.ToLower() ) )
						{
							xml += " company=\"" + FeedHelper.EscapeXml( cInfo.Company ) + "\"";
							xml += " configuration=\"" + FeedHelper.EscapeXml( cInfo.Configuration ) + "\"";
							xml += " copyright=\"" + FeedHelper.EscapeXml( cInfo.Copyright ) + "\"";
							xml += " description=\"" + FeedHelper.EscapeXml( cInfo.Description ) + "\"";
							xml += " product=\"" + FeedHelper.EscapeXml( cInfo.Product ) + "\"";
							xml += " title=\"" + FeedHelper.EscapeXml( cInfo.Title ) + "\"";
							xml += " version=\"" + FeedHelper.EscapeXml( cInfo.Version ) + "\"";
							xml += " platforms=\"" + FeedHelper.EscapeXml( cInfo.Platforms ) + "\"";
						
							// The jar path is the library path with its last ".dll" and anything
							// after it replaced by ".jar". A W with no ".dll" (read from a jar
							// attribute) is the jar path itself.
							if ( cInfo.Platforms.IndexOf("JAVA") >= 0 )
							{
								// The "JAVA" test above is case-sensitive; for Library
								// "lib/Net.Mail.dll" the jar attribute becomes "lib/Net.Mail.jar".
								int dll = cInfo.Library.LastIndexOf(".dll");
								xml += " jar=\"" + FeedHelper.EscapeXml(
									dll < 0 ? cInfo.Library : cInfo.Library.Substring(0, dll) + ".jar") +
									"\"";
							}

							xml += " library=\"" + FeedHelper.EscapeXml( cInfo.Library ) + "\"";
							xml += " keywords=\"" + FeedHelper.EscapeXml( cInfo.Keywords ) + "\"";
							xml += " url=\"" + FeedHelper.EscapeXml( cInfo.Url ) + "\"";

							xml += ">\n";
							found = true;

							break;
						 }
						 else
							continue;
					}

					// found carries the inner loop's break out to the outer loop.
					if ( found )
						break;		
				}	
			}

			// With no matching library, save2Path writes no file for this prefix.
			if ( !found )
				return null;

			if ( operations.Count > 0 )
			{
				string info;
				IEnumerator myEnumerator = operations.Keys.GetEnumerator();
				while ( myEnumerator.MoveNext() )
				{
					info = (string)myEnumerator.Current;
					oInfo = (OperationEntry) operations[info];
					
					if ( oInfo.FullName.ToLower().StartsWith(conname.ToLower()) == false )
						continue;
				
					xml += "<mirorel:operation name=\"" + 
						FeedHelper.EscapeXml( oInfo.FullName ) +
						"\" shortname=\"" +
						FeedHelper.EscapeXml( oInfo.ShortName ) +
						"\" modname=\"" +
						FeedHelper.EscapeXml( oInfo.Library ) + 
						"\">\n";
				
					// Operation info is parsed into a descriptor and rendered again through
					// InfoHelper, whereas formatter info below is appended as stored.
					OperationDescriptor io = new OperationDescriptor(oInfo.FullName);					
					io.ParseInfo(oInfo.InfoXml);
					xml += InfoHelper.ToInfoXml( io );		

					xml += "\n</mirorel:operation>\n";
				}			
			}
			
			if ( formatters.Count > 0 )
			{
				string info;
				IEnumerator myEnumerator = formatters.Keys.GetEnumerator();
				while ( myEnumerator.MoveNext() )
				{
					info = (string)myEnumerator.Current;
					oInfo = (OperationEntry) formatters[info];
					
					if ( oInfo.FullName.ToLower().StartsWith(conname.ToLower()) == false )
						continue;

						xml += "<mirorel:formatter name=\"" + 
							FeedHelper.EscapeXml( oInfo.FullName ) +
							"\" shortname=\"" +
							FeedHelper.EscapeXml( oInfo.ShortName ) +
							"\" modname=\"" +
							FeedHelper.EscapeXml( oInfo.Library ) +
							"\" type=\"" +
							FeedHelper.EscapeXml( oInfo.Kind ) +
							"\">\n";
				
						// InfoXml goes in unescaped, so the document only parses if this text is
						// itself well-formed XML.
						xml += oInfo.InfoXml;

						xml += "\n</mirorel:formatter>\n";
				}			
			}			

			xml += "</mirorel:connector>\n\n";		

			return xml;
		}
		
		/// <summary>
		/// Writes serialize(conname) as UTF-8 to directory/conname.info, creating the directory
		/// when it is absent; when serialize returns null, no file is opened.
		/// </summary>
		private void save2Path(string directory, string conname)
		{
			FileStream fs = null;
			string info;
			byte[] bytes;
			
			try
			{
				if ( !Directory.Exists( directory ) )
					Directory.CreateDirectory( directory );

				info = serialize(conname);

				if ( info == null )
					return;
				
				// FileMode.Create replaces any existing file of that name, so the last save for a
				// prefix wins.
				fs = new FileStream( Path.Combine(directory, conname+".info") , FileMode.Create, FileAccess.Write);
				
				bytes = encoding.GetBytes( info );
			
				fs.Write( bytes, 0, bytes.Length );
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
		/// Parses the file in 1024-byte chunks through one reader, so the parse events add to the
		/// existing lists and replace entries with equal keys. Any exception, including a missing
		/// file, returns false and leaves the lists with whatever was parsed before the failure.
		/// </summary>
		public bool updateFromFile(string file)
		{
			bool success = false;
			int n = 0;
			
			try
			{
				// The Fire methods below are the reader's callbacks, and FireEndElement reads
				// reader.Current, so reader must be assigned before parsing starts.
				reader = new ProfileXmlReader(this, this);
				reader.SetProcessNamespaces(true);
				fileStream = new FileStream( file, FileMode.Open, FileAccess.Read );
				Decoder decoder = encoding.GetDecoder();
				// GetMaxCharCount bounds how many characters a full buffer can decode to, so chars
				// is large enough for any chunk.
				char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];
				
				while ((n = fileStream.Read(buffer, 0, buffer.Length)) != 0)
				{		
					// The decoder keeps the bytes of a multi-byte UTF-8 character split across a
					// chunk boundary until the next chunk completes it.
					reader.Parse( new string( chars, 0, decoder.GetChars( buffer, 0, n, chars, 0 ) ) );
				}	
				
				success = true;
				
			}
			catch (Exception)
			{
			}
			finally
			{
				if ( fileStream != null)
					fileStream.Close();
			}	
			
			return success;		
		}

		/// <summary>
		/// cachePath is the directory cacheToFile writes into.
		/// </summary>
		public OpCache(string cacheDir)
		{
			cachePath = cacheDir;			
		}

		public OpCache()
		{
			cachePath = null;			
		}
  
		/// <summary>
		/// source must be a ConnectorCatalog or the cast throws; generateCache needs catalog, which
		/// only the internal constructors set.
		/// </summary>
		internal OpCache( string cacheDir, CacheSource source)
		{
			cachePath = cacheDir;
			catalog = (ConnectorCatalog) source;			
		}

		internal OpCache(string cacheDir, CacheSource source, IErrorSink sink) : this(cacheDir, source)
		{
			errorSink = sink;
		}

		/// <summary>
		/// cacheKey is appended to the memory-cache keys, so instances with different keys keep
		/// separate lists; it defaults to "".
		/// </summary>
		internal OpCache(string cacheDir, CacheSource source, IErrorSink sink, string key) : this(cacheDir, source, sink)
		{
			this.cacheKey = key;
		}
		
		/// <summary>
		/// Holds the entry being built between FireStartElement and FireEndElement of an operation
		/// or formatter element; null outside one.
		/// </summary>
		private OperationEntry currentEntry = null;
		private ConnectorCatalog catalog = null;
		private IErrorSink errorSink = null;
		private string cachePath = null;	
		
		private string cacheKey = "";
		/// <summary>
		/// Keyed by full type name; SortedList keeps keys ordered, which fixes the order in which
		/// serialize writes them.
		/// </summary>
		public  SortedList operations = new SortedList();
		public  SortedList formatters = new SortedList();
		/// <summary>
		/// Keyed by the lowercased Library when scanned, but by the Library attribute as written
		/// when parsed.
		/// </summary>
		public  SortedList libraries = new SortedList();
		/// <summary>
		/// Static, so one table is shared by every instance in the process; each access takes
		/// memLock.
		/// </summary>
		private static Hashtable memCache = new Hashtable();
		private static Object memLock = new Object();
		
		private ProfileXmlReader reader = null;
		private byte[] buffer = new byte[1024];
		private string infoNamespace = ProfileNames.InfoNamespace;
		private UTF8Encoding encoding = new UTF8Encoding();
		private FileStream fileStream = null;
		
		/// <summary>
		/// Returns how many operation and formatter entries were stored across the four type-entry
		/// kinds queried per assembly. Kind 1 goes to operations, and kinds 2, 3 and 4 go to
		/// formatters tagged "Attribute", "Item" and "Feed". An entry whose full name already
		/// exists replaces the earlier one but still counts.
		/// </summary>
		public int generateCache()
		{
			int cnt = 0;
			IEnumerator<ConnectorAssembly> myEnumerator = 
                this.catalog.GetAssemblies().GetEnumerator();
			ConnectorAssembly connectorAssembly;
			int i;
			
			while ( myEnumerator.MoveNext() )
			{
				connectorAssembly = myEnumerator.Current;					
				
                ConnectorInfo connectorInfo = null;

                try 
                {
                    connectorInfo = connectorAssembly.GetConnectorInfo();
                    // Library keys are lowercased, so paths differing only in case share one slot.
                    libraries[connectorInfo.Library.ToLower()] = connectorInfo;
                }
				catch (Exception exc)
				{
					if ( errorSink!= null )
						errorSink.Log("error", "Failed to get the assembly information of a connector assembly." +
							exc.Message );
                    // The types of this assembly are skipped too, because each entry needs
                    // connectorInfo.
                    continue;
				}

				IEnumerator<TypeEntry> myEnumerator2 = 
                    connectorAssembly.GetTypeEntries(1).GetEnumerator();

                OperationEntry entry;

                while (myEnumerator2.MoveNext())
                {
                    TypeEntry typeEntry = myEnumerator2.Current;

                    try
                    {
                        entry = new OperationEntry();

                        entry.FullName = typeEntry.Name;
                        entry.ShortName = typeEntry.Description;
                        entry.InfoXml = typeEntry.ResolveInfoXml();
                        // Only the lowercased file name is kept; "C:\bin\Net.Mail.dll" becomes
                        // "net.mail.dll".
                        entry.Library = Path.GetFileName(connectorInfo.AssemblyPath).ToLower();

                        operations[entry.FullName] = entry;

                        // The module prefix is the name up to its last dot: "Net.Mail.Send" gives
                        // "Net.Mail". A name with no dot adds no prefix, and only kind 1 types add
                        // prefixes.
                        i = typeEntry.Name.LastIndexOf('.');
                        if (i != -1)
                            connectorInfo.ModulePrefixes[typeEntry.Name.Substring(0, i)] = typeEntry.Name.Substring(0, i);

                        cnt++;
                    }
                    catch (Exception ex)
                    {
                        if (errorSink != null)
                            errorSink.Log("error", "Failed to get the meta data for the type:" + typeEntry.Name +
                                ". Error: " + ex.Message);

                    }
                }
                myEnumerator2 = connectorAssembly.GetTypeEntries(2).GetEnumerator();

                while (myEnumerator2.MoveNext())
                {
                    TypeEntry typeEntry = myEnumerator2.Current;

                    try
                    {
                        entry = new OperationEntry();

                        entry.FullName = typeEntry.Name;
                        entry.ShortName = typeEntry.Description;
                        entry.InfoXml = typeEntry.ResolveInfoXml();
                        entry.Library = Path.GetFileName(connectorInfo.AssemblyPath).ToLower();
                        // Kind is written as the formatter's type attribute by serialize and read
                        // back by FireEndElement.
                        entry.Kind = "Attribute";
                        formatters[entry.FullName] = entry;
                        cnt++;
                    }
                    catch (Exception ex)
                    {
                        if (errorSink != null)
                            errorSink.Log("error", "Failed to get the meta data for the type:" + typeEntry.Name +
                                ". Error: " + ex.Message);

                    }
                }

                myEnumerator2 = connectorAssembly.GetTypeEntries(3).GetEnumerator();

                while (myEnumerator2.MoveNext())
                {
                    TypeEntry typeEntry = myEnumerator2.Current;

                    try
                    {

                        entry = new OperationEntry();

                        entry.FullName = typeEntry.Name;
                        entry.ShortName = typeEntry.Description;
                        entry.InfoXml = typeEntry.ResolveInfoXml();
                        entry.Library = Path.GetFileName(connectorInfo.AssemblyPath).ToLower();
                        entry.Kind = "Item";
                        formatters[entry.FullName] = entry;
                        cnt++;
                    }
                    catch (Exception ex)
                    {
                        if (errorSink != null)
                            errorSink.Log("error", "Failed to get the meta data for the type:" + typeEntry.Name +
                                ". Error: " + ex.Message);

                    }
                }

                myEnumerator2 = connectorAssembly.GetTypeEntries(4).GetEnumerator();
                while ( myEnumerator2.MoveNext() )
				{
                    TypeEntry typeEntry = myEnumerator2.Current;
						
					try
					{

                        entry = new OperationEntry();
                        
                        entry.FullName = typeEntry.Name;
                        entry.ShortName = typeEntry.Description;
                        entry.InfoXml = typeEntry.ResolveInfoXml();
                        entry.Library = Path.GetFileName(connectorInfo.AssemblyPath).ToLower();
                        entry.Kind = "Feed";
                        formatters[entry.FullName] = entry;
                        cnt++;
                    }
					catch (Exception ex)
					{
						if ( errorSink!= null )
							errorSink.Log("error", "Failed to get the meta data for the type:" + typeEntry.Name + 
								". Error: " + ex.Message );
													
					}
				}
				
			}
		
			return ( cnt );
		}
		
		/// <summary>
		/// Writes one .info file into cachePath for each module prefix of each library. Because
		/// serialize matches by prefix, the file for "Net" also holds the "Net.Mail" entries. When
		/// two libraries share a prefix, the later save overwrites the file.
		/// </summary>
		public  void cacheToFile(string directory)
		{
			IEnumerator libraryEnum = this.libraries.Values.GetEnumerator();
            
			while ( libraryEnum.MoveNext() )
			{
                ConnectorInfo oInfo = (ConnectorInfo)libraryEnum.Current;
				IEnumerator modEnum = oInfo.ModulePrefixes.Keys.GetEnumerator();
				string conname;
				while ( modEnum.MoveNext() )
				{
					conname = (string) modEnum.Current;
					save2Path( cachePath, conname );
				}
			}			
		}
		
		/// <summary>
		/// Stores the lists by reference, so later changes are seen by every instance that loads
		/// them. Hashtable.Add throws on an existing key and the catch swallows it, so once
		/// "_opcache" plus the key is present, a later call stores nothing.
		/// </summary>
		public  void cacheToMem()
		{
			try
			{	
				lock (memLock)
				{
                    memCache.Add("_opcache" + cacheKey, operations);
				    memCache.Add("_formatcache" + cacheKey, formatters);
				    memCache.Add("_modcache" + cacheKey, libraries);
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
			operations = new SortedList();
			formatters = new SortedList();
			libraries = new SortedList();			
			SortedList cached;
			int foundCount = 0;
			
			try
			{	
				lock (memLock)
				{
                    // A missing key gives null from the Hashtable and is not counted.
                    cached = (SortedList)memCache["_modcache" + cacheKey];

					if ( cached != null )
					{
						libraries = cached;
						foundCount++;
					}

                    cached = (SortedList)memCache["_opcache" + cacheKey];

					if ( cached != null )
					{
						operations = cached;
						foundCount++;
					}

                    cached = (SortedList)memCache["_formatcache" + cacheKey];

					if ( cached != null )
					{
						formatters = cached;
						foundCount++;
					}
				}					
			}
			catch (Exception)
			{
			}

			if ( foundCount != 3)
			{
				operations = new SortedList();
				formatters = new SortedList();
				libraries = new SortedList();			
				return false;
			}

			return true;
		}

		/// <summary>
		/// Parses the whole string in one call with SetKeepChildren enabled, unlike updateFromFile.
		/// The lists are added to, not reset, and any exception returns false.
		/// </summary>
		public bool updateFromString(string info_xml)
		{
			bool success=false;
			
			try
			{
				reader = new ProfileXmlReader(this, this);
				reader.SetKeepChildren(true);
				reader.SetProcessNamespaces(true);
				reader.Parse( info_xml );

				success=true;	
			}
			catch (Exception)
			{
			}	
			
			return success;		
		}
		
		#region IInfoHandler Members

		/// <summary>
		/// Text inside an operation or formatter element is appended to its InfoXml; text elsewhere
		/// is dropped.
		/// </summary>
		public void FireCharacters(byte[] text)
		{
			if ( currentEntry != null )
				currentEntry.InfoXml += encoding.GetString(text);
		}

		public void FireComment(string text)
		{
		}

		/// <summary>
		/// Copies the ending element's attributes from reader.Current into parallel name and value
		/// lists. For a connector element it builds a library entry, and for an operation or
		/// formatter element it completes and stores currentEntry. Any other element is ignored.
		/// </summary>
		public void FireEndElement(string nameSpace, string element, string QName, bool isEmpty)
		{		
            ParseState parseState = reader.Current;
            StringList names = new StringList();
            StringList values = new StringList();
			int idx;
			
			for (idx = 0;idx<parseState.Attributes.Size();idx++)
			{
                ElementEntry attribute = (ElementEntry)parseState.Attributes.Get(idx);
                names.Add(attribute.GetName());
				values.Add( attribute.GetValue() );
			}
			
			if ( element.Equals("connector") )
			{
				ConnectorInfo oInfo = new ConnectorInfo();
				int index = -1;

                // library is read after jar, so it wins when both are present; a jar-only element
                // keeps the jar path as Library.
                if ((index = names.IndexOf("jar")) != -1)
                        oInfo.Library = (string)values.Get(index);

                if ((index = names.IndexOf("library")) != -1)
					oInfo.Library = (string) values.Get( index );

                if ((index = names.IndexOf("product")) != -1)
					oInfo.Product = (string) values.Get( index );

                if ((index = names.IndexOf("configuration")) != -1)
					oInfo.Configuration = (string) values.Get( index );

                if ((index = names.IndexOf("company")) != -1)
					oInfo.Company = (string) values.Get( index );

                if ((index = names.IndexOf("copyright")) != -1)
					oInfo.Copyright = (string) values.Get( index );

                if ((index = names.IndexOf("description")) != -1)
					oInfo.Description = (string) values.Get( index );

                if ((index = names.IndexOf("title")) != -1)
					oInfo.Title = (string) values.Get( index );

                if ((index = names.IndexOf("version")) != -1)
					oInfo.Version = (string) values.Get( index );

                if ((index = names.IndexOf("keywords")) != -1)
					oInfo.Keywords = (string) values.Get( index );

                if ((index = names.IndexOf("url")) != -1)
					oInfo.Url = (string) values.Get( index );

                if ((index = names.IndexOf("platforms")) != -1)
					oInfo.Platforms = (string) values.Get( index );

				// The comparison is with the empty string only. A null Library passes the check, and
				// null is not a valid SortedList key.
				if ( oInfo.Library != "" )
					libraries[oInfo.Library] = oInfo;

            }
			else if ( element.Equals("operation") || element.EndsWith("formatter") )
			{
				int index = -1;

                // Only attributes that are present are applied; absent ones leave the entry's
                // fields as they were.
                if ((index = names.IndexOf("name")) != -1)
					currentEntry.FullName = (string) values.Get( index );

                if ((index = names.IndexOf("shortname")) != -1)
					currentEntry.ShortName = (string) values.Get( index );

                if ((index = names.IndexOf("modname")) != -1)
					currentEntry.Library = (string) values.Get( index );

                if ((index =names.IndexOf("type")) != -1)
					currentEntry.Kind = (string) values.Get( index );

				ParseState infoState = null;

                // When an info child exists, InfoXml is replaced by its source text, dropping any
                // characters or CDATA appended earlier.
                if ((infoState = parseState.GetChild("info")) != null)
                    currentEntry.InfoXml = infoState.Reader.GetSource(infoState.Start, infoState.End);

				// Keyed by FullName, so a later element with the same name replaces the earlier
				// entry.
				if ( element.Equals("operation") )
					operations[currentEntry.FullName] = currentEntry;
				else
					formatters[currentEntry.FullName] = currentEntry;
				
				// Cleared so text after the element is no longer appended to this entry.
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
			// CDATA content is appended to InfoXml as raw text.
			if ( sectionId.Equals("CDATA") )
				currentEntry.InfoXml += text;
		}

		/// <summary>
		/// Each operation or formatter start tag gets a fresh entry, which FireEndElement fills and
		/// stores.
		/// </summary>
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
