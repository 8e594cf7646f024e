using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace MelmeTro.Support
{
    /// <summary>
    /// A script file (.mirorel, .rsd, .rst, .rsc): its mirorel:info header, its body (the language
    /// of the README's "Scripts" section) and its signature.
    /// </summary>
    public class ScriptLoader
    {
        private const string SignatureTag = "<mirorel:signature";
        private static readonly Regex Tag = new Regex(@"<(/?)mirorel:([\w-]+)((?:\s+[^\s=<>/]+\s*=\s*(?:'[^']*'|""[^""]*""|[^\s'"">]+?(?=\s|/?>)))*)\s*(/?)>(\r?\n)?");
        private static readonly Regex Name = new Regex(@"\[([\w:@.#-]+)\]");

        private string path;
        internal string dir, name;
        private string text;
        private List<Node> body;
        public ScriptHeader header;

        public ScriptLoader(string path)
        {
            this.path = path;
        }

        public ScriptHeader Header { get { return header; } }

        public void Load(string dir, string name, string text, object a, object b)
        {
            this.dir = dir;
            this.name = Path.GetFileNameWithoutExtension(name);
            this.text = text ?? "";
            header = new ScriptHeader(this.name, this.text);
        }

        public void Parse() { Load(Path.GetDirectoryName(Path.GetFullPath(path)), path, File.ReadAllText(path), null, null); }

        /// <summary>
        /// Runs the body with the state's input item, handing the items it pushes to the state's sink.
        /// </summary>
        public void Run(EngineState state) { state.Run(this); }

        private string Unsigned()
        {
            int i = text.LastIndexOf(SignatureTag);
            return i < 0 ? text : text.Substring(0, i);
        }

        private static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s); }

        /// <summary>
        /// The SHA-256 (base64) of the text before the signature.
        /// </summary>
        public string GetHash()
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Utf8(Unsigned())));
        }

        /// <summary>
        /// The script with a signature element over its text (without any earlier signature) and
        /// other, signed with the RSA key of the XML key file.
        /// </summary>
        public string Sign(string sigtype, string key, string other)
        {
            if (sigtype != "hash-exact")
                throw new MIRORELException("mirorel:sign", "Unknown signature type '" + sigtype + "'.");
            other = other ?? "";
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(key));
                byte[] value = rsa.SignData(Utf8(GetHash() + "\n" + other), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return Unsigned() + SignatureTag + " type=\"" + sigtype + "\" hash=\"" + GetHash() + "\" other=\"" + FeedHelper.EscapeXml(other) + "\" value=\"" + Convert.ToBase64String(value) + "\"/>";
            }
        }

        /// <summary>
        /// Checks the signature against the X.509 certificate file and returns its other data;
        /// throws when the script is unsigned, changed or signed with another key.
        /// </summary>
        public string Verify(string certificate, object options)
        {
            int i = text.LastIndexOf(SignatureTag);
            if (i < 0)
                throw new MIRORELException("mirorel:verify", "The script is not signed.");
            AttributeMap a = OperationDescriptor.Attributes(text.Substring(i + SignatureTag.Length));
            if ((string)a["type"] != "hash-exact")
                throw new MIRORELException("mirorel:verify", "Unknown signature type '" + a["type"] + "'.");
            if (GetHash() != (string)a["hash"])
                throw new MIRORELException("mirorel:verify", "The script was changed after it was signed.");
            string other = (string)a["other"] ?? "";
            using (RSA rsa = new X509Certificate2(certificate).GetRSAPublicKey())
                if (!rsa.VerifyData(Utf8(a["hash"] + "\n" + other), Convert.FromBase64String((string)a["value"] ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new MIRORELException("mirorel:verify", "The signature does not match the certificate.");
            return other;
        }

        private sealed class Node
        {
            internal string Tag, Text;
            internal AttributeMap Attrs;
            internal List<Node> Children = new List<Node>();
        }

        /// <summary>
        /// The body as a tree: text, and mirorel: elements without the info header and the signature.
        /// A line break right after a tag belongs to the tag; an unmatched end tag is ignored.
        /// </summary>
        private List<Node> Body()
        {
            if (body != null)
                return body;
            List<Node> root = new List<Node>();
            Stack<Node> open = new Stack<Node>();
            int pos = 0;
            for (Match m = Tag.Match(text); m.Success; m = Tag.Match(text, pos))
            {
                List<Node> into = open.Count == 0 ? root : open.Peek().Children;
                if (m.Index > pos)
                    into.Add(new Node { Text = text.Substring(pos, m.Index - pos) });
                pos = m.Index + m.Length;
                string tag = m.Groups[2].Value;
                if (m.Groups[1].Value == "/")
                {
                    foreach (Node n in open)
                        if (n.Tag == tag)
                        {
                            while (open.Pop() != n) ;
                            break;
                        }
                }
                else if (tag == "info" && m.Groups[4].Value == "")
                {
                    Match end = new Regex(@"</mirorel:info>(\r?\n)?").Match(text, pos);
                    pos = end.Success ? end.Index + end.Length : text.Length;
                }
                else if (tag != "info" && tag != "signature")
                {
                    Node n = new Node { Tag = tag, Attrs = OperationDescriptor.Attributes(m.Groups[3].Value) };
                    into.Add(n);
                    if (m.Groups[4].Value == "")
                        open.Push(n);
                }
            }
            if (pos < text.Length)
                (open.Count == 0 ? root : open.Peek().Children).Add(new Node { Text = text.Substring(pos) });
            return body = root;
        }

        /// <summary>
        /// Runs the script in ctx; with an @info input or request parameter it pushes its header
        /// instead (ScriptHeader.Push).
        /// </summary>
        internal void Exec(ContextAccess ctx)
        {
            if (InfoRequest(ctx.GetEngineState(), ctx.GetInputItem()))
                header.Push(ctx);
            else
                Exec(ctx, Body(), ctx.GetOutputItem());
        }

        internal static bool InfoRequest(EngineState state, MIRORELItem input)
        {
            return input.GetAttr("@info") != null || state.Parameters != null && state.Parameters.ContainsKey("@info");
        }

        private void Exec(ContextAccess ctx, List<Node> nodes, MIRORELItem current)
        {
            foreach (Node n in nodes)
            {
                if (n.Tag == null)
                {
                    Stream output = ctx.GetEngineState().Out;
                    if (output != null)
                    {
                        byte[] bytes = Utf8(Substitute(n.Text, ctx, current));
                        output.Write(bytes, 0, bytes.Length);
                    }
                }
                else if (n.Tag == "set")
                {
                    // "_input.name" sets an input of the script, which the calls after it receive.
                    string attr = Substitute((string)n.Attrs["attr"], ctx, current);
                    (attr.StartsWith("_input.") ? ctx.GetInputItem() : current).SetAttr(attr.StartsWith("_input.") ? attr.Substring(7) : attr, Substitute((string)n.Attrs["value"], ctx, current));
                }
                else if (n.Tag == "enum")
                {
                    // Runs the content once per request parameter, with [_attr] and [_value] set.
                    AttributeMap parameters = ctx.GetEngineState().Parameters ?? new AttributeMap();
                    foreach (DictionaryEntry e in new Hashtable(parameters))
                    {
                        current.SetAttr("_attr", (string)e.Key);
                        current.SetAttr("_value", (string)e.Value);
                        Exec(ctx, n.Children, current);
                    }
                    current.ClearAttrs("_attr");
                    current.ClearAttrs("_value");
                }
                else if (n.Tag == "push")
                    Push(ctx, current);
                else if (n.Tag == "if")
                {
                    string value = Substitute((string)n.Attrs["value"], ctx, current);
                    if (n.Attrs["contains"] != null ? value.Contains(Substitute((string)n.Attrs["contains"], ctx, current)) : value == Substitute((string)n.Attrs["equals"], ctx, current))
                        Exec(ctx, n.Children, current);
                }
                else if (n.Tag == "call")
                {
                    MIRORELItem input = ctx.CreateItem();
                    input.CopyFrom(ctx.GetInputItem());
                    foreach (DictionaryEntry e in n.Attrs)
                        if ((string)e.Key != "op")
                            input.SetAttr((string)e.Key, Substitute((string)e.Value, ctx, current));
                    foreach (MIRORELItem item in ctx.GetFeed(Resolve(Substitute((string)n.Attrs["op"], ctx, current), ctx.GetEngineState()), input))
                        if (n.Children.Count == 0)
                            Push(ctx, item);
                        else
                            Exec(ctx, n.Children, item);
                }
                else
                    throw new MIRORELException("mirorel:script", "Unknown element mirorel:" + n.Tag + " in the script '" + name + "'.");
            }
        }

        private static void Push(ContextAccess ctx, MIRORELItem item)
        {
            MIRORELItem output = ctx.GetOutputItem();
            if (item != output)
            {
                output.ClearAttrs("*");
                output.CopyFrom(item);
            }
            ctx.PushItem();
            output.ClearAttrs("*");
        }

        /// <summary>
        /// A relative script name is looked up beside this script, then in the base directory of
        /// the script settings; anything else is left to the engine.
        /// </summary>
        private string Resolve(string feed, EngineState state)
        {
            if (feed.IndexOf('?') >= 0 || !ScriptOperation.IsScript(feed) || Path.IsPathRooted(feed))
                return feed;
            foreach (string folder in new string[] { dir, state.GetScriptSettings().BaseDirectory })
                if (folder != null && File.Exists(Path.Combine(folder, feed)))
                    return Path.Combine(folder, feed);
            return feed;
        }

        /// <summary>
        /// Replaces each [name] by the attribute of the current item, else the input, else the
        /// request parameter, else, for [scope.attr], the attribute of that scope; else by "".
        /// </summary>
        private static string Substitute(string s, ContextAccess ctx, MIRORELItem current)
        {
            if (s == null)
                return null;
            EngineState state = ctx.GetEngineState();
            return Name.Replace(s, m =>
            {
                string key = m.Groups[1].Value;
                string value = current.GetAttr(key) ?? ctx.GetInput(key);
                if (value == null && state.Parameters != null)
                    value = (string)state.Parameters[key];
                int dot = key.IndexOf('.');
                if (value == null && dot > 0 && state.Scopes != null)
                    foreach (MIRORELBasicItem scope in state.Scopes)
                        if (value == null && scope != null && scope.GetName() == key.Substring(0, dot))
                            value = scope.GetAttr(key.Substring(dot + 1));
                return value ?? "";
            });
        }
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
            d.ParseInfo(end < 0 ? text.Substring(start) : text.Substring(start, end - start));
            return d;
        }

        /// <summary>
        /// What the signature's hash is taken over.
        /// </summary>
        public string GetHashSemantic() { return "hash-exact: SHA-256 of the exact script text before the signature"; }

        /// <summary>
        /// Pushes the header as items: first the script (info:type script, info:name its title or
        /// name, info:description, info:methods, info:properties), then one per input (info:type
        /// input) and output or attr (info:type output) with info: plus each attribute given, and
        /// info:description, info:default and info:datatype (from xs:type) filled in.
        /// </summary>
        internal void Push(MIRORELContext ctx)
        {
            OperationDescriptor d = GetOperation() ?? new OperationDescriptor(name);
            MIRORELItem o = ctx.GetOutputItem();
            o.ClearAttrs("*");
            o.SetAttr("info:type", "script");
            o.SetAttr("info:name", string.IsNullOrEmpty(d.Title) ? name : d.Title);
            o.SetAttr("info:description", d.GetDescription());
            if (d.Methods != null)
                o.SetAttr("info:methods", d.Methods);
            if (d.Properties != null)
                o.SetAttr("info:properties", d.Properties);
            ctx.PushItem();
            foreach (StringList list in new StringList[] { d.Inputs, d.Outputs })
                foreach (ParamInfo p in list)
                {
                    o.ClearAttrs("*");
                    foreach (DictionaryEntry e in p.Attrs)
                        o.SetAttr("info:" + e.Key, (string)e.Value);
                    o.SetAttr("info:type", list == d.Inputs ? "input" : "output");
                    o.SetAttr("info:description", p.Description);
                    if (p.DefaultValue != null)
                        o.SetAttr("info:default", p.DefaultValue);
                    if (p.Type != null && o.GetAttr("info:datatype") == null)
                        o.SetAttr("info:datatype", p.Type);
                    ctx.PushItem();
                }
            o.ClearAttrs("*");
        }
    }

    /// <summary>
    /// A script as an operation: its Info() is its header, Exec runs its body.
    /// </summary>
    public class ScriptOperation : MIRORELOperation
    {
        private string path;
        private ScriptLoader script;

        public ScriptOperation(string path, string operation)
        {
            this.path = path;
        }

        internal ScriptOperation(ScriptLoader script)
        {
            this.script = script;
        }

        internal static bool IsScript(string name)
        {
            string ext = Path.GetExtension(name).ToLower();
            return ext == ".mirorel" || ext == ".rsd" || ext == ".rst" || ext == ".rsc";
        }

        private ScriptLoader Script()
        {
            if (script == null)
            {
                script = new ScriptLoader(path);
                script.Parse();
            }
            return script;
        }

        public string Info()
        {
            OperationDescriptor d = Script().Header.GetOperation();
            return d == null ? null : InfoHelper.ToInfoXml(d);
        }

        public void Exec(MIRORELContext ctx) { Script().Exec((ContextAccess)ctx); }
    }
}
