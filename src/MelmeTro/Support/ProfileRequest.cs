using System;
using System.Collections.Generic;
using MelmeTro.BeldeVio;

namespace MelmeTro.Support
{
    /// <summary>
    /// The engine: runs operations by alias ("alias?k=v") with an input item and keeps the items
    /// they push (GetItems), handing each one to the collector too when one is set.
    /// </summary>
    public class ProfileRequest
    {
        private EngineState state;
        private ContextAccess context;
        private MIRORELItem input;
        private MIRORELItem defaults;
        private ItemSink items = new ItemSink();

        public ProfileRequest(string root, string bin)
        {
            state = new EngineState(root, bin);
            Reset();
        }

        public object Context { get { return context; } }

        public MIRORELItem CreateItem() { return ItemFactory.NewItem(); }

        public MIRORELContext GetContext() { return context; }

        public void SetInput(MIRORELItem item) { input = state.Input = item; }

        public MIRORELItem GetInputItem() { return input; }

        /// <summary>
        /// The item a host copies into the input to start from (empty unless the host fills it).
        /// </summary>
        public MIRORELItem GetDefaultItem() { return defaults; }

        public void SetScopes(MIRORELBasicItem[] scopes) { state.Scopes = scopes; }

        public void SetParameters(AttributeMap parameters) { state.Parameters = parameters; }

        public void SetCollector(MIRORELCallback collector) { items.Next = collector; }

        /// <summary>
        /// Runs an operation ("alias?k=v") with the input item; it writes its meta item (a feed's
        /// channel) into the context's.
        /// </summary>
        public void Call(string operation) { CallWithInput(operation, input); }

        public void CallWithInput(string operation, MIRORELItem item)
        {
            items.Items.Clear();
            context.Call(operation, item, items, context.GetMetaItem());
        }

        /// <summary>
        /// Runs a script file with the input item.
        /// </summary>
        public void Execute(string path) { Call(path); }

        /// <summary>
        /// The items the last call pushed.
        /// </summary>
        public MIRORELItem[] GetItems() { return items.Items.ToArray(); }

        public void Reset()
        {
            context = new ContextAccess(state, null, CreateItem(), CreateItem(), null, null);
            input = state.Input = context.GetInputItem();
            defaults = CreateItem();
            state.Sink = items = new ItemSink();
            state.Scopes = null;
            state.Parameters = null;
        }

        public void Dispose() { Reset(); }

        /// <summary>
        /// Keeps a copy of each item and passes the copy on (a collector keeps what it is given).
        /// </summary>
        internal sealed class ItemSink : MIRORELCallback
        {
            internal List<MIRORELItem> Items = new List<MIRORELItem>();
            internal MIRORELCallback Next;

            public void FireItem(MIRORELItem item)
            {
                item = ItemFactory.CloneItem(item);
                Items.Add(item);
                if (Next != null)
                    Next.FireItem(item);
            }
        }

        private static Dictionary<string, FeedResponse> profiles = new Dictionary<string, FeedResponse>();

        internal static FeedResponse StoredProfile(string user)
        {
            lock (profiles)
            {
                FeedResponse profile;
                if (!profiles.TryGetValue(user, out profile))
                    profiles[user] = profile = new FeedResponse();
                return FeedResponse.CreateCopy(profile, false);
            }
        }

        /// <summary>
        /// The built-in "profile" that the Profile operation calls: the profile:* attributes kept per
        /// user (input "user", "" for none) in this process. update sets the given ones, replace
        /// first removes all, delete removes the given ones (all when none is given), get changes
        /// nothing; it pushes one item with the user's profile:* attributes.
        /// </summary>
        internal sealed class ProfileStore : MIRORELOperation
        {
            public string Info()
            {
                return "<mirorel:info>" + IntProfile.ActionInput + IntProfile.ProfileInput + "</mirorel:info>";
            }

            public void Exec(MIRORELContext ctx)
            {
                string action = ctx.GetInput("action").ToLower();
                string[] given = ctx.GetInputItem().ListAttrs("profile:*");
                lock (profiles)
                {
                    FeedResponse profile = StoredProfile(ctx.GetInput("user") ?? "");
                    if (action == "replace" || action == "delete" && given.Length == 0)
                        profile.RemoveAll("profile:*");
                    foreach (string name in given)
                        if (action == "delete")
                            profile.RemoveAll(name);
                        else if (action == "update" || action == "replace")
                            profile.Set(name, ctx.GetInput(name));
                    profiles[ctx.GetInput("user") ?? ""] = profile;
                    ctx.GetOutputItem().CopyFrom(new IItemAttributes(profile));
                }
                ctx.PushItem();
            }
        }
    }
}
