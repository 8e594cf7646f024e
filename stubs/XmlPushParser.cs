// Stand-in for the XML push parser whose events Support/Worksheet.cs implements (IEXMLpEvents) and
// whose attribute accessors Support/XmlElement.cs reads; the parser itself is not shipped. Text
// pushed with fZ is parsed at once: each complete tag or text run fires its events before fZ
// returns, and an incomplete one waits for the next chunk. Elements are reported by local name,
// text with its entities decoded, attribute values as written (so they write back unchanged).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace nsoftware.IPWorks
{
    public interface IEXMLpEvents
    {
        void PZ(byte[] text);
        void Ml(string comment);
        void MP(string prefix);
        void Ps(int code, string description);
        void Pc(string entity, string[] value);
        void MM(string whitespace);
        void Mf(string meta);
        void MB(string instruction);
        void PA(string sectionId, string text);
        void n(string ns, string localName, string qName, bool isEmpty);
        void o(string ns, string localName, string qName, bool isEmpty);
        void PY(string prefix, string uri);
    }

    public class EXMLp
    {
        private static readonly Regex AttributePattern = new Regex("([^\\s=/>]+)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)')");
        private readonly IEXMLpEvents events;
        private readonly StringBuilder pending = new StringBuilder();
        private readonly List<string[]> attributes = new List<string[]>();
        private readonly Dictionary<string, string> namespaces = new Dictionary<string, string>();

        public EXMLp(IEXMLpEvents events) { this.events = events; }

        /// <summary>
        /// This stub ignores configuration settings, while the real parser applies them.
        /// </summary>
        public void fe(string config) { }

        public void fY(bool value) { }

        public void fZ(string chunk)
        {
            pending.Append(chunk);
            string text = pending.ToString();
            int pos = 0;
            while (pos < text.Length)
            {
                int end = MelmeTro.Support.XmlPullReader.TokenEnd(text, pos);
                // Malformed markup fires no error event (Ps) in this stub, while the real parser
                // reports it.
                if (end < 0 || (end == text.Length && text[pos] != '<'))
                    break;
                string token = text.Substring(pos, end - pos);
                if (token[0] == '<')
                    Markup(token);
                else
                    events.PZ(Encoding.UTF8.GetBytes(Decode(token)));
                pos = end;
            }
            pending.Remove(0, pos);
        }

        private void Markup(string token)
        {
            if (token.StartsWith("<!--"))
                events.Ml(token.Substring(4, token.Length - 7));
            else if (token.StartsWith("<![CDATA["))
                events.PA("CDATA", token.Substring(9, token.Length - 12));
            else if (token.StartsWith("<?"))
                events.MB(token.Substring(2, token.Length - 4));
            else if (token.StartsWith("<!"))
                events.Mf(token);
            else if (token.StartsWith("</"))
            {
                string qName = token.Substring(2, token.Length - 3).Trim();
                events.n(Namespace(qName), Local(qName), qName, false);
            }
            else
            {
                bool empty = token.EndsWith("/>");
                string body = token.Substring(1, token.Length - (empty ? 3 : 2));
                int space = 0;
                while (space < body.Length && !char.IsWhiteSpace(body[space]))
                    space++;
                string qName = body.Substring(0, space);
                attributes.Clear();
                foreach (Match m in AttributePattern.Matches(body, space))
                {
                    string name = m.Groups[1].Value, value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                    int colon = name.IndexOf(':');
                    attributes.Add(new[] { colon < 0 ? "" : name.Substring(0, colon), Local(name), value, name });
                    if (name == "xmlns" || name.StartsWith("xmlns:"))
                        namespaces[colon < 0 ? "" : Local(name)] = value;
                }
                events.o(Namespace(qName), Local(qName), qName, empty);
                if (empty)
                    events.n(Namespace(qName), Local(qName), qName, true);
            }
        }

        private static string Local(string qName) { return qName.Substring(qName.IndexOf(':') + 1); }

        private string Namespace(string qName)
        {
            int colon = qName.IndexOf(':');
            string uri;
            return namespaces.TryGetValue(colon < 0 ? "" : qName.Substring(0, colon), out uri) ? uri : "";
        }

        private static string Decode(string text)
        {
            if (text.IndexOf('&') < 0)
                return text;
            return Regex.Replace(text, "&(#x[0-9a-fA-F]+|#[0-9]+|lt|gt|amp|quot|apos);", m =>
            {
                string e = m.Groups[1].Value;
                switch (e)
                {
                    case "lt": return "<";
                    case "gt": return ">";
                    case "amp": return "&";
                    case "quot": return "\"";
                    case "apos": return "'";
                }
                return char.ConvertFromUtf32(e[1] == 'x' ? Convert.ToInt32(e.Substring(2), 16) : int.Parse(e.Substring(1)));
            });
        }

        /// <summary>
        /// The current element's attribute by its qualified or local name; "" when absent.
        /// </summary>
        public string fT(string name)
        {
            foreach (string[] a in attributes)
                if (a[3] == name || (a[0] == "" && a[1] == name))
                    return a[2];
            return "";
        }

        public int fV() { return attributes.Count; }

        public string fD(int index) { return attributes[index][0]; }

        public string fR(int index) { return attributes[index][1]; }

        public string fV(int index) { return attributes[index][2]; }
    }
}
