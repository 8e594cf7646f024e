/*
 * Feed request that registers credentials for its URL with the engine before calling it, and keeps
 * a copy of every item the call returns in Items for later loading into a table.
 */
using System;
using MelmeTro.FeedOps;
using MelmeTro.oputils;
using MelmeTro.oputils.sqlite;
using MelmeTro;

namespace MelmeTro.Support
{
    class AuthenticatedFeedOp : AsyncState
    {
        public ObjectList Items = new ObjectList();
        public String UserName = null;
        public String Password = null;
        public String AuthMethod = null;
		public FeedResponse CurrentItemData = null;

        public override void Invoke()
        {
            // Credentials are registered only when user, password and auth method are all given.
            // basic sets scheme 0, digest sets 1, and any other method leaves Scheme as
            // constructed.
            if (UserName != null && 
				this.Password != null &&
				this.AuthMethod != null)
            {
                AuthSettings auth = new AuthSettings();
                auth.User = UserName;
                auth.Password = this.Password;
                auth.Url = Feed;
                if (this.AuthMethod.Equals("basic"))
                {
                    auth.Scheme = 0;
                }
                else if (this.AuthMethod.Equals("digest"))
                {
                    auth.Scheme = 1;
                }

                EngineState engineState = ((ContextAccess) ContextUsed).GetEngineState();
                engineState.AddAuthorizationForURL(auth);
            }

            base.Invoke();
        }

        public override void FireItem(MIRORELItem item)
        {
			MIRORELItem copy = ContextUsed.CreateItem();

			// CurrentItemData is taken from the engine's channel at the first item only.
			if (this.CurrentItemData == null)
				this.CurrentItemData = ((ContextAccess) ContextUsed).GetEngineState().GetChannel();

			copy.CopyFrom(item);
			this.Items.Add(copy);
        }
    }
}
