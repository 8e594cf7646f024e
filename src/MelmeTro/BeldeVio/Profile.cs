/*
 * Answers profile requests with one output item. A get is served from a cache keyed by user, or by
 * "_global" when there is no user, read under a shared lock. Any other action, and any cache miss,
 * runs the profile request through ProfileRequest, keeps only its profile:-prefixed attributes and
 * stores a copy under the write lock. On every call, settings from the config file are then added
 * as profile:<key> attributes before the item is pushed.
 */
using System;
using System.Collections;
using System.Threading;
using MelmeTro;
using MelmeTro.oputils;
using MelmeTro.Support;

namespace MelmeTro.BeldeVio
{
    public class Profile : MIRORELOperation
    {
        /// <summary>
        /// As written this yields null, so Exec resolves every call against the "_global" cache
        /// slot.
        /// </summary>
        String GetUser()
        {
            return null;
        }

        public String Info()
        {
            return @"<mirorel:info desc='Manages MelmeTro profile settings.'>" + 
                IntProfile.NamespaceInfo + 
                IntProfile.ActionInput + 
                IntProfile.ProfileInput + 
                IntProfile.ProfileOutput + 
                @"</mirorel:info>";
        }

        /// <summary>
        /// Shared by every Profile instance and thread; maps a user name, or "_global", to the item
        /// last built for it, read under glprofilelock's read lock and replaced under its write
        /// lock.
        /// </summary>
        static Hashtable glprofile = new Hashtable();
        static ReaderWriterLockSlim glprofilelock = new ReaderWriterLockSlim();

        public void Exec(MIRORELContext ctx)
        {
            EngineState state = ((ContextAccess) ctx).GetEngineState();
            // The config file is read again on every call; its settings never enter the cache.
            ProfileConfigReader configReader = new ProfileConfigReader(state.Config.RootDirectory);
            Hashtable globalprofile = configReader.LoadSettings();

            MIRORELItem output = ctx.GetOutputItem();
            String user = GetUser();
            String action = ctx.GetInput("action");

            bool didOutput = false;

            glprofilelock.EnterReadLock();
            try
            {
                // Only a get can be answered from the cache; update, delete and replace always
                // fall through to the profile request below.
                if (action.ToLower().Equals("get") &&
                    user != null &&
                    user.Length > 0 &&
                    glprofile.Contains(user))
                {
                    MIRORELItem profileCopy = (MIRORELItem)glprofile[user];
                    output.CopyFrom(profileCopy);
                    didOutput = true;
                }
                else if (action.ToLower().Equals("get") &&
                    (user == null || user.Length == 0) &&
                    glprofile.Contains("_global"))
                {
                    MIRORELItem profileCopy = (MIRORELItem)glprofile["_global"];
                    output.CopyFrom(profileCopy);

                    didOutput = true;
                }
            }
            finally
            {
                glprofilelock.ExitReadLock();
            }

            if (!didOutput)
            {
                ProfileRequest engine = new ProfileRequest(state.Config.RootDirectory, state.Config.BinDirectory);
                MIRORELItem item = engine.CreateItem();
                item.CopyFrom(ctx.GetInputItem());
                item.SetAttr("user", user);
                item.SetAttr("action", action);
                engine.CallWithInput("profile", item);
                MIRORELItem[] results = engine.GetItems();

                // A null result set is an error, while an empty array adds no request attributes,
                // and that output is still cached below.
                if (results == null)
                {
                    throw new MIRORELException("mirorelProfile", "An unexpected exception happened in profile event.");
                }

                if (results != null && results.Length > 0)
                {
                    MIRORELItem first = results[0];
                    String[] attrs = first.ListAttrs();

                    for (int i = 0; i < attrs.Length; i++)
                    {
                        string attrName = attrs[i];

                        if (attrName.StartsWith("profile:"))
                        {
                            output.SetAttr(
                                attrName,
                                first.GetAttr(attrName)
                            );
                        }
                    }
                }

                // The cache receives a separate item filled from output at this point, before the
                // config settings are added below. Those settings are therefore reapplied on each
                // call, whether the item came from the cache or from the request, and any action
                // reaching here replaces the entry the next get reads.
                glprofilelock.EnterWriteLock();
                try
                {
                    if (user == null ||
                        user.Length == 0)
                    {
                        MIRORELItem profileCopy = ctx.CreateItem();
                        profileCopy.CopyFrom(output);
                        glprofile["_global"] = profileCopy;
                    }
                    else if (user != null &&
                        user.Length > 0)
                    {
                        MIRORELItem profileCopy = ctx.CreateItem();
                        profileCopy.CopyFrom(output);
                        glprofile[user] = profileCopy;
                    }
                }
                finally
                {
                    glprofilelock.ExitWriteLock();
                }
            }

            // Each config key, already lowercased by ProfileConfigReader, is written as
            // profile:<key>; a setting named theme becomes profile:theme.
            foreach (string key in globalprofile.Keys)
            {                                
                output.SetAttr("profile:" + key, (String) globalprofile[key]);
            }

            ctx.PushItem();
        }
    }
}
