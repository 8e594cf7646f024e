global using ContextWrapper = MelmeTro.Support.ContextAccess;
global using FileStreamBase = System.IO.Stream;
using System;
using System.IO;

namespace MelmeTro.Support
{
    public interface IErrorSink
    {
        void Log(string level, string message);
    }

    public enum ProfileSource
    {
        l
    }

    public static class ServiceNames
    {
        public const string FileService = "mirorel:fileservice";
    }

    public class ExecutionOptions
    {
        public bool ReturnItems;
        public bool ReturnInfo;

        public ExecutionOptions() { }

        public ExecutionOptions(object options) { }
    }

    /// <summary>
    /// Set by a host before it runs a script that has no file: the folder its relative script
    /// names are looked up in.
    /// </summary>
    public class ScriptSettings
    {
        public bool Embedded;
        public string BaseDirectory;
    }

    /// <summary>
    /// The folders of an engine: the bin (connector) folder and the application root.
    /// </summary>
    public class EngineConfig
    {
        public string BinDirectory;
        public string RootDirectory;
        public ColumnSet ColumnQueries = new ColumnSet();
    }

    /// <summary>
    /// What the operations of one engine share: folders, named objects (also the services),
    /// options, the catalog, and the context of the operation that is running on each thread.
    /// </summary>
    public partial class EngineState : IErrorSink
    {
        public EngineConfig Config = new EngineConfig();
        public AttributeMap NamedObjects = new AttributeMap();
        public ExecutionOptions Options = new ExecutionOptions();
        internal MIRORELContext Current { get { return current.Value; } set { current.Value = value; } }
        private System.Threading.ThreadLocal<MIRORELContext> current = new System.Threading.ThreadLocal<MIRORELContext>();
        internal MIRORELBasicItem[] Scopes;
        internal AttributeMap Parameters;
        internal MIRORELItem Input;
        internal MIRORELCallback Sink;
        internal Stream Out;
        private ScriptSettings settings = new ScriptSettings();
        private ConnectorCatalog catalog;

        /// <summary>
        /// A null root is the current directory.
        /// </summary>
        public EngineState(string root, string bin)
        {
            Config.RootDirectory = root ?? Directory.GetCurrentDirectory();
            Config.BinDirectory = bin;
            NamedObjects[ServiceNames.FileService] = new LocalFileService();
        }

        public IErrorSink ErrorSink { get { return this; } }

        void IErrorSink.Log(string level, string message)
        {
            System.Diagnostics.Trace.WriteLine(level + ": " + message);
        }

        public ScriptSettings GetScriptSettings() { return settings; }

        /// <summary>
        /// A state sharing this one's folders, objects and catalog, whose scripts write their text
        /// to output.
        /// </summary>
        public EngineState CreateChild(ExecutionOptions options, object o, Stream output)
        {
            EngineState child = new EngineState(Config.RootDirectory, Config.BinDirectory);
            child.Config = Config;
            child.NamedObjects = NamedObjects;
            child.catalog = catalog;
            child.Options = options;
            child.Out = output;
            return child;
        }

        public void RunScript(string file, object a, object b, object c, object d)
        {
            ScriptLoader script = new ScriptLoader(file);
            script.Parse();
            script.Run(this);
        }

        internal void Run(ScriptLoader script)
        {
            MIRORELItem input = Input ?? ItemFactory.NewItem();
            new ContextAccess(this, null, input, ItemFactory.NewItem(), null, null).Run(new ScriptOperation(script), script.name, input, Sink, null, null);
        }

        public CacheSource GetCatalog()
        {
            return catalog ?? (catalog = new ConnectorCatalog(Config.BinDirectory, this));
        }

        public object GetService(string service) { return NamedObjects[service]; }

        public MIRORELFormatter CreateFormatter(string name)
        {
            OperationMatch match = ((ConnectorCatalog)GetCatalog()).FindType(name, 2);
            return match == null ? null : (MIRORELFormatter)Activator.CreateInstance(match.ImplementationType);
        }

        /// <summary>
        /// The profile entries that are set: those of MelmeTro.config in the root, then those of the
        /// global profile without their "profile:" prefix.
        /// </summary>
        public FeedResponse LoadProfile(ProfileSource source)
        {
            FeedResponse result = new FeedResponse();
            foreach (System.Collections.DictionaryEntry e in new ProfileConfigReader(Config.RootDirectory).LoadSettings())
                result.Set((string)e.Key, (string)e.Value);
            FeedResponse stored = ProfileRequest.StoredProfile("");
            foreach (string name in stored.GetAttrNames("profile:*"))
                result.Set(name.Substring(8), stored.Get(name));
            return result;
        }
    }

    /// <summary>
    /// The context an operation runs in: its input item (given inputs, with the defaults of its
    /// Info() behind them), its output and meta items, and where its pushed items go.
    /// </summary>
    public class ContextAccess : MIRORELContext
    {
        private EngineState state;
        private OperationDescriptor info;
        private MIRORELItem input, output, meta, target;
        private MIRORELCallback callback;

        internal ContextAccess(EngineState state, OperationDescriptor info, MIRORELItem input, MIRORELItem meta, MIRORELCallback callback, MIRORELItem target)
        {
            this.state = state;
            this.info = info;
            this.input = input;
            this.output = CreateItem();
            this.meta = meta;
            this.callback = callback;
            this.target = target;
        }

        public EngineState GetEngineState() { return state; }

        public EngineState GetState() { return GetEngineState(); }

        public EngineState GetFeedCache() { return GetEngineState(); }

        public string GetInput(string name)
        {
            string value = input.GetAttr(name);
            if (value != null || info == null)
                return value;
            foreach (ParamInfo p in info.Inputs)
                if (p.ParamName == name)
                    return p.DefaultValue;
            return null;
        }

        public string GetInput(string name, int index)
        {
            return index == 0 ? GetInput(name) : input.GetAttr(name, index);
        }

        public int GetInputCount(string name) { return input.GetAttrCount(name); }

        public void SetOutput(string name, string value) { output.SetAttr(name, value); }

        public void SetOutput(string name, string value, int index) { output.SetAttr(name, value, index); }

        public void PushItem() { PushItem(null, null); }

        /// <summary>
        /// Hands the output item, with title and description as rss:title and rss:description, to
        /// the callback, after copying it into the caller's output item. Both are cleared once a
        /// callback has taken the item; without one the caller's output item keeps it.
        /// </summary>
        public void PushItem(string title, string description)
        {
            if (title != null)
                output.SetAttr("rss:title", title);
            if (description != null)
                output.SetAttr("rss:description", description);
            MIRORELItem item = output;
            if (target != null)
            {
                target.ClearAttrs("*");
                target.CopyFrom(output);
                item = target;
            }
            if (callback != null)
                callback.FireItem(item);
            output.ClearAttrs("*");
            if (target != null && callback != null)
                target.ClearAttrs("*");
        }

        public MIRORELItem GetInputItem() { return input; }

        public MIRORELItem GetOutputItem() { return output; }

        public MIRORELItem GetMetaItem() { return meta; }

        public MIRORELItem CreateItem() { return ItemFactory.NewItem(); }

        /// <summary>
        /// A relative path is relative to the application root; null stays null.
        /// </summary>
        public string MapPath(string path)
        {
            if (path == null)
                return null;
            return Path.IsPathRooted(path) ? path : Path.Combine(state.Config.RootDirectory, path);
        }

        public void Call(string feed, MIRORELItem input, MIRORELCallback callback)
        {
            Call(feed, input, callback, output, null);
        }

        public void Call(string feed, MIRORELItem input, MIRORELCallback callback, MIRORELItem meta)
        {
            Call(feed, input, callback, output, meta);
        }

        /// <summary>
        /// Runs the operation that feed names ("alias?k=v&amp;..."): its inputs are the attributes
        /// of input with the query values over them; each item it pushes is copied into output and
        /// handed to callback. An http(s) URL or a feed file is read by feedGet.
        /// </summary>
        public void Call(string feed, MIRORELItem input, MIRORELCallback callback, MIRORELItem output, MIRORELItem meta)
        {
            int queryIndex = feed.IndexOf('?');
            string name = queryIndex < 0 ? feed : feed.Substring(0, queryIndex);
            MIRORELItem inputs = CreateItem();
            if (input != null)
                inputs.CopyFrom(input);
            if (FeedTask.IsFeed(this, name))
            {
                inputs.SetAttr("feed", feed);
                Run(new MelmeTro.FeedOps.Get(), "feedGet", inputs, callback, output, meta);
                return;
            }
            if (queryIndex >= 0)
                foreach (string pair in feed.Substring(queryIndex + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (pair.Length > 0)
                        inputs.SetAttr(Unescape(eq < 0 ? pair : pair.Substring(0, eq)), eq < 0 ? "" : Unescape(pair.Substring(eq + 1)));
                }
            Run(Resolve(name), name, inputs, callback, output, meta);
        }

        internal void Run(MIRORELOperation op, string name, MIRORELItem inputs, MIRORELCallback callback, MIRORELItem output, MIRORELItem meta)
        {
            OperationDescriptor info = new OperationDescriptor(name);
            info.ParseInfo(op.Info());
            ContextAccess child = new ContextAccess(state, info, inputs, meta ?? CreateItem(), callback, output);
            // A script's declared inputs not given are the request parameters of that name.
            if (op is ScriptOperation && state.Parameters != null)
                foreach (System.Collections.DictionaryEntry e in state.Parameters)
                    foreach (ParamInfo p in info.Inputs)
                        if (StringUtil.EqualsIgnoreCase(p.ParamName, (string)e.Key) && inputs.GetAttr(p.ParamName) == null)
                            inputs.SetAttr(p.ParamName, NameValidator.FormatObject(e.Value));
            foreach (ParamInfo p in info.Inputs)
                if (p.IsRequired && !(op is ScriptOperation && ScriptLoader.InfoRequest(state, inputs)) && p.ParamName.IndexOf('*') < 0 && string.IsNullOrEmpty(child.GetInput(p.ParamName)))
                    throw new MissingParameterException("The input '" + p.ParamName + "' of the operation '" + name + "' is required.");
            MIRORELContext caller = state.Current;
            state.Current = child;
            try
            {
                op.Exec(child);
            }
            finally
            {
                state.Current = caller;
            }
        }

        private static string Unescape(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

        /// <summary>
        /// The built-in "profile", a script file (relative to the root), else the catalog's
        /// operation of that alias or full name.
        /// </summary>
        private MIRORELOperation Resolve(string name)
        {
            if (StringUtil.EqualsIgnoreCase(name, "profile"))
                return new ProfileRequest.ProfileStore();
            if (ScriptOperation.IsScript(name) && !File.Exists(MapPath(name)))
                throw new MIRORELException("mirorel:call", "The script '" + name + "' was not found.");
            if (ScriptOperation.IsScript(name))
                return new ScriptOperation(MapPath(name), null);
            OperationMatch match = ((ConnectorCatalog)state.GetCatalog()).FindType(name, 1);
            if (match == null)
                throw new MIRORELException("mirorel:call", "Unknown operation '" + name + "'.");
            return (MIRORELOperation)Activator.CreateInstance(match.ImplementationType);
        }

        /// <summary>
        /// The items of the feed; its meta item (a feed's channel) is this context's.
        /// </summary>
        public MIRORELItem[] GetFeed(string feed, MIRORELItem input)
        {
            ProfileRequest.ItemSink sink = new ProfileRequest.ItemSink();
            Call(feed, input, sink, CreateItem(), meta);
            return sink.Items.ToArray();
        }
    }
}
