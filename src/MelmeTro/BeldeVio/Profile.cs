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
        String GetUser()
        {
            String user = null;

            return user;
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

        static Hashtable glprofile = new Hashtable();
        static ReaderWriterLockSlim glprofilelock = new ReaderWriterLockSlim();

        public void Exec(MIRORELContext ctx)
        {
            EngineState ga = ((ContextAccess) ctx).PU();
            ProfileConfigReader configReader = new ProfileConfigReader(ga.apc.Y);
            Hashtable globalprofile = configReader.LoadSettings();

            MIRORELItem output = ctx.GetOutputItem();
            String user = GetUser();
            String action = ctx.GetInput("action");

            bool didOutput = false;

            glprofilelock.EnterReadLock();
            try
            {
                if (action.ToLower().Equals("get") &&
                    user != null &&
                    user.Length > 0 &&
                    glprofile.Contains(user))
                {
                    MIRORELItem cp = (MIRORELItem)glprofile[user];
                    output.CopyFrom(cp);
                    didOutput = true;
                }
                else if (action.ToLower().Equals("get") &&
                    (user == null || user.Length == 0) &&
                    glprofile.Contains("_global"))
                {
                    MIRORELItem cp = (MIRORELItem)glprofile["_global"];
                    output.CopyFrom(cp);

                    didOutput = true;
                }
            }
            finally
            {
                glprofilelock.ExitReadLock();
            }

            if (!didOutput)
            {
                ProfileRequest feed = new ProfileRequest(ga.apc.Y, ga.apc.R);
                MIRORELItem item = feed.CreateItem();
                item.CopyFrom(ctx.GetInputItem());
                item.SetAttr("user", user);
                item.SetAttr("action", action);
                feed.Po("profile", item);
                MIRORELItem[] pitems = feed.PA();

                if (pitems == null)
                {
                    throw new MIRORELException("mirorelProfile", "An unexpected exception happened in profile event.");
                }

                if (pitems != null && pitems.Length > 0)
                {
                    MIRORELItem p1 = pitems[0];
                    String[] attrs = p1.ListAttrs();

                    for (int i = 0; i < attrs.Length; i++)
                    {
                        string aName = attrs[i];

                        if (aName.StartsWith("profile:"))
                        {
                            output.SetAttr(
                                aName,
                                p1.GetAttr(aName)
                            );
                        }
                    }
                }

                glprofilelock.EnterWriteLock();
                try
                {
                    if (user == null ||
                        user.Length == 0)
                    {
                        MIRORELItem cp = ctx.CreateItem();
                        cp.CopyFrom(output);
                        glprofile["_global"] = cp;
                    }
                    else if (user != null &&
                        user.Length > 0)
                    {
                        MIRORELItem cp = ctx.CreateItem();
                        cp.CopyFrom(output);
                        glprofile[user] = cp;
                    }
                }
                finally
                {
                    glprofilelock.ExitWriteLock();
                }
            }

            foreach (string key in globalprofile.Keys)
            {                                
                output.SetAttr("profile:" + key, (String) globalprofile[key]);
            }

            ctx.PushItem();
        }
    }
}
