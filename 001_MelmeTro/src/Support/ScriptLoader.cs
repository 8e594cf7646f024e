using System.IO;

namespace MelmeTro.Support
{
    /// <summary>
    /// A script file (.mirorel, .rsd, ...). So far only its header, the mirorel:info block it
    /// starts with, is read; running the body is not written yet.
    /// </summary>
    public class ScriptLoader
    {
        private string path;
        public ScriptHeader ang;

        public ScriptLoader(string path)
        {
            this.path = path;
        }

        public ScriptHeader Header { get { return ang; } }

        public void Load(string dir, string name, string text, object a, object b)
        {
            ang = new ScriptHeader(FeedHelper.K(name), text);
        }

        public void l(string dir, string name, string text, object a, object b) { Load(dir, name, text, a, b); }

        public void Parse() { Load(null, path, File.ReadAllText(path), null, null); }

        public void PJ() { Parse(); }
    }

    public class ScriptHeader
    {
        private string name;
        private string text;

        internal ScriptHeader(string name, string text)
        {
            this.name = name;
            this.text = text;
        }

        /// <summary>
        /// The descriptor of the script's mirorel:info block, or null when it has none.
        /// </summary>
        public OperationDescriptor GetOperation()
        {
            int start = text.IndexOf("<mirorel:info");
            if (start < 0)
                return null;
            int end = text.IndexOf("</mirorel:info>", start);
            OperationDescriptor d = new OperationDescriptor(name);
            d.PB(end < 0 ? text.Substring(start) : text.Substring(start, end - start));
            return d;
        }

        public OperationDescriptor PK() { return GetOperation(); }
    }

    /// <summary>
    /// An operation of a script, as the catalog lists it.
    /// </summary>
    public class ScriptOperation
    {
        private string path;

        public ScriptOperation(string path, string operation)
        {
            this.path = path;
        }

        public string Info()
        {
            ScriptLoader loader = new ScriptLoader(path);
            loader.Parse();
            OperationDescriptor d = loader.Header.GetOperation();
            return d == null ? null : InfoHelper.PW(d);
        }
    }
}
