// ConnectorBase is the handler interface under its other name; XmlParseSession is the same reader,
// ElementValue the same attribute.
global using ConnectorBase = MelmeTro.oputils.xmlutils.IXmlContentHandler;
global using XmlParseSession = MelmeTro.oputils.xmlutils.ProfileXmlReader;
global using ElementValue = MelmeTro.oputils.xmlutils.ElementEntry;
global using MelmeTro.oputils.xmlutils;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using MelmeTro.Support;

namespace MelmeTro.oputils.xmlutils
{
    /// <summary>
    /// The events of the XML push reader. Text comes as UTF-8 bytes; whitespace-only text between
    /// elements comes as ignorable whitespace.
    /// </summary>
    public interface IXmlContentHandler
    {
        void FireStartElement(string namespaceUri, string element, string qualifiedName, bool isEmpty);

        void FireEndElement(string namespaceUri, string element, string qualifiedName, bool isEmpty);

        void FireCharacters(byte[] text);

        void FireIgnorableWhitespace(string text);

        void FireSpecialSection(string sectionId, string text);

        void FireComment(string text);

        void FirePI(string text);
    }

    /// <summary>
    /// An attribute: GetName() is its name, GetValue() its value.
    /// </summary>
    public sealed class ElementEntry
    {
        private readonly string name;
        private readonly string value;

        internal ElementEntry(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public string GetName() { return name; }

        public string GetValue() { return value; }
    }

    /// <summary>
    /// An element the reader has read: its attributes, its children and its text, and where it stands
    /// in the source (Reader.GetSource(Start, End) is the element as written, tags included).
    /// </summary>
    public sealed class ParseState
    {
        internal string Name;
        internal TextBuffer Text = new TextBuffer();
        internal List<ParseState> Children = new List<ParseState>();
        public ObjectList Attributes = new ObjectList();
        public ProfileXmlReader Reader;
        public int Start;
        public int End;

        /// <summary>
        /// The number of child elements.
        /// </summary>
        public int GetChildCount() { return Children.Count; }

        /// <summary>
        /// The first child element of that name, or null.
        /// </summary>
        public ParseState GetChild(string name) { return Children.Find(c => c.Name == name); }
    }

    /// <summary>
    /// A push reader over System.Xml: Parse(text) reads a document (it may come in several pieces: the
    /// events are fired once the document is complete) and fires the handler's events; Current is the
    /// element an event is about, and after reading, the element Select(path) selects.
    /// </summary>
    public sealed class ProfileXmlReader
    {
        private readonly IXmlContentHandler handler;
        private bool namespaces;
        private bool buildDom = true;
        private bool done;
        private string source = "";
        private ParseState root;
        public ParseState Current;

        /// <summary>
        /// handler gets the events when it is an IXmlContentHandler; owner is not used.
        /// </summary>
        public ProfileXmlReader(object handler, object owner)
        {
            this.handler = handler as IXmlContentHandler;
        }

        /// <summary>
        /// true: prefixes must be declared and events carry local names and namespace URIs; false
        /// (the default): names as written.
        /// </summary>
        public void SetProcessNamespaces(bool processNamespaces) { namespaces = processNamespaces; }

        /// <summary>
        /// false: child elements are not kept (Select and ParseState.GetChild then find none).
        /// </summary>
        public void SetKeepChildren(bool keepChildren) { buildDom = keepChildren; }

        /// <summary>
        /// The attributes (ElementEntry) of the current element.
        /// </summary>
        public ObjectList GetAttributes() { return Current.Attributes; }

        /// <summary>
        /// The name and the text of the current element.
        /// </summary>
        public string GetName() { return Current.Name; }

        public string GetText() { return Current.Text.ToText(); }

        /// <summary>
        /// The source between two offsets.
        /// </summary>
        public string GetSource(int start, int end) { return source.Substring(start, end - start); }

        /// <summary>
        /// Selects an element: "/root/child/" by names, "[n]" for the n-th child (1-based).
        /// </summary>
        public void Select(string path)
        {
            ParseState current = null;
            foreach (string step in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n = step[0] == '[' ? int.Parse(step.Trim('[', ']')) - 1 : -1;
                current = current == null ? (root != null && root.Name == step ? root : null)
                    : n < 0 ? current.GetChild(step) : n < current.Children.Count ? current.Children[n] : null;
                if (current == null)
                    throw new MIRORELException("xml:path", "No element at " + path);
            }
            Current = current;
        }

        public void Parse(string text)
        {
            if (done)
                return;
            source = (source + text).TrimStart('\uFEFF');
            List<int> lines = new List<int> { 0 };
            for (int i = 0; i < source.Length; i++)
                if (source[i] == '\n' || source[i] == '\r' && (i + 1 == source.Length || source[i + 1] != '\n'))
                    lines.Add(i + 1);
            Func<int, int, int> offset = (line, position) => lines[Math.Max(1, Math.Min(line, lines.Count)) - 1] + position - 1;

            List<Action> events = new List<Action>();
            Stack<ParseState> open = new Stack<ParseState>();
            XmlTextReader reader = new XmlTextReader(new StringReader(source));
            reader.Namespaces = namespaces;
            reader.DtdProcessing = DtdProcessing.Ignore;
            root = null;
            try
            {
                while (reader.Read())
                {
                    ParseState top = open.Count > 0 ? open.Peek() : null;
                    string value = reader.Value;
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            ParseState element = new ParseState { Name = reader.LocalName, Reader = this, Start = offset(reader.LineNumber, reader.LinePosition) - 1 };
                            string uri = reader.NamespaceURI, qname = reader.Name;
                            bool empty = reader.IsEmptyElement;
                            if (top == null)
                                root = element;
                            else if (buildDom)
                                top.Children.Add(element);
                            while (reader.MoveToNextAttribute())
                                element.Attributes.Add(new ElementEntry(reader.LocalName, reader.Value));
                            events.Add(() => { Current = element; handler.FireStartElement(uri, element.Name, qname, empty); });
                            if (empty)
                            {
                                element.End = TagEnd(element.Start);
                                events.Add(() => { Current = element; handler.FireEndElement(uri, element.Name, qname, true); });
                            }
                            else
                                open.Push(element);
                            break;
                        case XmlNodeType.EndElement:
                            ParseState end = open.Pop();
                            string endUri = reader.NamespaceURI, endName = reader.Name;
                            end.End = TagEnd(offset(reader.LineNumber, reader.LinePosition));
                            events.Add(() => { Current = end; handler.FireEndElement(endUri, end.Name, endName, false); });
                            break;
                        case XmlNodeType.Text:
                            top.Text.Append(value);
                            events.Add(() => handler.FireCharacters(Encoding.UTF8.GetBytes(value)));
                            break;
                        case XmlNodeType.CDATA:
                            top.Text.Append(value);
                            events.Add(() => handler.FireSpecialSection("CDATA", value));
                            break;
                        case XmlNodeType.Whitespace:
                        case XmlNodeType.SignificantWhitespace:
                            events.Add(() => handler.FireIgnorableWhitespace(value));
                            break;
                        case XmlNodeType.Comment:
                            events.Add(() => handler.FireComment(value));
                            break;
                        case XmlNodeType.ProcessingInstruction:
                            string pi = reader.Name + " " + value;
                            events.Add(() => handler.FirePI(pi));
                            break;
                    }
                }
            }
            catch (XmlException e)
            {
                // An error at the very end: the rest of the document is still to come.
                if (offset(e.LineNumber, e.LinePosition) >= source.Length - 1)
                    return;
                throw;
            }
            done = true;
            if (handler != null)
                foreach (Action fire in events)
                    fire();
        }

        /// <summary>
        /// The offset just past the '>' that closes the tag at start (quoted '>' skipped).
        /// </summary>
        private int TagEnd(int start)
        {
            char quote = '\0';
            int i = start;
            for (; i < source.Length && (quote != '\0' || source[i] != '>'); i++)
                if (quote == '\0' && (source[i] == '"' || source[i] == '\''))
                    quote = source[i];
                else if (source[i] == quote)
                    quote = '\0';
            return i + 1;
        }
    }
}
