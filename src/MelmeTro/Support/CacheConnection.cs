/*
 * Keeps one connection's option map and turns it into script-engine requests, schema lists and
 * rows in a local cache database. ExecuteRequest is the one path into the engine. It lazily
 * initializes, passes the options and the optional filters as scopes, runs a local file, a file
 * beside the cache path or an embedded resource, and collects the items it produces. Schema
 * lookups go first through a static cache keyed by connection and thread. When caching is enabled
 * they also go through tables read and written over a DbSession. InitializeCache must run before
 * other work and builds the session, connection key and function registry; Reset and Disconnect
 * release these and clear the options.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;
using MelmeTro;

namespace MelmeTro.Support {

	/// <summary>
	/// Its Log override forwards to LogMessage, so messages from the cache driver end up in the
	/// configured log file.
	/// </summary>
	public class CacheConnection : CacheLogger {
		/// <summary>
		/// When no cacheprovider option is set, this provider is used. With it, GetCacheConnection
		/// can build a file-based connection string by itself, and InitializeCache does not demand
		/// a cache connection.
		/// </summary>
		public static string DefaultProvider = SqliteDialect.SqliteProvider;
		/// <summary>
		/// One lock shared by every instance; it guards all reads and writes of schemaCache.
		/// </summary>
		public static object SyncLock = new object();
		/// <summary>
		/// Static schema cache shared across instances, keyed by the connection key plus the
		/// managed thread id. Each thread therefore keeps its own entries even for the same
		/// connection.
		/// </summary>
		private static LookupMap<string, ItemLookup> schemaCache = new LookupMap<string, ItemLookup>();

		/// <summary>
		/// Script-engine session. It is null until InitializeResolvers runs and again after
		/// ReleaseResources; ExecuteRequest calls InitializeCache whenever it finds it null.
		/// </summary>
		internal ProfileRequest Session;
		/// <summary>
		/// When set, it becomes a request scope, its WHERE clause is pre-evaluated for data
		/// requests, and GetCachedItemsByMode stores resolved schema lists on it. LoadCachedRecords
		/// replaces it with the filter saved in a pending buffer.
		/// </summary>
		public CachedQueryItem PrimaryFilter;
		/// <summary>
		/// When set, ExecuteRequest adds it as the last scope of each request.
		/// </summary>
		public QueryColumnItem SecondaryFilter;
		/// <summary>
		/// Runs the cache_* hook scripts. It is built from user and password when both are given,
		/// otherwise over Session.
		/// </summary>
		public EngineProxy MirorelWriterInstance;

		public static string FeedOption = "feed";
		public static string MirorelFolderOption = "rsbfolder";
		public static string MirorelScriptOption = "rsbscript";
		public static string CachePartialOption = "CachePartial";
		public static string AllowCustomFunctionsOption = "AllowCustomFunctions";
		public static string CultureOption = "culture";
		/// <summary>
		/// ExecuteRequest stores connectionKey under this option name before passing the options as
		/// a scope. BuildConnectionKey skips it so that the key never includes itself.
		/// </summary>
		public static string ConnectionObjectOption = "connectionobject";

		/// <summary>
		/// Falls back to 15 when the timeout option is missing or cannot be parsed, because any
		/// exception from the conversion is swallowed.
		/// </summary>
		public int GetTimeout() {
			int timeout = 15;
			try {
				timeout = MIRORELUtils.GetAsInt(GetOption("timeout"));
			}
			catch(Exception) {}
			return timeout;
		}
		/// <summary>
		/// Table kind reads ItemsByKey and every other kind reads ItemsByName, the same split
		/// SetCachedSchema writes. A null result means no entry for this connection, thread and
		/// name.
		/// </summary>
		private static ItemList<MIRORELItem> GetCachedSchema(string connection, string name, CacheManager.SchemaKind kind) {
			ItemList<MIRORELItem> schema = null;
			string key;
			ItemLookup lookup;
			lock (SyncLock) {
				// Example: connection key "location=\"C:/s\"" on managed thread 7 gives the key
				// "location=\"C:/s\";ThreadId=7".
				key = connection+";ThreadId="+System.Threading.Thread.CurrentThread.ManagedThreadId;
				lookup = schemaCache.Get(key);
				if(lookup != null) {
					if(kind == CacheManager.SchemaKind.Table) {
						schema = lookup.ItemsByKey.Get(name);
					}
					else {
						schema = lookup.ItemsByName.Get(name);
					}
				}
			}
			return schema;
		}
		/// <summary>
		/// Null or empty lists and names are not stored, so a lookup that produced nothing is
		/// repeated on the next call rather than cached.
		/// </summary>
		private static void SetCachedSchema(string connection, string name, ItemList<MIRORELItem> items, CacheManager.SchemaKind kind) {
			if(items == null || items.Size() == 0 || name == null || name.Length == 0)
				return;
			string key;
			ItemLookup value;
			lock (SyncLock) {
				key = connection+";ThreadId="+System.Threading.Thread.CurrentThread.ManagedThreadId;
				value = schemaCache.Get(key);
				if(value == null) {
					value = new ItemLookup();
					schemaCache.Put(key, value);
				}
				if(value != null) {
					if(kind == CacheManager.SchemaKind.Table) {
						value.ItemsByKey.Put(name, items);
					}
					else {
						value.ItemsByName.Put(name, items);
					}
				}
			}
		}
		public void SetTimeout(int timeout) {
			SetOption("timeout", ""+timeout);
		}

		/// <summary>
		/// A leading "~" is resolved through ResolveVirtualPath. A missing option comes back as an
		/// empty string, never null.
		/// </summary>
		public string GetLocation() {
			string res = GetOption("location");
			res = ResolveVirtualPath(res);
			return (res == null ? "" : res);
		}
		public string GetLogFile() {
			string res = GetOption("logfile");
			res = ResolveVirtualPath(res);
			return res;
		}

		public string GetPseudoColumns() {
			return GetOption("PseudoColumns");
		}

		/// <summary>
		/// Server.MapPath is called to resolve the location only if the URI contains '~'
		/// </summary>
		private string MapServerPath(string path){
			// Every step runs inside a catch-all, so a failure anywhere during reflection yields
			// null rather than an exception.
			try {
				Assembly webAssembly = Assembly.LoadWithPartialName("System.Web");
				byte[] token = webAssembly.GetName().GetPublicKeyToken();
				StringBuilder sb = new StringBuilder();
				for(int i = 0; i < token.Length; ++i)
					sb.Append(token[i].ToString("x2"));
				// The type name is assembly-qualified with the loaded System.Web public key token
				// as lowercase hex and a version built from the runtime's major and minor numbers.
				// Type.GetType resolves only against that exact identity.
				string httpContextTypeName = "System.Web.HttpContext, System.Web, Version="+Environment.Version.Major+"."+Environment.Version.Minor+".0.0, Culture=neutral, PublicKeyToken="+sb.ToString();
  
				Type httpContextType = Type.GetType(httpContextTypeName);
				// When the HttpContext type cannot be resolved, the input is returned unchanged
				// rather than null, so GetCacheFilePath treats it as already mapped.
				if (httpContextType == null) 
					return path;
				PropertyInfo currentProperty = httpContextType.GetProperty("Current");
				// Current is a static property, hence the null target; outside a web request it is
				// null and the method returns null.
				object current = currentProperty.GetValue(null, null);
				if (current == null) 
					return null;
				Type contextType = current.GetType();
				if (contextType == null)
					return null;
				PropertyInfo serverProperty = contextType.GetProperty("Server");
				if (serverProperty == null) 
					return null;
				object server = serverProperty.GetValue(current, null);
				if (server == null) 
					return null;
				Type serverType = server.GetType();
				if(serverType == null)
					return null;
				MethodInfo mapPathMethod = serverType.GetMethod("MapPath");
				// The inner catch unwraps the reflection wrapper so that the engine's own
				// exception is rethrown. The outer catch still swallows it, and the result is
				// null.
				try {
					object result = mapPathMethod.Invoke(server, new object[]{path});
					return result as string;
				} catch (Exception ex) {
					if (ex.InnerException != null) {
						throw ex.InnerException;
					} else {
						throw ex;
					}
				}
			} catch (Exception ) {}
			return null;
		}
		
		/// <summary>
		/// Only paths starting with "~" are mapped. When mapping returns null the original text is
		/// kept, so "~/App_Data" without a web context stays "~/App_Data". Null and empty input are
		/// returned as given.
		/// </summary>
		private string ResolveVirtualPath(string path) {
			if(path == null || path.Length <= 0)
				return path;
			if(path[0] == '~') {
				string mapped = MapServerPath(path);
				if(mapped != null)
					path = mapped;
			}
			return path;
		}

		internal string GetLocationOrCurrentDirectory() {
			string location = GetLocation();
			if(location != null)
				return location;
			else
				return System.IO.Directory.GetCurrentDirectory();
		}
		/// <summary>
		/// Absolute, null and empty paths come back untouched. A relative path is tried through
		/// MapServerPath, then under the current directory, and finally next to the executing
		/// assembly. Any exception gives null.
		/// </summary>
		internal string GetCacheFilePath(string path, bool mustExist) {
			try {
				if(NameValidator.IsNullOrEmpty(path))
					return path;
				if(NameValidator.IsAbsolutePath(path))
					return path;
				string res = MapServerPath(path);
				if(res!=null)
					return res;
				string fullPath = NameValidator.Combine(System.IO.Directory.GetCurrentDirectory(), path);
				// With mustExist, an existing file under the current directory wins. An existing
				// directory is accepted in either mode; otherwise the assembly folder is used
				// without checking existence.
				if(mustExist && NameValidator.Exists(fullPath))
					return fullPath;
				if(NameValidator.DirectoryExists(fullPath))
					return fullPath;

				// Search the script at the local running path.
				return System.IO.Path.Combine(System.IO.Directory.GetParent(Assembly.GetExecutingAssembly().Location).ToString(), path);
			}
			catch(Exception) {}
			return null;
		}

		public void SetLocation(string location) {
			SetOption("Location", location);
		}

		/// <summary>
		/// A non-empty cachelocation or cacheconnection also records a "set by user" flag. These
		/// flags make GetItemsForCategory and GetTableSchema read and write schema rows in the
		/// cache database.
		/// </summary>
		public void SetConnectionOption(String name, String value) {
			String lowerName = name.ToLower();
			this.SetOption(name, value);
			if (lowerName.Equals("cachelocation") && value != null && value.Length > 0)
				options.Put("cachelocationsetbyuser", "true");
			else if (lowerName.Equals("cacheconnection") && value != null && value.Length > 0)
				options.Put("cacheconnectionsetbyuser", "true");
		}

		/// <summary>
		/// Keys are normalized by lowercasing and removing all whitespace, so "Cache Location" and
		/// "cachelocation" land on the same entry.
		/// </summary>
		public void SetOption(string name, string value) {
			string key = name.ToLower();
			key = NameValidator.ReplaceAll(key, "\\s+", "");

			if(options == null)
				options = new LookupMap<string, string>();
			options.Put(key, value);
		}
		
		/// <summary>
		/// Only lowercases the name and does not strip whitespace. Callers must pass names without
		/// spaces to match keys stored by SetOption.
		/// </summary>
		public string GetOption(string name) {
			return options.Get(name.ToLower());
		}

		/// <summary>
		/// The values of the "other" and "applicationsettings" options are themselves parsed as
		/// name=value lists and merged in through SetOption. They can override earlier options but
		/// do not set the user flags.
		/// </summary>
		public void LoadSubSettings() {
			if(options.ContainsKey("other") == true)
				LoadSettingsFile(options.Get("other"));
			if(options.ContainsKey("applicationsettings") == true)
				LoadSettingsFile(options.Get("applicationsettings"));
		}

		public void LoadSettingsFile(string settings) {
			AttributeMap hashtable = ParameterLookup.Parse(settings);
			KeyEnumerator keys = hashtable.Keys();
			while(keys.HasMoreElements()) {
				string key = (string)keys.NextElement();
				SetOption(key, (string)hashtable.Get(key));
			}
		}
		
		/// <summary>
		/// Without a runtimesettings option this does nothing. A named file that does not exist
		/// raises an exception rather than being skipped.
		/// </summary>
		public void LoadRuntimeSettings() {
			string runtimesettings = options.Get("runtimesettings");
			if(runtimesettings == null || runtimesettings.Length <= 0)
				return ;

			LocalFile file = new LocalFile(runtimesettings);
			if(!file.Exists())
				throw new Exception("Loading runtime settings failed. The file specified does not exist. File: " + runtimesettings + ".");
			string text = NameValidator.ReadAllText(runtimesettings);
			
			// The file is trimmed of surrounding whitespace, and each line becomes one
			// ';'-separated pair. For example, "\n a=1\r\nb=2\n" becomes "a=1;b=2". The pairs are then
			// parsed like a connection string.
			int first = 0;
			while(first < text.Length) {
				char c = text[first];
				if(!char.IsWhiteSpace(c))
					break;
				++first;
			}
			int last = text.Length - 1;
			while(last > first) {
				char c = text[last];
				if(!char.IsWhiteSpace(c))
					break;
				--last;
			}
			text = StringUtil.Substring(text, first, last + 1).Replace("\r\n", "\n").Replace("\n", ";");
			
			AttributeMap hashtable = ParameterLookup.Parse(text);
			KeyEnumerator keys = hashtable.Keys();
			while(keys.HasMoreElements()) {
				string key = (string)keys.NextElement();
				// Goes through SetConnectionOption, so a cachelocation or cacheconnection read
				// from this file counts as set by the user.
				this.SetConnectionOption(key, (string)hashtable.Get(key));
			}
		}
		/// <summary>
		/// Runs only when the HasDynamicProperty feature is present. It fills each declared input
		/// property's default, or an empty string, for options not already set; user values are
		/// never overwritten.
		/// </summary>
		public void LoadDynamicProperties() {
			if(global::ExecutionFlags.Features.Contains("HasDynamicProperty") == false)
				return;
			ItemList<MIRORELItem> properties = GetDynamicItems();
			foreach(MIRORELItem property in properties) {
				string name = property.GetAttr("info:name");
				if(name != null) {
					// Same normalization as SetOption, so a declared name like "Api Key" matches
					// an option stored as "apikey".
					name = NameValidator.ReplaceAll(name.ToLower(), "\\s+", "");
					if(options.ContainsKey(name) == false) {
						string other = property.GetAttr("info:default");
						options.Put(name, other == null ? "" : other);
					}
				}
			}
		}
		/// <summary>
		/// Returns an empty list when the connect script is neither a file at the location nor an
		/// embedded table. Otherwise it keeps only the info items whose type is "input", compared
		/// case-insensitively.
		/// </summary>
		public ItemList<MIRORELItem> GetDynamicItems() {
			ItemList<MIRORELItem> ret = new ItemList<MIRORELItem>();
			string filename = SchemaHelper.ConnectSysName+"."+SchemaHelper.RsdExtension;
			if(NameValidator.Exists(NameValidator.Combine(GetLocation(), filename))==true || SchemaHelper.TableExists(filename.ToUpper())==true) {
				ItemList<MIRORELItem> properties = GetMirorelItemsForPath(SchemaHelper.ConnectSysName, true);
				foreach(MIRORELItem property in properties) {
					string type = null;
					type = property.GetAttr("info:type");
					if(type != null && StringUtil.EqualsIgnoreCase(type, "input"))
						ret.Add(property);
				}
			}
			return ret;
		}
		
		public string GetCacheProvider() {
			string provider = null;
			provider = GetOption("cacheprovider");
			// An empty option counts as missing, so it also falls back to DefaultProvider.
			return provider == null || provider.Length <= 0 ? DefaultProvider : provider;
		}
		public string GetCacheConnection() {
			string connectionString = GetOption("cacheconnection");
			// A connection string is synthesized only when none is configured and the provider is
			// the default one. For any other provider the raw option, possibly null, is returned.
			if(NameValidator.IsNullOrEmpty(connectionString)==true && GetCacheProvider().ToLower().Equals(DefaultProvider.ToLower())==true) {
				connectionString = GetCacheLocation();
				if(NameValidator.IsNullOrEmpty(connectionString)==true) {
					connectionString = GetDefaultCachePath();
					// The computed default is written back as cachelocation, so later calls and
					// the connection key built in InitializeCache use the same path.
					SetOption("cachelocation", connectionString);
				}
				// Example: cachelocation "C:\data" that is an existing folder gives "data
				// source=file:C:\data\cache.db"; a file path is used as it stands.
				if(System.IO.Directory.Exists(connectionString)==true)
					connectionString += "\\"+cacheFileName;
				connectionString = "data source=file:"+connectionString;
			}
			return connectionString;
		}
		/// <summary>
		/// Only the folder part of the location must exist, and an empty location passes. The check
		/// runs first in InitializeCache and GetDefaultCachePath.
		/// </summary>
		private void ValidateLocation() {
			string location = this.GetLocation();
			if(NameValidator.IsNullOrEmpty(location)==false) {
				string folder = NameValidator.GetDirectoryPath(location);
				if(NameValidator.Exists(folder)==false) {
					throw new Exception("The file or the folder provided in the connection string does not exist. Location = "+location);
				}
			}
		}
		/// <summary>
		/// Prefers cache.db in the location's folder. Failing that, it uses "&lt;assembly
		/// name&gt;.db" near the executing assembly when it can be opened for writing, then the
		/// same name in an app-data folder. It returns "" when that folder cannot be prepared.
		/// </summary>
		private string GetDefaultCachePath() {
			ValidateLocation();
			string ret = "";		
			string location = GetLocation();
			string folder = NameValidator.GetDirectoryPath(location);
			string cachePath = GetCacheFilePath(GetLocation(), false);
			if(NameValidator.IsNullOrEmpty(folder)==false) {
				return (NameValidator.Combine(folder, cacheFileName));
			}
			else if(NameValidator.IsNullOrEmpty(cachePath)==false) {
				NameValidator.Combine(cachePath, cacheFileName);
			}
			Assembly assembly = Assembly.GetExecutingAssembly();
			string dbName = assembly.GetName().Name+".db";
			bool writable = false;
			//1. lets try to write in the executing assembly path.
			if(assembly.GlobalAssemblyCache==false) {
				ret = GetCacheFilePath(dbName, true);
				bool existed = System.IO.File.Exists(ret);
				System.IO.FileStream stream = null;
				try {
					// Opening with OpenOrCreate and read-write access is the writability test
					// itself. Any exception leaves writable false.
					stream = System.IO.File.Open(ret, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
					writable = true;
				}
				catch(Exception) {
				}
				finally {
					if(stream!=null){
						stream.Close();
						try{
							// A file created only for the probe is deleted again, so probing
							// leaves no empty database behind. A file that existed beforehand is
							// kept.
							if(existed==false)
								System.IO.File.Delete(ret);
						}catch{}
					}
				}
			}
			// 2. We cannot write in the executing assembly folder (may be assembly is in GAC),
			//    so lets try to write in a folder under the application data folder. If not exists, create it.
			if(writable == false) {
				try {
					string appFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelmeTro");
					ret = System.IO.Path.Combine(appFolder, dbName);
					if(System.IO.Directory.Exists(appFolder)==false) {
						System.IO.Directory.CreateDirectory(appFolder);
					}
				}
				catch(Exception) {
					ret = "";
				}
			}
			return ret;
		}
		public string GetCacheLocation() {
			string res = GetOption("cachelocation");
			res = ResolveVirtualPath(res);
			return res;
		}

		/// <summary>
		/// Any parse failure counts as false, so an unset or malformed flag disables the feature it
		/// guards.
		/// </summary>
		private bool ToBool(string value) {
			bool result = false;
			try {
				result = MIRORELUtils.GetAsBool(value);
			}
			catch(Exception){}
			return result;
		}
		/// <summary>
		/// The option name is lowercased on lookup, so it matches the "cachelocationsetbyuser" key
		/// that SetConnectionOption stores.
		/// </summary>
		public bool IsCacheLocationSetByUser() {
			return ToBool(GetOption("cacheLocationSetByUser"));
		}
		public bool IsCacheConnectionSetByUser() {
			return ToBool(GetOption("cacheConnectionSetByUser"));
		}
		public bool IsOffline() {
			return ToBool(GetOption("offline"));
		}
		internal ItemList<MIRORELItem> GetTableItems(string name) {
			return GetItems(name);
		}
		/// <summary>
		/// An empty or missing option, or one that fails parsing with MIRORELException, yields the
		/// default level 1.
		/// </summary>
		public int GetVerbosity() {
			int verbosity = 1;
			try {
				string value = GetOption("verbosity");
				if(value != null && !value.Equals(""))
					verbosity = NameValidator.ParseInt(GetOption("verbosity"), 1);
			}
			catch(MIRORELException) {
				verbosity = 1;
			}
			return verbosity;
		}

		/// <summary>
		/// Created in InitializeCache only when a cache connection string is available.
		/// EnsureCacheSource reuses it when its catalog is the default provider.
		/// </summary>
		internal CacheDriver cacheDriver = null;
		internal CacheDriver secondaryDriver = null;
		/// <summary>
		/// Set once by EnsureCacheSource and read by SynchronizeCache. It may be the same object as
		/// cacheDriver.
		/// </summary>
		internal CacheDriver cacheSource = null;
		/// <summary>
		/// Set in InitializeCache only when the querycache option holds a positive number, and
		/// shared through QueryCache by connection key.
		/// </summary>
		internal QueryCache queryCache = null;
		/// <summary>
		/// File name joined to a cache folder by GetCacheConnection and GetDefaultCachePath.
		/// </summary>
		private string cacheFileName = "cache.db";
		/// <summary>
		/// Holds the next-page token, parameters, filter and script path for a paged read. Null
		/// means no further pages.
		/// </summary>
		internal ItemBuffer currentBuffer = null;
		private CacheManager cacheManager = null;
		private bool initialized = false;
		private bool isCached = false;
		private MIRORELItem lastItem = null;
		/// <summary>
		/// Empty until InitializeCache builds it from the sorted options. It keys the static schema
		/// cache and the shared query cache.
		/// </summary>
		private string connectionKey = "";
		private CommandResult cacheItemHolder = null;
		private LookupMap<string, string> options = new LookupMap<string, string>();
		private ItemList<MIRORELItem> queryCacheItems = null;
		public string QueryCacheName = null;
		/// <summary>
		/// -1 turns off the row-count check that sets HasMoreRows after data requests.
		/// </summary>
		public int MaxRows = -1;
		/// <summary>
		/// Reset on every ExecuteRequest. It becomes true only for data requests that return more
		/// than MaxRows rows.
		/// </summary>
		public bool HasMoreRows = false;
		/// <summary>
		/// Set by WriteCacheBegin, sent with every insert and delete hook, and cleared by
		/// WriteCacheEnd.
		/// </summary>
		private string transactionId = "";
		private string user = null;
		private string password = null;
		private LookupMap<string, ComputedColumn> computedColumns = new LookupMap<string, ComputedColumn>();
		private LookupMap<string, NameToken> nameTokens = new LookupMap<string, NameToken>();
		internal FunctionRegistry functions = null;
		/// <summary>
		/// Identifies this instance's options scope in every request.
		/// </summary>
		private string instanceId = IdGenerator.NewId();
		private bool hasPaging = false;
		/// <summary>
		/// -1 means the query cache is off. InitializeCache sets it from the querycache option.
		/// </summary>
		internal int queryCacheSize = -1;
		// Trial mode (re) and its row limit (rb): past the limit, string values read as a trial text.
		internal bool re = false;
		internal int rb = 0;
		internal FunctionRegistry Functions { get { return functions; } }
		public string LastInsertTable { get { return QueryCacheName; } }

		public CacheConnection() {

		}
		/// <summary>
		/// The session built here is replaced by InitializeResolvers during InitializeCache, which
		/// also rebuilds the writer with the same user and password rule.
		/// </summary>
		public CacheConnection(string location, string user, string password) {
			this.user = user;
			this.password = password;
			SetLocation(location);
			Session = new ProfileRequest((string)null, password);
			if(user != null && password != null)
				MirorelWriterInstance = new EngineProxy(user, password);
			else
				MirorelWriterInstance = new EngineProxy(Session);
		}

		public ItemList<MIRORELItem> GetSchemaItems(string name) {
			ItemList<MIRORELItem> items = GetMirorelItemsForPath(name, true);
			return BuildColumns(name, items);
		}

		/// <summary>
		/// Turns script info items into column items. It keeps outputs, data items and inputs that
		/// match a PseudoColumns rule for this table. Every item must carry info:type and
		/// info:name, since both are used without a null check.
		/// </summary>
		public ItemList<MIRORELItem> BuildColumns(string table, ItemList<MIRORELItem> items) {
			ItemList<ColumnRule> pseudoColumnRules = SchemaHelper.FilterRulesByName(GetPseudoColumns(), table);
			ItemList<MIRORELItem> ret = new ItemList<MIRORELItem>();
			
			// Ordinals count only kept columns. For [OUTPUT a, plain INPUT b, OUTPUT c], a gets 0
			// and c gets 1.
			int ordinal = 0;
			for(int j = 0; j < items.Size(); ++j) {
				string islist = "false";
				MIRORELItem param = items.Get(j);
				string type = param.GetAttr("info:type").ToUpper();
				// Inputs become columns only when a pseudo-column rule for this table selects
				// them. All other input parameters are left out.
				if(!(type.Equals("OUTPUT") || type.Equals("DATA") || (type.Equals("INPUT") && SchemaHelper.MatchesRule(pseudoColumnRules, param))))
					continue;

				string name = param.GetAttr("info:name");
				if(name.Contains("*"))
					continue;
				// A trailing "#" marks a list column: "Tags#" becomes a column "Tags" with islist
				// "true".
				if(name.EndsWith("#"))
				{
					name = StringUtil.Substring(name, 0, name.Length - 1); //remove the # from the name
					islist = "true";
				}
				string datatype = param.GetAttr("info:datatype");
				if(datatype == null || datatype.Equals(""))
					datatype = "string";
				bool iskey = NameValidator.ParseBool(param.GetAttr("info:iskey"), false);
				bool isreadonly = NameValidator.ParseBool(param.GetAttr("info:isreadonly"), false);
				string isnullable = param.GetAttr("info:isnullable");
				string descr = param.GetAttr("info:description");
				if(descr == null || descr.Length <= 0)
					descr = name;
				string properties = param.GetAttr("info:properties");
				string colsize = param.GetAttr("info:columnsize");
				if(colsize == null || colsize.Length <= 0)
					colsize = SchemaHelper.DefaultLength;
				string scale = param.GetAttr("info:scale");
				
				MIRORELItem column = SchemaHelper.BuildColumnItem(table, name, colsize, ordinal++, datatype, iskey, isreadonly, isnullable, descr, properties, scale);
				column.SetAttr("islist", islist);
				string other = param.GetAttr("info:other");
				if(other != null) {
					column.SetAttr("other", other);
				}
				string alias = param.GetAttr("info:alias");
				if(alias != null) {
					column.SetAttr("alias", alias);
				}
				ret.Add(column);
			}
			return ret;
		}
		public ItemList<MIRORELItem> GetTableList() {
			return GetMirorelItemsByMethod(FetchMode.Procedure);
		}

		public ItemList<MIRORELItem> GetMirorelItemsForPath(string name, bool schema) {
			AttributeMap parameters = new AttributeMap();
			parameters.Put("@info", "1");
			string path = GetMirorelFileName(name, schema);
			return ItemFactory.ToItemList(ExecuteRequest(path, parameters, 1, ExecutionFlags.Info));
		}

		public ItemList<MIRORELItem> GetInfoItems(string path) {
			AttributeMap parameters = new AttributeMap();
			parameters.Put("@info", "1");
			return ItemFactory.ToItemList(ExecuteRequest(path, parameters, 1, ExecutionFlags.Info));
		}
		
		/// <summary>
		/// usesDataScript must have at least one slot and reports which branch was taken. Schema
		/// requests use the shared data script when the location has a data source and the table
		/// has no script of its own, on disk or embedded.
		/// </summary>
		public string ResolveScriptPath(string name, bool schema, bool[] usesDataScript) {
			string json = name + "." + SchemaHelper.RsdExtension;
			string location = NameValidator.Combine(GetLocation(),json);
			bool jsonExists = (new LocalFile(location).Exists() || SchemaHelper.TableExists(json));
			string path;
			if(schema && SchemaHelper.HasDataSource(GetLocation()) && !jsonExists) {
				usesDataScript[0] = true;
				path = NameValidator.Combine(GetLocation(), SchemaHelper.DataSysName + "." + SchemaHelper.RsdExtension);
			}
			else {
				usesDataScript[0] = false;
				path = GetMirorelFileName(name, schema);
			}
			return path;
		}

		/// <summary>
		/// Rebuilds both maps from the select list and keys them by upper-cased alias, so the
		/// getters below are case-insensitive. A statement without a select leaves both maps empty.
		/// </summary>
		public void LoadTableMaps(Statement statement) {
			computedColumns.Clear();
			nameTokens.Clear();
			if(statement.GetSelect() == null)
				return;
			foreach(Column column in statement.GetSelect().Columns) {
				object value = column;
				// Computed columns receive the current function registry, which is null until
				// InitializeCache has run InitializeFunctions.
				if(value is IdentityFunction)
					computedColumns.Put(column.Alias.ToUpper(), new ComputedColumn((IdentityFunction)value, functions));
				else if(column.Flag == ValueFlag.Literal)
					nameTokens.Put(column.Alias.ToUpper(), column.Token);
			}
		}
		public ComputedColumn GetComputedColumn(string name) {
			string key = name.ToUpper();
			if(computedColumns.ContainsKey(key))
				return computedColumns.Get(key);
			return null;
		}
		public NameToken GetConstantToken(string name) {
			string key = name.ToUpper();
			if(nameTokens.ContainsKey(key))
				return nameTokens.Get(key);
			return null;
		}
		public string GetMirorelFileName(string name, bool schema) {
			// A name that already contains a dot is used as given. Otherwise .rsd is appended for
			// schema scripts and .mirorel for others.
			if(name.IndexOf('.') >= 0)
				return CombinePath(GetLocation(), name);
			return CombinePath(GetLocation(), name) + (schema ? ".rsd" : ".mirorel");
		}
		/// <summary>
		/// Drops one trailing "/" and a trailing "db.rsc" from the location. Example: "C:/scripts/"
		/// with "orders.rsd" gives "C:/scripts/orders.rsd"; an empty location returns the name
		/// alone.
		/// </summary>
		public static string CombinePath(string location, string name) {
			if(location.EndsWith("/"))
				location = StringUtil.Substring(location, 0, location.Length - 1);
			if(location.EndsWith("db.rsc"))
				location = StringUtil.Substring(location, 0, location.Length - "db.rsc".Length);
			if(name.StartsWith("/"))
				return location + name;
			if(!NameValidator.IsNullOrEmpty(location))
				return location + "/" + name;
			return name;
		}
		/// <summary>
		/// Looks for .dll files in the location's folder, then in its bin subfolder, and gives the
		/// first folder that has any to the new session. Lookup errors leave it null.
		/// </summary>
		internal void InitializeResolvers() {
			string binFolder = null;
			try {
				string folder = NameValidator.GetDirectoryPath(GetLocation());
				if(!NameValidator.IsNullOrEmpty(folder)) {
					string bin = NameValidator.Combine(folder, "bin");
					if(NameValidator.GetFiles(folder, "*.dll").Length != 0)
						binFolder = folder;
					else if(NameValidator.DirectoryExists(bin) && NameValidator.GetFiles(bin, "*.dll").Length != 0)
						binFolder = bin;
				}
			}
			catch(Exception) {}
			Session = new ProfileRequest((string)null, binFolder);
			if(user != null && password != null)
				MirorelWriterInstance = new EngineProxy(user, password);
			else
				MirorelWriterInstance = new EngineProxy(Session);
		}
		public MIRORELItem GetLastItem() {
			return lastItem;
		}
		/// <summary>
		/// A get request returns the value as text. A set request applies it and returns "", as
		/// does any other setting name. FlatProcedureResults reads and writes the isCached flag.
		/// </summary>
		internal string ResolveProcedureResult(ConfigRequest request) {
			if(request.Matches("Timeout")) {
				if(request.IsGet())
					return NameValidator.FormatInt(GetTimeout());
				SetTimeout(request.GetIntValue());
			}
			else if(request.Matches("FlatProcedureResults")) {
				if(request.IsGet())
					return IsCached() ? "True" : "False";
				SetIsCached(request.GetBoolValue());
			}
			return "";
		}
		/// <summary>
		/// Optional hook: nothing runs unless cache_begin.mirorel exists at the location. The
		/// transaction id is still set first, so the insert and delete hooks that follow carry it
		/// either way.
		/// </summary>
		internal void WriteCacheBegin(string table, ItemList<MIRORELItem> columns, bool truncate) {
			transactionId = DateTime.Now.ToString("yyyy_MM_dd_HHmmss");
			string script = GetMirorelFileName("cache_begin.mirorel", false);
			if(!NameValidator.Exists(script))
				return;
			MIRORELItem input = MirorelWriterInstance.CreateItem();
			input.SetAttr("tableName", table);
			input.SetAttr("transactionid", transactionId);
			input.SetAttr("truncate", truncate ? "true" : "false");
			// Column names and types are written as indexed attributes, one index per column in
			// the given order.
			for(int i = 0; i < columns.Size(); ++i) {
				input.SetAttr("colName", columns.Get(i).GetAttr(SchemaHelper.ColumnNameAttr), i);
				input.SetAttr("colType", columns.Get(i).GetAttr(SchemaHelper.SystemDataTypeAttr), i);
			}
			MirorelWriterInstance.SetInput(input);
			MirorelWriterInstance.Call(script);
		}
		internal void WriteCacheEnd(string table) {
			string script = GetMirorelFileName("cache_end.mirorel", false);
			if(!NameValidator.Exists(script))
				return;
			MIRORELItem input = MirorelWriterInstance.CreateItem();
			input.SetAttr("tableName", table);
			input.SetAttr("transactionid", transactionId);
			// The id is cleared after being copied into the input, so hooks run after this carry
			// an empty id until WriteCacheBegin runs again.
			transactionId = "";
			MirorelWriterInstance.SetInput(input);
			MirorelWriterInstance.Call(script);
		}
		internal void WriteCacheInsert(string table, SchemaTable reader) {
			string script = GetMirorelFileName("cache_insert.mirorel", false);
			if(!NameValidator.Exists(script))
				return;
			MIRORELItem input = MirorelWriterInstance.CreateItem();
			input.SetAttr("tableName", table);
			input.SetAttr("transactionid", transactionId);
			DataTable schema = reader.GetSchemaTable();
			for(int i = 0; i < schema.Rows.Count; ++i) {
				DataRow row = schema.Rows[i];
				input.SetAttr("colName", row[SchemaHelper.ColumnNameAttr] as string, i);
				input.SetAttr("colType", ParameterLookup.GetTypeName(row[SchemaHelper.SystemDataTypeAttr] as Type), i);
				object value = reader.ReadValue(i);
				// string.Concat turns a null value into "", so colIsNull is what tells a null
				// apart from an empty string.
				input.SetAttr("colValue", string.Concat(value), i);
				input.SetAttr("colIsNull", (value == null).ToString(), i);
			}
			MirorelWriterInstance.SetInput(input);
			MirorelWriterInstance.Call(script);
		}
		internal void WriteCacheDelete(string table, SchemaTable reader) {
			string script = GetMirorelFileName("cache_delete.mirorel", false);
			if(!NameValidator.Exists(script))
				return;
			MIRORELItem input = MirorelWriterInstance.CreateItem();
			input.SetAttr("tableName", table);
			input.SetAttr("transactionid", transactionId);
			List<string> names = new List<string>();
			foreach(MIRORELItem column in reader.GetItems())
				names.Add(column.GetAttr(SchemaHelper.ColumnNameAttr));
			// The row's columns are looked up by the names colname, coltype and colvalue, and only
			// index 0 is filled.
			input.SetAttr("colName", (string)reader.ReadValue(names.IndexOf("colname")), 0);
			input.SetAttr("colType", (string)reader.ReadValue(names.IndexOf("coltype")), 0);
			input.SetAttr("colValue", (string)reader.ReadValue(names.IndexOf("colvalue")), 0);
			MirorelWriterInstance.SetInput(input);
			MirorelWriterInstance.Call(script);
		}
		public void DisposeConnection() {
			if(Session != null)
				Session.Dispose();
		}
		protected internal bool IsRsdFile(string name) {
			return GetExtensionLower(name).Equals(".rsd");
		}
		public ItemList<MIRORELItem> GetTablesOnly(string table) {
			return GetItemsForCategory(FetchMode.View, table);
		}
		public ItemList<MIRORELItem> GetProceduresOnly(string table) {
			return GetItemsForCategory(FetchMode.Table, table);
		}
		/// <summary>
		/// Requires the connect script as a file or embedded table. The Connect flag makes
		/// ExecuteRequest copy every option into the request parameters.
		/// </summary>
		public void TestConnection() {
			string filename = SchemaHelper.ConnectSysName + "." + SchemaHelper.RsdExtension;
			if(!NameValidator.Exists(NameValidator.Combine(GetLocation(), filename)) && !SchemaHelper.TableExists(filename.ToUpper()))
				throw new Exception("This provider does not support testing connections.");
			string path = NameValidator.Combine(GetLocation(), filename);
			AttributeMap parameters = new AttributeMap();
			ExecuteRequest(path, parameters, 0, ExecutionFlags.Connect);
		}
		private string GetExtensionLower(string name) {
			string extension = GetExtension(name);
			return extension != null ? extension.ToLower() : extension;
		}
		/// <summary>
		/// Returns the extension with its dot, "" when there is no dot, and null for null.
		/// "a.b.RSD" gives ".RSD", which IsRsdFile lowercases.
		/// </summary>
		private string GetExtension(string name) {
			if(name == null)
				return null;
			int index = name.LastIndexOf(".");
			if(index == -1)
				return "";
			return StringUtil.Substring(name, index, name.Length);
		}
		public StringList ExecuteRequest(string path, AttributeMap parameters, int method, ExecutionFlags flags) {
			// Lazy start: the first request, or any request after ReleaseResources, runs the full
			// InitializeCache sequence.
			if(Session == null)
				InitializeCache();
			Session.Reset();
			((ContextAccess)Session.GetContext()).GetState().Options.ReturnItems = true;
			((ContextAccess)Session.GetContext()).GetState().Options.ReturnInfo = true;
			bool infoOnly = false;
			// Any "@info" parameter, whatever its value, makes the collector gather descriptions
			// and stops lastItem being updated.
			if(parameters.Contains("@info"))
				infoOnly = true;
			ItemCollector collector = new ItemCollector(Session.GetContext(), infoOnly);
			Session.SetCollector(collector);
			if(parameters == null)
				parameters = new AttributeMap();
			if(options != null) {
				// For connect requests the input item is reset from the defaults, and all options,
				// including the set-by-user flags, travel as parameters.
				if(flags == ExecutionFlags.Connect) {
					MIRORELItem input = Session.GetInputItem();
					input.CopyFrom(Session.GetDefaultItem());
					KeyEnumerator keys = options.Keys();
					while(keys.HasMoreElements()) {
						string key = (string)keys.NextElement();
						parameters.Put(key, options.Get(key));
					}
				}
				int count = 1;
				if(PrimaryFilter != null) {
					Statement query = PrimaryFilter.GetQuery();
					if(query.GetPaging() != null)
						hasPaging = true;
					count++;
				}
				if(SecondaryFilter != null)
					count++;
				// Array size is one options scope plus one per filter that is set. Scopes go in
				// the order options, primary, secondary.
				MIRORELBasicItem[] scopes = new MIRORELBasicItem[count];
				count = 0;
				// The key is written into the options just before they are passed, so scripts can
				// read the connection key as the connectionobject option.
				options.Put(ConnectionObjectOption, connectionKey);
				scopes[count++] = new AttributeItem(options, instanceId);
				if(PrimaryFilter != null)
					scopes[count++] = PrimaryFilter;
				if(SecondaryFilter != null)
					scopes[count++] = SecondaryFilter;
				Session.SetScopes(scopes);
			}
			// Codes 0 to 3 map to GET, POST, MERGE and DELETE. Any other code sets no method
			// override.
			switch(method) {
			case 0:
				parameters.Put("@x-http-method", "GET");
				break;
			case 1:
				parameters.Put("@x-http-method", "POST");
				break;
			case 2:
				parameters.Put("@x-http-method", "MERGE");
				break;
			case 3:
				parameters.Put("@x-http-method", "DELETE");
				break;
			}
			Session.SetParameters(parameters);
			if(flags == ExecutionFlags.Data && PrimaryFilter != null) {
				Statement query = PrimaryFilter.GetQuery();
				if(query.GetSelect() != null && query.GetSelect().Where != null) {
					object result = query.GetSelect().Where.Evaluate();
					// A WHERE that is always false returns an empty list without running any
					// script. One that is always true is dropped. Anything else is replaced by its
					// reduced form, which changes the filter's query for later requests too.
					if(result.Equals(false))
						return new StringList();
					if(result.Equals(true))
						query.GetSelect().Where = null;
					else
						query.GetSelect().Where = (Expression)result;
				}
			}
			// Script requests and paths that exist on disk run directly. Other names are looked
			// for beside the cache file path, then among embedded resources by upper-cased name,
			// and an exception is raised when none is found.
			if(flags == ExecutionFlags.Script || new LocalFile(path).Exists()) {
				Session.Execute(path);
			}
			else {
				string folder = GetCacheFilePath(GetLocation(), false);
				string scriptName = NameValidator.GetScriptName(Session.GetContext(), path);
				string fullPath = NameValidator.Combine(folder, scriptName);
				if(NameValidator.Exists(fullPath)) {
					Session.Execute(fullPath);
				}
				else {
					string script = ConfigLookup.GetResource(scriptName.ToUpper());
					if(NameValidator.IsNullOrEmpty(script))
						throw new Exception(NameValidator.Format("Script {0} not found.", new string[] { scriptName }));
					MIRORELContext context = Session.GetContext();
					EngineState state = ((ContextAccess)context).GetState();
					ScriptLoader loader = new ScriptLoader((string)null);
					// Embedded scripts are marked as embedded and get the location as base
					// directory, so relative references inside them resolve against the location.
					state.GetScriptSettings().Embedded = true;
					state.GetScriptSettings().BaseDirectory = GetLocation();
					loader.Load(folder, scriptName, script, null, null);
					loader.Run(state);
				}
			}
			// The meta item of the last script run (an @info request only describes the script).
			if(!infoOnly)
				lastItem = collector.GetScratchItem() ?? Session.GetContext().GetMetaItem();
			StringList items = collector.GetItems();
			collector.ClearContext();
			Session.Reset();
			HasMoreRows = false;
			// Example: MaxRows 100 and 101 rows from a data request set HasMoreRows. Info and
			// schema requests never set it.
			if(MaxRows != -1 && items.Size() > MaxRows && flags == ExecutionFlags.Data)
				HasMoreRows = true;
			return items;
		}
		public void ClearCurrentItem() {
			currentBuffer = null;
		}
		/// <summary>
		/// Names are sorted so that the same options always give the same key whatever order they
		/// were set in.
		/// </summary>
		private string BuildConnectionKey() {
			StringBuilder key = new StringBuilder();
			StringList names = new StringList();
			KeyEnumerator keys = options.Keys();
			while(keys.HasMoreElements())
				names.Add((string)keys.NextElement());
			names.Sort();
			for(int i = 0; i < names.Size(); ++i) {
				string name = (string)names.ElementAt(i);
				string value = options.Get(name);
				// Empty values are left out, so an option set to "" and an option never set give
				// the same key.
				if(value.Equals("") || name.Equals(ConnectionObjectOption))
					continue;
				// Quotes are doubled inside quoted values: user a"b becomes user="a""b", and pairs
				// are joined with ";".
				value = "\"" + value.Replace("\"", "\"\"") + "\"";
				if(key.Length > 0)
					key.Append(";");
				key.Append(NameValidator.Format("{0}={1}", new string[] { name, value }));
			}
			return key.ToString();
		}
		/// <summary>
		/// Takes the next-page token from the last row read. A missing token, or one equal to the
		/// current buffer's token, clears the buffer so paging stops rather than repeating a page.
		/// </summary>
		public void SetCachedItem(MIRORELItem item, AttributeMap parameters, string path, CachedQueryItem filter) {
			string next = item.GetAttr(CommandBuilder.RowsNextToken);
			if(next == null || next.Equals("") || (currentBuffer != null && next.Equals(currentBuffer.Text))) {
				currentBuffer = null;
				return;
			}
			parameters.Put(CommandBuilder.RowsNextToken, next);
			ItemBuffer buffer = new ItemBuffer();
			buffer.Text = next;
			buffer.Data = parameters;
			buffer.Cache = filter;
			buffer.Label = path;
			currentBuffer = buffer;
		}
		/// <summary>
		/// View mode uses the views system script and every other mode the tables system script.
		/// Local script names come first, cached or scripted rows add names not yet seen (compared
		/// case-insensitively), and the result is sorted by name.
		/// </summary>
		public ItemList<MIRORELItem> GetItemsForCategory(FetchMode mode, string table) {
			string path;
			AttributeMap parameters = new AttributeMap();
			ItemList<MIRORELItem> items = new ItemList<MIRORELItem>();
			string fileName = "";
			string sysName = "";
			switch(mode) {
			case FetchMode.View:
				fileName = SchemaHelper.ViewsSysName + "." + SchemaHelper.RsdExtension;
				sysName = SchemaHelper.ViewsSysName;
				break;
			default:
				fileName = SchemaHelper.TablesSysName + "." + SchemaHelper.RsdExtension;
				sysName = SchemaHelper.TablesSysName;
				break;
			}
			List<string> names = new List<string>();
			foreach(MIRORELItem item in GetMirorelItemsByMethod(mode)) {
				string name = item.GetAttr(SchemaHelper.MetaTableNameAttr);
				if(name != null && name.Length > 0) {
					MIRORELItem tableItem = SchemaHelper.CreateTableItem(item.GetAttr(SchemaHelper.MetaTableNameAttr), mode, item.GetAttr(SchemaHelper.MetaPropertiesKey));
					items.Add(tableItem);
					names.Add(name.ToUpper());
				}
			}
			if(NameValidator.Exists(NameValidator.Combine(GetLocation(), fileName)) || SchemaHelper.TableExists(fileName.ToUpper())) {
				path = NameValidator.Combine(GetLocation(), fileName);
				if(!NameValidator.IsNullOrEmpty(table))
					parameters.Put("TableName", table);
				ItemList<MIRORELItem> found = null;
				DbSession session = null;
				try {
					// The cache database is consulted only when the user set a cache location or
					// connection, or AutoCache is on. A failed read counts as empty and falls back
					// to running the script.
					if(IsCacheLocationSetByUser() || IsCacheConnectionSetByUser() || IsAutoCache()) {
						session = OpenSession(GetCacheProvider(), GetCacheConnection());
						try {
							found = ReadCacheRows(session, sysName, table);
						}
						catch(Exception) {
							found = null;
						}
					}
					if(found == null || found.Size() < 1) {
						StringList result = ExecuteRequest(path, parameters, 0, ExecutionFlags.Schema);
						found = ItemFactory.ToItemList(result);
						if(IsCacheLocationSetByUser() || IsCacheConnectionSetByUser() || IsAutoCache()) {
							try {
								// Freshly fetched rows are written to the cache table for the next
								// call. Write failures are ignored so the listing still returns.
								InsertCacheRows(session, sysName, found);
							}
							catch(Exception) {
							}
						}
					}
				}
				finally {
					CloseSession(session);
				}
				foreach(MIRORELItem item in found) {
					string name = item.GetAttr(SchemaHelper.MetaTableNameAttr);
					if(name == null || name.Length <= 0 || names.Contains(name.ToUpper()))
						continue;
					string tableName = item.GetAttr(SchemaHelper.MetaTableNameAttr);
					MIRORELItem tableItem = SchemaHelper.CreateTableItem(tableName, mode, item.GetAttr(SchemaHelper.MetaPropertiesKey));
					names.Add(tableName);
					items.Add(tableItem);
				}
			}
			// Items are emitted in sorted name order, and for each name the first case-insensitive
			// match is taken.
			names.Sort();
			ItemList<MIRORELItem> sorted = new ItemList<MIRORELItem>();
			foreach(string name in names) {
				foreach(MIRORELItem item in items) {
					if(ByteDecoder.EqualsIgnoreCase(item.GetAttr(SchemaHelper.MetaTableNameAttr), name)) {
						sorted.Add(item);
						break;
					}
				}
			}
			return sorted;
		}
		/// <summary>
		/// Procedure mode lists .mirorel scripts. Other modes list .rsd scripts whose declared
		/// methods map to that mode through GetFetchMode. Local files are read first, then embedded
		/// resources not already found locally.
		/// </summary>
		public ItemList<MIRORELItem> GetMirorelItemsByMethod(FetchMode mode) {
			bool byMethod = mode != FetchMode.Procedure;
			ItemList<string> names = new ItemList<string>();
			ItemList<MIRORELItem> result = new ItemList<MIRORELItem>();
			ItemList<MIRORELItem> files = new ItemList<MIRORELItem>();
			if(GetLocation() != null && GetLocation() != "")
				files = GetScriptFiles();
			for(int i = 0; i < files.Size(); ++i) {
				MIRORELItem file = files.Get(i);
				string name = GetBaseName(file.GetAttr("mirorel:filename"));
				bool isRsd = IsRsdFile(file.GetAttr("mirorel:filename"));
				if(byMethod && isRsd) {
					FetchMode fileMode = GetFetchMode(file.GetAttr("mirorel:methods"));
					if(mode == fileMode) {
						MIRORELItem item = ItemFactory.NewItem();
						names.Add(name.ToUpper());
						item.SetAttr(SchemaHelper.MetaTableNameAttr, name);
						item.SetAttr(SchemaHelper.MetaPropertiesKey, file.GetAttr("mirorel:properties"));
						result.Add(item);
					}
				}
				else if(!byMethod && !isRsd) {
					MIRORELItem item = ItemFactory.NewItem();
					names.Add(name.ToUpper());
					item.SetAttr(SchemaHelper.MetaTableNameAttr, name);
					item.SetAttr(SchemaHelper.MetaPropertiesKey, file.GetAttr("mirorel:properties"));
					result.Add(item);
				}
			}
			ItemList<MIRORELItem> embedded = GetEmbeddedItems();
			for(int i = 0; i < embedded.Size(); ++i) {
				string name = embedded.Get(i).GetAttr("embeddedname");
				// Embedded names are upper-cased before comparing, so a local file always takes
				// precedence over an embedded script with the same base name in any case.
				if(names.Contains(GetBaseName(name.ToUpper())))
					continue;
				// Embedded system scripts, those starting with SYS_, are never listed as tables or
				// procedures.
				if(name.ToUpper().StartsWith("SYS_"))
					continue;
				if(byMethod && name.EndsWith(".RSD")) {
					FetchMode fileMode = GetFetchMode(embedded.Get(i).GetAttr("info:methods"));
					if(mode == fileMode) {
						MIRORELItem item = ItemFactory.NewItem();
						names.Add(GetBaseName(name).ToUpper());
						item.SetAttr(SchemaHelper.MetaTableNameAttr, GetBaseName(name));
						item.SetAttr(SchemaHelper.MetaPropertiesKey, embedded.Get(i).GetAttr("info:properties"));
						result.Add(item);
					}
				}
				else if(!byMethod && !name.EndsWith(".RSD")) {
					MIRORELItem item = ItemFactory.NewItem();
					names.Add(GetBaseName(name).ToUpper());
					item.SetAttr(SchemaHelper.MetaTableNameAttr, GetBaseName(name));
					item.SetAttr(SchemaHelper.MetaPropertiesKey, embedded.Get(i).GetAttr("info:properties"));
					result.Add(item);
				}
			}
			return result;
		}
		/// <summary>
		/// Runs an info request on each embedded resource ending in .RSD or .MIROREL. It names it
		/// from the first returned item's info:name with spaces removed plus that suffix, so "Sales
		/// Orders" in an .RSD resource becomes "SalesOrders.RSD".
		/// </summary>
		private ItemList<MIRORELItem> GetEmbeddedItems() {
			AttributeMap parameters = new AttributeMap();
			ItemList<MIRORELItem> items = new ItemList<MIRORELItem>();
			string[] resources = ConfigLookup.GetResourceNames();
			parameters.Put("@info", "1");
			foreach(string resource in resources) {
				if(!resource.EndsWith(".RSD") && !resource.EndsWith(".MIROREL"))
					continue;
				StringList info = ExecuteRequest(resource, parameters, 1, ExecutionFlags.Info);
				MIRORELItem item = (MIRORELItem)info.Get(0);
				string name = item.GetAttr("info:name");
				name = name.Replace(" ", "");
				if(resource.EndsWith(".RSD"))
					name += ".RSD";
				else
					name += ".MIROREL";
				item.SetAttr("embeddedname", name);
				items.Add(item);
			}
			return items;
		}
		private string GetBaseName(string fileName) {
			return System.IO.Path.GetFileNameWithoutExtension(fileName);
		}
		/// <summary>
		/// Empty or missing methods, or exactly "GET" in any case, give View. A comma list must
		/// include GET and gives Table when it has more than one entry. Anything else throws; for
		/// example "GET, POST" is Table and "POST" throws.
		/// </summary>
		private FetchMode GetFetchMode(string methods) {
			StringList list = new StringList();
			if(methods == null || methods == "")
				return FetchMode.View;
			if(!methods.Contains(",")) {
				if(StringUtil.EqualsIgnoreCase(methods, "GET"))
					return FetchMode.View;
				throw new MIRORELException("", "Illegal method " + methods + " found in script.");
			}
			string[] parts = NameValidator.Split(methods, true, ", ");
			foreach(string part in parts)
				list.Add(part.ToUpper());
			if(!list.Contains("GET"))
				throw new MIRORELException("", "Illegal method " + methods + " found in script.");
			return list.Size() > 1 ? FetchMode.Table : FetchMode.View;
		}
		private ItemList<MIRORELItem> GetScriptFiles() {
			string folder = NameValidator.GetDirectoryPath(GetLocation());
			ItemList<MIRORELItem> files = new ItemList<MIRORELItem>();
			// With no location folder there is nothing to scan and an empty list is returned.
			if(folder == null || folder.Equals(""))
				return files;
			System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(folder);
			foreach(System.IO.FileInfo file in directory.GetFiles("*.*")) {
				string name = file.Name.ToLower();
				// Matching is done on the lowercased file name, so extension and system-prefix
				// checks ignore case.
				if((name.EndsWith(".mirorel") || name.EndsWith(".rsd")) && !name.StartsWith(SchemaHelper.SysPrefix)) {
					MIRORELItem item = ItemFactory.NewItem();
					item.SetAttr("mirorel:fullpath", file.FullName);
					item.SetAttr("mirorel:filename", file.Name);
					files.Add(item);
				}
			}
			// Each kept file is parsed to read its declared methods and properties. Files without
			// an operation header get neither attribute, which GetFetchMode treats as View.
			foreach(MIRORELItem item in files) {
				ScriptLoader loader = new ScriptLoader(item.GetAttr("mirorel:fullpath"));
				loader.Parse();
				OperationDescriptor descriptor = loader.Header.GetOperation();
				if(descriptor != null) {
					item.SetAttr("mirorel:methods", descriptor.Methods);
					item.SetAttr("mirorel:properties", descriptor.Properties);
				}
			}
			return files;
		}
		public ItemList<MIRORELItem> GetItems(string name) {
			return GetCachedItemsByMode(name, CacheManager.SchemaKind.Procedure);
		}
		/// <summary>
		/// Mode 1 selects the table schema. 0 and any other value select the procedure column list.
		/// </summary>
		public ItemList<MIRORELItem> GetItemsByMode(string name, int mode) {
			CacheManager.SchemaKind kind = CacheManager.SchemaKind.Procedure;
			if(mode == 0)
				kind = CacheManager.SchemaKind.Procedure;
			else if(mode == 1)
				kind = CacheManager.SchemaKind.Table;
			return GetCachedItemsByMode(name, kind);
		}
		
		/// <summary>
		/// Both lists for a name are cached together. A hit on the column list serves either kind,
		/// and a miss builds both and stores both. The lists are also registered on PrimaryFilter
		/// under the lowercased name.
		/// </summary>
		public ItemList<MIRORELItem> GetCachedItemsByMode(string name, CacheManager.SchemaKind kind) {
			ItemList<MIRORELItem> result = null;
			ItemList<MIRORELItem> storedColumns = GetCachedSchema(connectionKey, name, CacheManager.SchemaKind.Procedure);
			ItemList<MIRORELItem> storedSchema = GetCachedSchema(connectionKey, name, CacheManager.SchemaKind.Table);
			if(storedColumns != null) {
				if(PrimaryFilter != null) {
					PrimaryFilter.itemsByName.Put(name.ToLower(), storedSchema);
					PrimaryFilter.itemsByKey.Put(name.ToLower(), storedColumns);
				}
				if(kind == CacheManager.SchemaKind.Procedure)
					result = storedColumns;
				else
					result = storedSchema;
			}
			else {
				ItemList<MIRORELItem> columns = new ItemList<MIRORELItem>();
				ItemList<MIRORELItem> schema = new ItemList<MIRORELItem>();
				// Stored-procedure tables get their schema from the table-columns system script
				// and convert it to columns. Web-service tables use the script's own info for both
				// lists. Any other kind yields two empty lists.
				TableLocation tableLocation = SchemaHelper.GetTableKind(GetLocation(), name);
				if(tableLocation == TableLocation.StoredProcedure)
				{
					schema = GetTableSchema(name);
					columns = ConvertToColumns(name, schema);
				}
				else if(tableLocation == TableLocation.WebService)
				{
					columns = GetSchemaItems(name);
					schema = columns;
				}
				if(PrimaryFilter != null) {
					PrimaryFilter.itemsByName.Put(name.ToLower(), schema);
					PrimaryFilter.itemsByKey.Put(name.ToLower(), columns);
				}
				SetCachedSchema(connectionKey, name, columns, CacheManager.SchemaKind.Procedure);
				SetCachedSchema(connectionKey, name, schema, CacheManager.SchemaKind.Table);
				if(kind == CacheManager.SchemaKind.Table)
					result = schema;
				else
					result = columns;
			}
			return result;
		}
		/// <summary>
		/// Builds column items from schema rows in row order. Column size falls back to
		/// SchemaHelper.DefaultLength. Scale is tried from decimal digits, numeric scale and then
		/// "scale", and nullability from two attribute names.
		/// </summary>
		public ItemList<MIRORELItem> ConvertToColumns(string table, ItemList<MIRORELItem> items) {
			ItemList<MIRORELItem> ret = new ItemList<MIRORELItem>();
			int position = 0;
			for(int i = 0; i < items.Size(); ++i) {
				MIRORELItem item = items.Get(i);
				string size = SchemaHelper.DefaultLength;
				if(item.GetAttr(SchemaHelper.ColumnSizeAttr) != null)
					size = item.GetAttr(SchemaHelper.ColumnSizeAttr);
				string scale = item.GetAttr(SchemaHelper.DecimalDigitsKey);
				if(scale == null)
					scale = item.GetAttr(SchemaHelper.NumericScaleAttr);
				if(scale == null)
					scale = item.GetAttr("scale");
				string nullable = item.GetAttr(SchemaHelper.IsNullableAttr);
				if(nullable == null) nullable = item.GetAttr(SchemaHelper.IsNullableKey);
				MIRORELItem column = SchemaHelper.BuildColumnItem(table, item.GetAttr(SchemaHelper.ColumnNameAttr), size, position++, item.GetAttr(SchemaHelper.SystemDataTypeAttr), NameValidator.ParseBool(item.GetAttr(SchemaHelper.IsKeyAttr), false), NameValidator.ParseBool(item.GetAttr(SchemaHelper.IsReadOnlyAttr), false), nullable, item.GetAttr(SchemaHelper.DescriptionAttr), item.GetAttr(SchemaHelper.PropertiesAttr), scale);
				ret.Add(column);
			}
			return ret;
		}
		/// <summary>
		/// Reads columns for one table from the cache database when caching is enabled. Otherwise,
		/// or when nothing is cached, it runs the table-columns script unless offline. Offline with
		/// an empty cache returns an empty list.
		/// </summary>
		public ItemList<MIRORELItem> GetTableSchema(string table) {
			ItemList<MIRORELItem> res = new ItemList<MIRORELItem>();
			string filename = SchemaHelper.TableColumnsSysName+"."+SchemaHelper.RsdExtension;
			string location = NameValidator.Combine(this.GetLocation(),filename);
			
			AttributeMap parameters = new AttributeMap();
			parameters.Put("TableName", table);

			DbSession session = null;
			try{
				if(this.IsCacheLocationSetByUser()==true || this.IsCacheConnectionSetByUser()==true || this.IsAutoCache()==true) {
					session = OpenSession(GetCacheProvider(), GetCacheConnection());
					try {
						res = ReadCacheRows(session, SchemaHelper.TableColumnsSysName, table) ?? res;
					}
					catch(Exception ) {
					}
				}
				if(res.Size()==0 && this.IsOffline()==false) {
					StringList rows = ExecuteRequest(location, parameters, 0, ExecutionFlags.Schema);
					res = ItemFactory.ToItemList(rows);
					if(this.IsCacheLocationSetByUser()==true || this.IsCacheConnectionSetByUser()==true || this.IsAutoCache()==true) {
						//add the tablename as another property to this return
						foreach(MIRORELItem row in res)
						{
							// Each row is tagged with its table name, so that one shared cache
							// table can hold columns of many tables and be filtered per table.
							row.SetAttr("tablename",table);					
						}
						try {
							// Replaces only this table's cached rows. Errors are ignored so the
							// freshly fetched schema is still returned.
							DeleteCacheRows(session, SchemaHelper.TableColumnsSysName, res, table);
						}
						catch(Exception ) {
						}
					}
				}
			}
			finally {
				CloseSession(session);
			}
			return res;
		}

		/// <summary>
		/// Runs only when a disconnect script exists on disk or embedded. Failures are logged at
		/// level 1 rather than thrown, so Reset always continues to Disconnect.
		/// </summary>
		private void RunDisconnectScript() {
			string filename = SchemaHelper.DisconnectSysName + "." + SchemaHelper.RsdExtension;
			if(NameValidator.Exists(NameValidator.Combine(GetLocation(), filename))==false && SchemaHelper.TableExists(filename.ToUpper())==false)
				return ;
			string path = NameValidator.Combine(GetLocation(), filename);
			AttributeMap parameters = new AttributeMap();
			try {
				ExecuteRequest(path, parameters, 0, ExecutionFlags.Disconnect);
			}catch(Exception ex){
				LogMessage(ex.Message,1);
			}
		}
		private void CloseSession(DbSession session) {
			if(session != null)
				session.CloseAll();
		}

		/// <summary>
		/// Deletes the rows tagged with the filtered table name, then inserts the new items. Any
		/// exception yields false. Quotes are doubled, so O'Brien becomes tablename = 'O''Brien'.
		/// </summary>
		protected internal bool DeleteCacheRows(DbSession session, string table, ItemList<MIRORELItem> items, string filter) {
			bool result = false;
			if(session == null || items == null || items.Size() == 0 || table == null || table.Equals(""))
				return false;
			
			try {
				if(DbHelper.TableExists(session, table)) {
					if(filter != null && filter.Length > 0)
						filter = "tablename = '" + filter.Replace("'", "''") + "'";
					string query = NameValidator.Format("DELETE FROM {0} WHERE ({1})", new string[] { session.QuoteIdentifier(table), filter });
					DbHelper.ExecuteRaw(session, query);
				}
				result = this.InsertCacheRows(session, table, items);
			}
			catch(Exception ) {
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Creates the table when missing, using the first item's attribute names as columns, each
		/// typed as a string of length 2000. It then inserts every item with positional parameters.
		/// Any failure drops the table and returns false.
		/// </summary>
		private bool InsertCacheRows(DbSession session, string table, ItemList<MIRORELItem> items) {
			bool ret = false;
			string parameterPrefix = session.GetParameterPrefix();
			int i = 1;
			if(session == null || items == null || items.Size() == 0 || table == null || table.Equals(""))
				return ret;
			try {
				string columnDefinitions = "";
				string names = "";
				string identifiers = "";
				StringList attributeNames = new StringList();
				string[] attrs = items.Get(0).ListAttrs();
				for(int j = 0; j < attrs.Length; ++j) {
					string attr = attrs[j];
					if(names.Equals("") == false) {
						columnDefinitions += ",";
						names += ",";
						identifiers += ",";
					}
					attributeNames.Add(attr);
					columnDefinitions += session.QuoteIdentifier(attr)+" "+session.GetDataTypeName("string", 2000);
					names += session.QuoteIdentifier(attr);
					// Parameters are named from the session's prefix plus p1, p2 and so on, in
					// attribute order. Each row's values are added in that same order.
					identifiers += parameterPrefix+"p"+(i++);
				}
				string sql = "INSERT INTO "+session.QuoteIdentifier(table)+" ("+names+") VALUES ("+identifiers+")";
				string createSql = "CREATE TABLE "+session.QuoteIdentifier(table)+" ("+columnDefinitions+")";
				if(DbHelper.TableExists(session, table) == false) {
					DbHelper.ExecuteRaw(session, createSql);
				}
				foreach(MIRORELItem item in items) {
					StringList values = new StringList();
					for(int j = 0; j < attributeNames.Size(); ++j) {
						string name = (string)attributeNames.Get(j);
						string value = item.GetAttr(name);
						values.Add(value);
					}
					DbHelper.ExecuteWithParameters(session, sql, values);
				}
				ret = true;
			}
			catch(Exception ) {
				if(session != null)
					DbHelper.DropTable(session, table);
			}
			return ret;
		}
			
		/// <summary>
		/// Returns null for a missing table name or session and an empty list when the table does
		/// not exist. Each row becomes an item with one string attribute per column. The filter
		/// matches the tablename column.
		/// </summary>
		private ItemList<MIRORELItem> ReadCacheRows(DbSession session, string table, string filter) {
			ItemList<MIRORELItem> ret = new ItemList<MIRORELItem>();
			if(table == null || table.Length == 0 || session == null)
				return null;
			try {
				if(DbHelper.TableExists(session, table)) {
					if(filter != null && filter.Length > 0)
						filter = session.QuoteIdentifier("tablename")+"= '"+filter.Replace("'", "''")+"'";
					string sql = null;
					sql = DbHelper.BuildSelect(session, table, filter);
					session.PrepareCommand(sql);
					session.ExecuteQuery();
					while(session.ReadNext()) {
						FeedResponse response = new FeedResponse();
						IItemAttributes columnItem = new IItemAttributes(response);
						columnItem.SetPersistent(true);
						MIRORELItem row = columnItem;

						int fieldCount = session.GetFieldCount();
						for(int i = 0; i < fieldCount; ++i)
							row.SetAttr(session.GetColumnName(i), session.GetString(i));
						ret.Add(row);
					}
				}
			}
			catch(Exception ) {
				// A failed read drops the cache table, so the next write recreates it from fresh
				// data instead of reading a broken table again.
				ret.Clear();
				try {
					DbHelper.DropTable(session, table);
				}
				catch(Exception ) {}
			}
			return ret;
		}
		
		/// <summary>
		/// Returns null instead of throwing when the session cannot be created; callers then skip
		/// the cache database.
		/// </summary>
		private DbSession OpenSession(string provider, string connection) {
			DbSession res = null;
			try {
				res = DbHelper.CreateSession(provider, connection);
			}catch(Exception ) {
				res = null;
			}
			return res;
		}

		public void Initialize() {
			InitializeCache();
		}
		/// <summary>
		/// The order matters. The session is built before LoadDynamicProperties because its info
		/// request would otherwise call back into this method. The connection key is built only
		/// after all settings and defaults, including any computed cachelocation, are in the
		/// options.
		/// </summary>
		public void InitializeCache() {
			ValidateLocation();
			cacheManager = new CacheManager(this);
			LoadSubSettings();
			LoadRuntimeSettings();
			InitializeResolvers();
			LoadDynamicProperties(); //we need to call this for dynamic properties stuff
			int verbosity = GetVerbosity();
			string cacheProvider = GetCacheProvider();
			string cacheConnection = GetCacheConnection();
			// Any provider other than the default needs an explicit cache connection, because no
			// file path can be derived for it.
			if(!StringUtil.EqualsIgnoreCase(cacheProvider,DefaultProvider) && NameValidator.IsNullOrEmpty(cacheConnection))
				throw new Exception("You must provide the cache connection.");
			if(NameValidator.IsNullOrEmpty(cacheConnection)==false) {
				cacheDriver = new CacheDriver(cacheProvider, cacheConnection);
				cacheDriver.Logger = this;
			}
			connectionKey = BuildConnectionKey();
			string queryCacheOption = GetOption("querycache");
			if(queryCacheOption != null) {
				// The querycache option must be a positive integer: "abc" and "0" both raise an
				// exception. Connections with the same key share one query cache.
				queryCacheSize = 0;
				try{
					queryCacheSize = int.Parse(queryCacheOption);
				}
				catch(Exception ) {
					throw new Exception("You must provide a numeric value for QueryCache.");
				}
				if(queryCacheSize <= 0) {
					throw new Exception("You must provide a positive value for QueryCache.");
				}
				queryCache = QueryCache.FindCache(connectionKey);
				if(queryCache == null) {
					queryCache = QueryCache.GetOrCreateCache(connectionKey);
				}
			}
			InitializeFunctions();
			initialized = true;
		}
		/// <summary>
		/// Custom functions are allowed only when AllowCustomFunctions parses as true.
		/// SCOPE_IDENTITY is always registered and bound to this connection.
		/// </summary>
		private void InitializeFunctions(){
			functions = new FunctionRegistry(MIRORELUtils.GetAsBool(GetOption(AllowCustomFunctionsOption)));
			functions.Register("SCOPE_IDENTITY", new ScopeIdentityFormatter(this));
		}

		/// <summary>
		/// Clearing the state also discards every option, so the connection must be configured
		/// again before the next InitializeCache.
		/// </summary>
		public void Disconnect() {
			initialized = false; 
			ClearState();
		}

		public void Reset() {
			// The disconnect script runs while the options (its Location) and the session are set.
			RunDisconnectScript();
			Disconnect();
		}
		protected internal virtual void ClearState() {
			ReleaseResources();
			options = new LookupMap<string, string>();
			
		}
		public void SetQueryCacheItems(string name, ItemList<MIRORELItem> items) {
			QueryCacheName = name;
			queryCacheItems = items;
		}
		/// <summary>
		/// Also nulls the session and writer, so the next ExecuteRequest runs InitializeCache
		/// again.
		/// </summary>
		protected internal void ReleaseResources() {
			if(cacheItemHolder != null)
				cacheItemHolder.Close();
			if(secondaryDriver != null) {
				secondaryDriver.Close();
			}
			if(cacheDriver != null) {
				cacheDriver.Release();
			}
			if(Session != null) {
				Session.Dispose();
			}
			Session = null;
			MirorelWriterInstance = null;
		}
		public void SetCacheItemHolder(CommandResult holder) {
			cacheItemHolder = holder;
		}

		/// <summary>
		/// Returns the stored items when the name is empty or matches QueryCacheName ignoring case.
		/// It returns an empty list when no name was stored or the names differ.
		/// </summary>
		public ItemList<MIRORELItem> GetQueryCache(string name) {
			ItemList<MIRORELItem> ret;
			if(!NameValidator.IsNullOrEmpty(QueryCacheName) && (name == null || name.Equals("") || StringUtil.EqualsIgnoreCase(name, QueryCacheName))) {
				ret = queryCacheItems;
			} else {
				ret = new ItemList<MIRORELItem>();
			}
			return ret;
		}
		public ItemList<MIRORELItem> GetQueryCacheItems() {
			return queryCacheItems;
		}
		/// <summary>
		/// Fetches the next page of a paged read. It restores the saved filter, reruns the saved
		/// script as a data GET, advances or clears the buffer from the last row, and writes the
		/// buffer back to the result.
		/// </summary>
		public ItemList<MIRORELItem> LoadCachedRecords(CommandResult result) {
			ItemList<MIRORELItem> ret = new ItemList<MIRORELItem>();
			if(result.PendingBuffer == null) {
				return ret;
			}
			currentBuffer = result.PendingBuffer;
			PrimaryFilter = currentBuffer.Cache;
			StringList rows = ExecuteRequest(currentBuffer.Label, currentBuffer.Data, 0, ExecutionFlags.Data);
			if(rows.Size() > 0)
			{
				MIRORELItem lastRow = (MIRORELItem)rows.Get(rows.Size() - 1);
				SetCachedItem(lastRow, currentBuffer.Data, currentBuffer.Label, currentBuffer.Cache);
			}
			else
			{
				ClearCurrentItem();
			}
			result.PendingBuffer = currentBuffer;
			ret = ItemFactory.ToItemList(rows);
			return ret;
		}
		
		internal CommandResult CreateQueryScope(Statement statement, ItemList<ColumnSpec> parameters) {
			return cacheManager.Execute(statement, parameters);
		}
		
		/// <summary>
		/// Created only once. It reuses cacheDriver when its catalog is the default provider,
		/// otherwise it opens one at the default cache path.
		/// </summary>
		internal void EnsureCacheSource() {
			if(cacheSource != null)
				return ;
			
			string catalog = cacheDriver != null ? cacheDriver.GetCatalogName() : null;
			if(cacheDriver != null && StringUtil.EqualsIgnoreCase(catalog, SqliteDialect.SqliteProvider)==true)
				cacheSource = cacheDriver;
			else {
				string cachePath = GetDefaultCachePath();
				string connectionString = "data source=file:"+cachePath;
				cacheSource = new CacheDriver(SqliteDialect.SqliteProvider, connectionString);
			}
		}
		/// <summary>
		/// Runs only when the cache source has no user tables yet. It creates the system tables,
		/// saves column schemas for the Table-mode and View-mode listings, then each procedure's
		/// input parameters.
		/// </summary>
		internal void SynchronizeCache() {
			if(cacheSource != null && cacheSource.HasUserTables() == false) {
				cacheSource.CreateSystemTables();
				ItemList<string> tables = new ItemList<string>();
				foreach(MIRORELItem item in GetProceduresOnly(null)) {
					tables.Add(SchemaHelper.GetTableName(item));
				}
				foreach(string table in tables) {
					ItemList<MIRORELItem> columns = GetTableItems(table);
					cacheSource.SaveTable(table, false, columns);
				}
				ItemList<string> viewNames = new ItemList<string>();
				foreach(MIRORELItem item in GetTablesOnly(null)) {
					viewNames.Add(SchemaHelper.GetTableName(item));
				}
				foreach(string view in viewNames) {
					ItemList<MIRORELItem> columns = GetTableItems(view);
					cacheSource.SaveTable(view, true, columns);
				}
				// For metadata
				ItemList<MIRORELItem> procedures = GetTableList();
				foreach(MIRORELItem procedure in procedures) {
					string name = procedure.GetAttr(SchemaHelper.MetaTableNameAttr);
					ItemList<MIRORELItem> parameters = GetInputParameters(name);
					cacheSource.SaveProcedures(name, parameters);
				}
			}
		}

		public void SetIsCached(bool value) {
			this.isCached = value;
		}

		public bool IsCached() {
			return isCached;
		}

		/// <summary>
		/// An empty name lists every procedure script. Otherwise only the case-insensitive match is
		/// returned.
		/// </summary>
		public ItemList<MIRORELItem> GetFilteredItems(string name) {
			ItemList<MIRORELItem> result = new ItemList<MIRORELItem>();
			ItemList<MIRORELItem> methods = GetMirorelItemsByMethod(FetchMode.Procedure);
			for(int i = 0; i < methods.Size(); ++i) {
				string tableName = methods.Get(i).GetAttr(SchemaHelper.MetaTableNameAttr);
				if(NameValidator.IsNullOrEmpty(name) == false && StringUtil.EqualsIgnoreCase(name, tableName)==false)
					continue;
				MIRORELItem item = SchemaHelper.CreateProcedureItem(tableName);
				result.Add(item);
			}
			return result;
		}
		public ItemList<MIRORELItem> GetInputParameters(string procedure) {
			ItemList<MIRORELItem> res = new ItemList<MIRORELItem>();
			ItemList<MIRORELItem> items;
			items = GetItemsForProcedure(procedure);
			int position = 0;
			for(int i = 0; i < items.Size(); ++i) {
				MIRORELItem item = items.Get(i);
				string type = item.GetAttr("info:type").ToUpper();
				if(!(type.Equals("INPUT")))
					continue;
				string name = item.GetAttr("info:name");
				if(name.Contains("*"))
					continue;

				string dataType = item.GetAttr("xs:type");
				
				//copy input parameters to req_param only
				if(name != null) {
					MIRORELItem parameter = ItemFactory.NewItem();
					parameter.SetAttr(SchemaHelper.MetaParameterIdAttr, "["+procedure+"][@"+name+"]");
					parameter.SetAttr(SchemaHelper.ParameterProcedureNameAttr, procedure);
					parameter.SetAttr(SchemaHelper.ParameterNameAttr, "@"+name);
					parameter.SetAttr(SchemaHelper.ParameterDataTypeAttr, (dataType == null || dataType.Equals("")) ? "string" : dataType );
					parameter.SetAttr(SchemaHelper.SystemDataTypeAttr, (dataType == null || dataType.Equals("")) ? "string" : dataType );
					parameter.SetAttr(SchemaHelper.ParameterDescriptionAttr, item.GetAttr("info:description"));
					parameter.SetAttr(SchemaHelper.ParameterDirectionAttr, SchemaHelper.InDirectionName);
					parameter.SetAttr(SchemaHelper.ParameterOrdinalAttr, ""+(position++));
					parameter.SetAttr(SchemaHelper.ParameterScaleAttr, ""+SchemaHelper.GetFixedLength(parameter));
					res.Add(parameter);
				}
			}
			return res;
		}
		public ItemList<MIRORELItem> GetItemsForProcedure(string procedure) {
			ItemList<MIRORELItem> ret;
			ItemList<MIRORELItem> procedures = GetMirorelItemsByMethod(FetchMode.Procedure);
			ItemList<string> procedureNames = new ItemList<string>();
			for(int i = 0; i < procedures.Size(); ++i)
				procedureNames.Add(procedures.Get(i).GetAttr(SchemaHelper.MetaTableNameAttr).ToUpper());
			// A procedure found among the local scripts is described from its .mirorel file. Any other
			// name is passed directly to the info request.
			if(procedureNames.Contains(procedure.ToUpper()))
				ret = GetMirorelItemsForPath(procedure, false);
			else
				ret = GetInfoItems(procedure);
			return ret;
		}
		public bool IsQueryPassthrough() {
			return ToBool(GetOption("QueryPassthrough"));
		}
		public bool IsAutoCache() {
			return ToBool(GetOption("AutoCache"));
		}
		public bool IsInitialized() {
			return initialized;
		}
		public override void Log(string message, int level) { LogMessage(message, level); }
		/// <summary>
		/// Any exception while writing the log is swallowed, so logging never interrupts the
		/// caller.
		/// </summary>
		public void LogMessage(string message, int level) {
			try {
				LogSettings.Write(message, level, GetLogFile(), GetLocationOrCurrentDirectory(), GetVerbosity());
			}
			catch(Exception ) {
			}
		}
	}
}
