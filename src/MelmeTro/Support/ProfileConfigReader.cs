/*
 * Reads global profile settings from MelmeTro.config in the given folder. Each child element of
 * the root MelmeTroGlobalProfile element becomes an entry from its lowercased name to its text. A
 * missing file gives an empty table, and any exception stops reading and returns what was read so
 * far.
 */
using System;
using MelmeTro.oputils;
using MelmeTro.oputils.xmlutils;
using System.IO;
using MelmeTro;
using System.Collections;

namespace MelmeTro.Support
{
    class ProfileConfigReader
    {
        internal static String ProfileNamespaceUri = "http://www.feedengine.example/ns?Profile/" + ProfileNames.Version + "/";

        String configPath =null;

        public ProfileConfigReader(string storeDir)
        {
            configPath = Path.Combine(storeDir, "MelmeTro.config");
        }

        /// <summary>
        /// Reloads the whole file on each lookup; name is lowercased to match the stored keys, and
        /// an unknown name gives null.
        /// </summary>
        public String GetSetting(String name)
        {
            Hashtable profile = this.LoadSettings();
            return (String) profile[name.ToLower()];
        }

        public Hashtable LoadSettings()
        {
            Hashtable profile = new Hashtable();
            FileStream stream = null;

            try
            {
                if (File.Exists(this.configPath))
                {
                    ProfileXmlReader profileXml = new ProfileXmlReader(this,this);
                    profileXml.SetProcessNamespaces(true);

                    stream = new FileStream(this.configPath, FileMode.Open, FileAccess.Read);
                    byte[] bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);

                    profileXml.Parse(ByteDecoder.Decode(bytes));

                    profileXml.Select("/MelmeTroGlobalProfile/");
                    // Children are selected by 1-based index, and the root is selected again after
                    // each one so the next index path starts from it.
                    for(int i = 1; i <= profileXml.Current.GetChildCount(); i++)
                    {
                        profileXml.Select("/MelmeTroGlobalProfile/[" + i + "]");
                        String key = profileXml.GetName();
                        String value = profileXml.GetText();

                        // A later element with the same name, in any letter case, replaces an
                        // earlier one.
                        profile[key.ToLower()] = value;
                        
                        profileXml.Select("/MelmeTroGlobalProfile/");
                    }
                }
            }
            catch (Exception)
            { }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            return profile;
        }
    }
}
