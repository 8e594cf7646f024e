/*
 * Reads a mirorel:info block with two regular expressions: Tag finds each opening or self-closing
 * element, and Attr splits its attribute text into a map with lower-cased names and unescaped
 * values. ParseInfo sorts the elements by their name without prefix: info sets the description,
 * title, methods and properties; ns adds a prefix and a URI to two parallel lists; input, output
 * and attr each become a ParamInfo. PushAttributes then walks namespaces, inputs and outputs,
 * filtered by ListType and Mask, pushing one output item per entry through the current context.
 * Nothing is pushed unless ParseInfo has filled these lists first.
 */
using System;
using System.Text.RegularExpressions;

namespace MelmeTro.Support
{
    /// <summary>
    /// An input or output declared in a mirorel:info block.
    /// </summary>
    public class ParamInfo
    {
        public string ParamName = "";
        public string Description = "";
        public bool IsRequired;
        public string DefaultValue;
        public StringList Values = new StringList();
        public string Source = "";
        public string Type;
        public string Style;
        public string Group;
        /// <summary>
        /// The part of ParamName before its first colon, or null when it has no colon or starts
        /// with one; set while parsing.
        /// </summary>
        public string Ns;
        /// <summary>
        /// Every attribute of the element as parsed, including ones that have no field here.
        /// </summary>
        internal AttributeMap Attrs;

        public string Name { get { return ParamName; } }

        public bool Required { get { return IsRequired; } }
    }

    /// <summary>
    /// The usage of an operation, formatter or script, read from its mirorel:info block. The dialect
    /// is XML-like but lenient: values may be unquoted (name=feed), and default=/def=,
    /// required=/req=, values=/value= are synonyms.
    /// </summary>
    public class OperationDescriptor
    {
        public const int ListAll = 0, ListInputs = 1, ListOutputs = 2, ListNamespaces = 3;

        /// <summary>
        /// Group 1 is the element name, with an optional prefix, and group 2 is the attribute text;
        /// closing tags never match because '/' is not in [\w:]. An unquoted value ends at
        /// whitespace or just before &gt; or /&gt;.
        /// </summary>
        private static readonly Regex Tag = new Regex(@"<\s*([\w:]+)((?:\s+[^\s=<>/]+\s*=\s*(?:'[^']*'|""[^""]*""|[^\s'""][^\s>]*?(?=\s|/?>)))*)\s*/?>");
        /// <summary>
        /// Group 2 holds a single-quoted value, group 3 a double-quoted one and group 4 an unquoted
        /// one.
        /// </summary>
        private static readonly Regex Attr = new Regex(@"([^\s=<>/]+)\s*=\s*(?:'([^']*)'|""([^""]*)""|([^\s>]+))");

        private string name;
        private string desc = "";
        public string Title = "";
        public StringList Inputs = new StringList();
        public StringList Outputs = new StringList();
        private StringList groups = new StringList();
        internal StringList uris = new StringList();
        public string Mask = "*";
        public int ListType = ListAll;
        public bool HasNoInfo;
        public string Methods;
        public string Properties;

        private static string Unescape(string s)
        {
            // &amp; is replaced last, so "&amp;lt;" becomes "&lt;" and not "<".
            return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        /// <summary>
        /// The attributes of a tag (names in lower case), quoted or not.
        /// </summary>
        internal static AttributeMap Attributes(string tag)
        {
            AttributeMap a = new AttributeMap();
            // A repeated name, in any case, overwrites the earlier value, so name='a' NAME='b'
            // keeps "b".
            foreach (Match m in Attr.Matches(tag))
                a[m.Groups[1].Value.ToLower()] = Unescape(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value);
            return a;
        }

        public OperationDescriptor(string name)
        {
            this.name = name;
        }

        public string GetDescription() { return desc; }

        public StringList GetGroups() { return groups; }

        public StringList GetInputs() { return Inputs; }

        public StringList GetOutputs() { return Outputs; }

        public void Parse(string info) { ParseInfo(info); }

        public void ParseInfo(string info)
        {
            if (info == null)
                return;
            foreach (Match tag in Tag.Matches(info))
            {
                string element = tag.Groups[1].Value;
                // IndexOf returns -1 when there is no colon, so Substring(0) keeps the whole name;
                // "mirorel:input" becomes "input".
                element = element.Substring(element.IndexOf(':') + 1);
                AttributeMap a = Attributes(tag.Groups[2].Value);
                if (element == "info")
                {
                    // A later info element overwrites these four values.
                    desc = (string)a["desc"] ?? "";
                    Title = (string)a["title"] ?? "";
                    Methods = (string)a["methods"];
                    Properties = (string)a["properties"];
                }
                else if (element == "ns")
                {
                    // groups and uris must stay the same length and in the same order, because
                    // PushAttributes pairs them by index.
                    groups.Add((string)a["prefix"] ?? "");
                    uris.Add((string)a["name"] ?? "");
                }
                else if (element == "input" || element == "output" || element == "attr")
                {
                    ParamInfo p = new ParamInfo();
                    p.Attrs = a;
                    p.ParamName = (string)a["name"] ?? "";
                    p.Description = (string)a["desc"] ?? "";
                    // req is used only when required is absent.
                    p.IsRequired = MIRORELUtils.GetAsBool((string)(a["required"] ?? a["req"]));
                    p.DefaultValue = (string)(a["default"] ?? a["def"]);
                    // values='a, b' gives "a" and "b", each trimmed.
                    string values = (string)(a["values"] ?? a["value"]);
                    if (values != null)
                        foreach (string v in values.Split(','))
                            p.Values.Add(v.Trim());
                    p.Source = (string)a["source"] ?? "";
                    p.Type = (string)a["xs:type"];
                    p.Style = (string)a["style"];
                    p.Group = (string)a["group"];
                    int colon = p.ParamName.IndexOf(':');
                    // "xs:type" gives Ns "xs", while ":x" (colon at 0) and "feed" give null.
                    p.Ns = colon > 0 ? p.ParamName.Substring(0, colon) : null;
                    (element == "input" ? Inputs : Outputs).Add(p);
                }
            }
        }

        /// <summary>
        /// Pushes one item per declared attribute that matches ListType (all, inputs, outputs
        /// or namespaces) and the Mask, through the operation that is running.
        /// </summary>
        public void PushAttributes(EngineState state)
        {
            MIRORELContext ctx = state.Current;
            // A namespace entry uses its URI both as the description and as the ns attribute.
            if (ListType == ListAll || ListType == ListNamespaces)
                for (int i = 0; i < groups.Count; i++)
                    Push(ctx, (string)groups[i], "namespace", (string)uris[i], null, (string)uris[i]);
            if (ListType == ListAll || ListType == ListInputs)
                foreach (ParamInfo p in Inputs)
                    Push(ctx, p.ParamName, "input", p.Description, p, p.Ns);
            if (ListType == ListAll || ListType == ListOutputs)
                foreach (ParamInfo p in Outputs)
                    Push(ctx, p.ParamName, "output", p.Description, p, p.Ns);
        }

        private void Push(MIRORELContext ctx, string name, string type, string description, ParamInfo p, string ns)
        {
            // An entry whose name fails the Mask is skipped before the output item is touched.
            if (!FeedHelper.MatchesMask(name, Mask))
                return;
            MIRORELItem output = ctx.GetOutputItem();
            // Clearing every attribute first keeps values from the previous push out of this item.
            output.ClearAttrs("*");
            output.SetAttr("name", name);
            output.SetAttr("type", type);
            output.SetAttr("description", description);
            if (ns != null)
                output.SetAttr("ns", ns);
            if (p != null)
            {
                output.SetAttr("source", p.Source);
                if (type == "input")
                    output.SetAttr("required", p.IsRequired ? "true" : "false");
                if (p.DefaultValue != null)
                    output.SetAttr("default", p.DefaultValue);
                if (p.Group != null)
                    output.SetAttr("group", p.Group);
                // Each listed value is set under value#, once per value.
                foreach (string v in p.Values)
                    output.SetAttr("value#", v);
                if (p.Style != null)
                    output.SetAttr("style", p.Style);
            }
            // One item is pushed per entry that passed the Mask.
            ctx.PushItem();
        }
    }
}
