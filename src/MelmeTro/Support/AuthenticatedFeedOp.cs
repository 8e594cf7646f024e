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
            if (UserName != null && 
				this.Password != null &&
				this.AuthMethod != null)
            {
                AuthSettings mp = new AuthSettings();
                mp.User = UserName;
                mp.Password = this.Password;
                mp.Url = Feed;
                if (this.AuthMethod.Equals("basic"))
                {
                    mp.Scheme = 0;
                }
                else if (this.AuthMethod.Equals("digest"))
                {
                    mp.Scheme = 1;
                }

                EngineState engineState = ((ContextAccess) ContextUsed).GetEngineState();
                engineState.AddAuthorizationForURL(mp);
            }

            base.Invoke();
        }

        public override void FireItem(MIRORELItem item)
        {
			MIRORELItem lNew = ContextUsed.CreateItem();

			if (this.CurrentItemData == null)
				this.CurrentItemData = ((ContextAccess) ContextUsed).GetEngineState().Pe();

			lNew.CopyFrom(item);
			this.Items.Add(lNew);
        }
    }
}
