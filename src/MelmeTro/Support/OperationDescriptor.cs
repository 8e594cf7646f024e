using System;
using System.Text.RegularExpressions;

namespace MelmeTro.Support
{
    /// <summary>
    /// An input or output declared in a mirorel:info block.
    /// </summary>
    public class ParamInfo
    {
        public string B = "";
        public string P = "";
        public bool adj;
        public string l;
        public StringList adk = new StringList();
        public string W = "";
        public string Type;
        public string Style;
        public string Group;
        public string Ns;
        internal AttributeMap Attrs;

        public string Name { get { return B; } }

        public bool Required { get { return adj; } }
    }

    /// <summary>
    /// The usage of an operation, formatter or script, read from its mirorel:info block. The dialect
    /// is XML-like but lenient: values may be unquoted (name=feed), and default=/def=,
    /// required=/req=, values=/value= are synonyms.
    /// </summary>
    public class OperationDescriptor
    {
        public const int l = 0, P = 1, B = 2, f = 3;

        private static readonly Regex Tag = new Regex(@"<\s*([\w:]+)((?:\s+[^\s=<>/]+\s*=\s*(?:'[^']*'|""[^""]*""|[^\s'""][^\s>]*?(?=\s|/?>)))*)\s*/?>");
        private static readonly Regex Attr = new Regex(@"([^\s=<>/]+)\s*=\s*(?:'([^']*)'|""([^""]*)""|([^\s>]+))");

        private string name;
        private string desc = "";
        public string aol = "";
        public StringList aog = new StringList();
        public StringList aoh = new StringList();
        private StringList groups = new StringList();
        internal StringList uris = new StringList();
        public string aof = "*";
        public int aor = l;
        public bool aot;
        public string Methods;
        public string Properties;

        private static string Unescape(string s)
        {
            return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        /// <summary>
        /// The attributes of a tag (names in lower case), quoted or not.
        /// </summary>
        internal static AttributeMap Attributes(string tag)
        {
            AttributeMap a = new AttributeMap();
            foreach (Match m in Attr.Matches(tag))
                a[m.Groups[1].Value.ToLower()] = Unescape(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value);
            return a;
        }

        public OperationDescriptor(string name)
        {
            this.name = name;
        }

        public string Pc() { return desc; }

        public StringList PD() { return groups; }

        public StringList GetInputs() { return aog; }

        public StringList GetOutputs() { return aoh; }

        public void Parse(string info) { PB(info); }

        public void PB(string info)
        {
            if (info == null)
                return;
            foreach (Match tag in Tag.Matches(info))
            {
                string element = tag.Groups[1].Value;
                element = element.Substring(element.IndexOf(':') + 1);
                AttributeMap a = Attributes(tag.Groups[2].Value);
                if (element == "info")
                {
                    desc = (string)a["desc"] ?? "";
                    aol = (string)a["title"] ?? "";
                    Methods = (string)a["methods"];
                    Properties = (string)a["properties"];
                }
                else if (element == "ns")
                {
                    groups.Add((string)a["prefix"] ?? "");
                    uris.Add((string)a["name"] ?? "");
                }
                else if (element == "input" || element == "output" || element == "attr")
                {
                    ParamInfo p = new ParamInfo();
                    p.Attrs = a;
                    p.B = (string)a["name"] ?? "";
                    p.P = (string)a["desc"] ?? "";
                    p.adj = MIRORELUtils.GetAsBool((string)(a["required"] ?? a["req"]));
                    p.l = (string)(a["default"] ?? a["def"]);
                    string values = (string)(a["values"] ?? a["value"]);
                    if (values != null)
                        foreach (string v in values.Split(','))
                            p.adk.Add(v.Trim());
                    p.W = (string)a["source"] ?? "";
                    p.Type = (string)a["xs:type"];
                    p.Style = (string)a["style"];
                    p.Group = (string)a["group"];
                    int colon = p.B.IndexOf(':');
                    p.Ns = colon > 0 ? p.B.Substring(0, colon) : null;
                    (element == "input" ? aog : aoh).Add(p);
                }
            }
        }

        /// <summary>
        /// Pushes one item per declared attribute that matches aor (all, inputs, outputs or
        /// namespaces) and the mask aof, through the operation that is running.
        /// </summary>
        public void Px(EngineState state)
        {
            MIRORELContext ctx = state.Current;
            if (aor == l || aor == f)
                for (int i = 0; i < groups.Count; i++)
                    Push(ctx, (string)groups[i], "namespace", (string)uris[i], null, (string)uris[i]);
            if (aor == l || aor == P)
                foreach (ParamInfo p in aog)
                    Push(ctx, p.B, "input", p.P, p, p.Ns);
            if (aor == l || aor == B)
                foreach (ParamInfo p in aoh)
                    Push(ctx, p.B, "output", p.P, p, p.Ns);
        }

        private void Push(MIRORELContext ctx, string name, string type, string description, ParamInfo p, string ns)
        {
            if (!FeedHelper.c(name, aof))
                return;
            MIRORELItem output = ctx.GetOutputItem();
            output.ClearAttrs("*");
            output.SetAttr("name", name);
            output.SetAttr("type", type);
            output.SetAttr("description", description);
            if (ns != null)
                output.SetAttr("ns", ns);
            if (p != null)
            {
                output.SetAttr("source", p.W);
                if (type == "input")
                    output.SetAttr("required", p.adj ? "true" : "false");
                if (p.l != null)
                    output.SetAttr("default", p.l);
                if (p.Group != null)
                    output.SetAttr("group", p.Group);
                foreach (string v in p.adk)
                    output.SetAttr("value#", v);
                if (p.Style != null)
                    output.SetAttr("style", p.Style);
            }
            ctx.PushItem();
        }
    }
}
