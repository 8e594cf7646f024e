/*
 * Reads feeds into lists of FeedResponse objects: element 0 is the channel and the rest are items.
 * FeedTask loads them once, on first use, from an http(s) URL, a local file or an operation call.
 * EngineState supplies per-URL credentials and the proxy, and keeps the channel last read on each
 * thread. That channel is what FeedWriter later writes at the end of an RSS 2.0 cache file. With a
 * cache path, the items are written to that file, and PushNew then removes the items the old cache
 * already held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using MelmeTro.FeedOps;

namespace MelmeTro.Support
{
    /// <summary>
    /// Credentials and extra headers for the requests to one URL (Scheme 0 basic, 1 digest).
    /// </summary>
    public class AuthSettings
    {
        /// <summary>
        /// Headers holds extra request headers, one "Name: value" per line.
        /// </summary>
        public string User, Password, Url, Headers;
        public int Scheme;
    }

    public partial class EngineState
    {
        internal HttpProxySettings Proxy = new HttpProxySettings();
        /// <summary>
        /// Guarded by its own lock, since requests on several threads may add and look up
        /// credentials at once.
        /// </summary>
        private List<AuthSettings> auths = new List<AuthSettings>();
        /// <summary>
        /// Per thread, so parallel feed reads do not overwrite each other's channel.
        /// </summary>
        private ThreadLocal<FeedResponse> channel = new ThreadLocal<FeedResponse>();

        public void AddAuthorizationForURL(AuthSettings auth)
        {
            lock (auths)
            {
                // At most one entry per URL: a new one replaces any with the same exact string.
                auths.RemoveAll(a => a.Url == auth.Url);
                auths.Add(auth);
            }
        }

        internal AuthSettings FindAuthorization(string url)
        {
            // Exact string match only; a URL differing in case or a trailing slash finds nothing.
            lock (auths)
                return auths.Find(a => a.Url == url);
        }

        /// <summary>
        /// The channel of the feed this thread read last.
        /// </summary>
        public FeedResponse GetChannel() { return channel.Value ?? (channel.Value = new FeedResponse()); }

        internal void SetChannel(FeedResponse value) { channel.Value = value; }

        public FeedResponse CreateResponse() { return new FeedResponse(); }

        /// <summary>
        /// Pushes an item of the feed being read through the operation that runs on this thread.
        /// </summary>
        public void AddFeed(FeedResponse item)
        {
            // The item is copied without clearing, so attributes the output item already holds
            // under other names stay.
            Current.GetOutputItem().CopyFrom(new IItemAttributes(item));
            Current.PushItem();
        }
    }

    /// <summary>
    /// Reads one feed: an http(s) URL, a local RSS 2.0, RSS 1.0 (RDF) or Atom file, or else an
    /// operation call. Response 0 is the channel (with mirorel:ecode and mirorel:emessage when the
    /// feed could not be read), the others are the items. With a cache file the items are also
    /// written to it, and PushNew keeps only the items whose guid (else link) it did not hold.
    /// </summary>
    public class FeedTask
    {
        public const int DefaultCacheMode = 0;
        public const int PushAll = 0;
        public const int PushNew = 1;
        public string CachePath;
        public int CacheMode;
        public int PushMode = PushAll;
        private string url;
        /// <summary>
        /// Set by InitConvertor, which must run before GetCount or FetchFeed, because Load reads
        /// state.Current.
        /// </summary>
        private EngineState state;
        /// <summary>
        /// Null until the first Load; afterwards it holds at least the channel.
        /// </summary>
        private List<FeedResponse> responses;

        public FeedTask(string path, string url)
        {
            this.url = url;
        }

        public void InitConvertor(EngineState state) { this.state = state; }

        /// <summary>
        /// Both accessors load lazily, so the first call does the network or file read.
        /// </summary>
        public int GetCount() { Load(); return responses.Count; }

        public FeedResponse FetchFeed(int index) { Load(); return responses[index]; }

        /// <summary>
        /// True for what the engine reads as a feed rather than runs: a URL or an existing file that is not a script.
        /// </summary>
        internal static bool IsFeed(MIRORELContext ctx, string name)
        {
            return !ScriptOperation.IsScript(name) && (name.Contains("://") || name.StartsWith("file:") || File.Exists(ctx.MapPath(name)));
        }

        private void Load()
        {
            // Loads once, and a failed load is kept too, so later calls do not retry.
            if (responses != null)
                return;
            try
            {
                responses = IsFeed(state.Current, url) ? Parse(Read()) : CallOperation();
                // The channel is stored before UpdateCache, because FeedWriter.WriteEnd reads it
                // back from the thread's state.
                state.SetChannel(responses[0]);
                if (CachePath != null)
                    UpdateCache();
            }
            catch (Exception e)
            {
                // Any failure, from reading, parsing or the cache, leaves one response: a channel
                // holding the error code and message, with no items.
                FeedResponse error = new FeedResponse();
                error.Set("mirorel:ecode", "feed:get");
                error.Set("mirorel:emessage", "Error in retrieving feed " + url + ": " + ErrorFormatter.GetMessage(e));
                responses = new List<FeedResponse> { error };
                state.SetChannel(error);
            }
        }

        private List<FeedResponse> CallOperation()
        {
            ProfileRequest.ItemSink sink = new ProfileRequest.ItemSink();
            MIRORELItem meta = ItemFactory.NewItem();
            // Runs url as an operation with fresh input and channel items. Its meta item becomes
            // response 0 and each pushed item follows in push order.
            state.Current.Call(url, ItemFactory.NewItem(), sink, ItemFactory.NewItem(), meta);
            List<FeedResponse> list = new List<FeedResponse> { ((IItemAttributes)meta).Unwrap() };
            foreach (MIRORELItem item in sink.Items)
                list.Add(((IItemAttributes)item).Unwrap());
            return list;
        }

        private byte[] Read()
        {
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                return File.ReadAllBytes(url.StartsWith("file:") ? new Uri(url).LocalPath : state.Current.MapPath(url));
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // The timeout input is in seconds, so "30" becomes 30000 ms.
            req.Timeout = 1000 * (int)MIRORELUtils.GetAsLong(state.Current.GetInput("timeout"));
            AuthSettings auth = state.FindAuthorization(url);
            // Scheme 1 uses digest credentials bound to this URL. Any other scheme with a user
            // sends a preemptive Basic header of base64 "user:password" in UTF-8.
            if (auth != null && auth.User != null && auth.Scheme == 1)
                req.Credentials = new CredentialCache { { new Uri(url), "Digest", new NetworkCredential(auth.User, auth.Password) } };
            else if (auth != null && auth.User != null)
                req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(auth.User + ":" + auth.Password));
            if (auth != null && auth.Headers != null)
                foreach (string header in auth.Headers.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    req.Headers.Add(header);
            HttpProxySettings proxy = state.Proxy;
            if (!string.IsNullOrEmpty(proxy.server))
            {
                // A missing port defaults to 80; a port that is not a number makes int.Parse
                // throw, which Load turns into the feed error.
                WebProxy webProxy = new WebProxy(proxy.server, string.IsNullOrEmpty(proxy.port) ? 80 : int.Parse(proxy.port));
                if (proxy.user != null)
                    webProxy.Credentials = new NetworkCredential(proxy.user, proxy.password);
                req.Proxy = webProxy;
            }
            else if (!MIRORELUtils.GetAsBool(proxy.auto))
                req.Proxy = null;
            using (WebResponse resp = req.GetResponse())
            using (MemoryStream data = new MemoryStream())
            {
                // The whole response body is buffered in memory before parsing.
                resp.GetResponseStream().CopyTo(data);
                return data.ToArray();
            }
        }

        private static string Key(FeedResponse item)
        {
            // The first of guid, Atom id, RSS link or Atom link href; items with none of these all
            // share the null key.
            return item.Get("rss:guid") ?? item.Get("atom:id") ?? item.Get("rss:link") ?? item.Get("atom:link@href");
        }

        /// <summary>
        /// Writes all the items to the cache file; PushNew then drops those the file held before.
        /// </summary>
        private void UpdateCache()
        {
            List<string> known = new List<string>();
            // The old cache is read before FileMode.Create truncates it below, so the keys must be
            // collected first.
            if (PushMode == PushNew && File.Exists(CachePath))
                foreach (FeedResponse item in Parse(File.ReadAllBytes(CachePath)))
                    known.Add(Key(item));
            FeedWriter writer = new FeedWriter();
            // The stream is set on the writer inside the using, so it is closed once the end is
            // written.
            using (writer.output = new FileStream(CachePath, FileMode.Create))
            {
                writer.WriteStart(state);
                for (int n = 1; n < responses.Count; n++)
                    writer.WriteItem(state, responses[n]);
                writer.WriteEnd(state);
            }
            FeedResponse channel = responses[0];
            // Only items are dropped; the channel stays at index 0 whatever its key.
            responses.RemoveAll(item => item != channel && known.Contains(Key(item)));
        }

        private static List<FeedResponse> Parse(byte[] data)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // DTDs are ignored and no XmlResolver is set, so no external document is fetched while
            // parsing.
            using (XmlReader reader = XmlReader.Create(new MemoryStream(data), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                doc.Load(reader);
            System.Xml.XmlElement root = doc.DocumentElement;
            // An Atom root "feed" is its own channel. RSS 2.0 has a channel child, and RSS 1.0
            // (RDF) has a namespaced channel found by local name.
            System.Xml.XmlElement channel = root.LocalName == "feed" ? root : root["channel"] ?? (System.Xml.XmlElement)root.SelectSingleNode("*[local-name()='channel']");
            if (channel == null)
                throw new MIRORELException("feed:get", "The document is not an RSS or Atom feed.");
            List<FeedResponse> list = new List<FeedResponse> { Attributes(channel) };
            // RSS 2.0 items sit inside the channel, while RSS 1.0 items and Atom entries are
            // children of the root.
            foreach (XmlNode n in (root.LocalName == "rss" ? channel : root).ChildNodes)
                if (n is System.Xml.XmlElement && (n.LocalName == "item" || n.LocalName == "entry"))
                    list.Add(Attributes((System.Xml.XmlElement)n));
            return list;
        }

        /// <summary>
        /// One attribute per child element: prefix:name (rss for RSS, atom for Atom, else the
        /// element's own prefix), its attributes as prefix:name@attr; repeated elements are values #1, #2, ...
        /// </summary>
        private static FeedResponse Attributes(System.Xml.XmlElement parent)
        {
            FeedResponse result = new FeedResponse();
            foreach (XmlNode n in parent.ChildNodes)
            {
                System.Xml.XmlElement e = n as System.Xml.XmlElement;
                // Items, entries and the RDF "items" list are skipped, so the channel does not
                // take in its own items.
                if (e == null || e.LocalName == "item" || e.LocalName == "entry" || e.LocalName == "items")
                    continue;
                string ns = e.NamespaceURI;
                // No namespace or the RSS 1.0 namespace maps to "rss", the Atom namespace to
                // "atom", and other unprefixed namespaces to "x". For example <dc:creator> becomes
                // "dc:creator".
                string name = (ns == "" || ns == "http://purl.org/rss/1.0/" ? "rss" : ns == "http://www.w3.org/2005/Atom" ? "atom" : e.Prefix == "" ? "x" : e.Prefix) + ":" + e.LocalName;
                // A second <category> gets index 2, so its value is "rss:category#2" and a domain
                // attribute goes to "rss:category@domain#2".
                int index = result.Count(name) + 1;
                // XHTML content keeps its markup, while all other content is reduced to text.
                result.Set(name + "#" + index, e.GetAttribute("type") == "xhtml" ? e.InnerXml : e.InnerText);
                foreach (System.Xml.XmlAttribute attribute in e.Attributes)
                    if (attribute.Prefix != "xmlns" && attribute.Name != "xmlns")
                        result.Set(name + "@" + attribute.LocalName + "#" + index, attribute.Value);
            }
            return result;
        }
    }

    /// <summary>
    /// Writes items as an RSS 2.0 document to output: WriteStart starts it, WriteItem adds an item,
    /// WriteEnd adds the channel of the feed read last and ends it. rss:x attributes are plain
    /// elements, others elements of their prefix's namespace; x@a attributes are attributes of
    /// element x.
    /// </summary>
    public class FeedWriter
    {
        /// <summary>
        /// Set by the caller before WriteStart; the writer does not open or close it.
        /// </summary>
        public Stream output;

        public void WriteStart(EngineState state) { Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><rss version=\"2.0\"><channel>"); }

        public void WriteItem(EngineState state, FeedResponse item)
        {
            Write("<item>" + Elements(item) + "</item>");
            // Flushed per item, so items written so far reach the stream even if writing stops
            // partway.
            output.Flush();
        }

        public void WriteEnd(EngineState state) { Write(Elements(state.GetChannel()) + "</channel></rss>"); }

        private void Write(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            output.Write(data, 0, data.Length);
        }

        private static string Elements(FeedResponse item)
        {
            StringBuilder s = new StringBuilder();
            foreach (string attr in item.GetAttrNames("*"))
            {
                int colon = attr.IndexOf(':');
                // Sub-attributes are written with their parent element. Names without a prefix and
                // mirorel: values such as error codes are left out.
                if (attr.IndexOf('@') >= 0 || colon <= 0 || attr.StartsWith("mirorel:"))
                    continue;
                string prefix = XmlConvert.EncodeLocalName(attr.Substring(0, colon)), name = XmlConvert.EncodeLocalName(attr.Substring(colon + 1));
                string element = prefix == "rss" ? name : prefix + ":" + name;
                // Each element declares its own namespace: Atom for "atom", a URI built from the
                // prefix for other prefixes, and none for rss.
                string ns = prefix == "rss" ? "" : " xmlns:" + prefix + "=\"" + (prefix == "atom" ? "http://www.w3.org/2005/Atom" : "http://www.feedengine.example/ns?" + prefix) + "\"";
                ObjectList values = item.GetValues(attr, false);
                for (int valueIndex = 0; valueIndex < values.Count; valueIndex++)
                {
                    s.Append("<" + element + ns);
                    // Only sub-attributes that have a value at this index go on this element,
                    // matching the #n numbering Attributes used when reading.
                    foreach (string subAttr in item.GetAttrNames(attr + "@*"))
                        if (item.Get(subAttr + "#" + (valueIndex + 1)) != null)
                            s.Append(" " + XmlConvert.EncodeLocalName(subAttr.Substring(attr.Length + 1)) + "=\"" + FeedHelper.EscapeXml(item.Get(subAttr + "#" + (valueIndex + 1))) + "\"");
                    s.Append(">" + FeedHelper.EscapeXml((string)values[valueIndex]) + "</" + element + ">");
                }
            }
            return s.ToString();
        }
    }

    /// <summary>
    /// The engine's file service: local files, and http(s) paths through HttpFileService.
    /// </summary>
    internal sealed class LocalFileService : MIRORELFileService
    {
        private HttpFileService http = new HttpFileService();

        private static bool IsHttp(string name) { return name.StartsWith("http://") || name.StartsWith("https://"); }

        public Stream Open(string fileName, string mode, bool safe)
        {
            if (IsHttp(fileName))
                return http.Open(fileName, mode, safe);
            // A mode with 'w' or '+' opens for writing, with '+' appending and 'w' alone
            // truncating. Any other mode opens a shared read stream.
            return mode.IndexOf('w') >= 0 || mode.IndexOf('+') >= 0 ? (Stream)new SafeFileStream(fileName, mode.IndexOf('+') >= 0) : new FileReadStream(fileName);
        }

        /// <summary>
        /// Appending "w" makes Open pick the write branch for any mode.
        /// </summary>
        public Stream OpenWrite(string fileName, string mode, bool safe) { return Open(fileName, mode + "w", safe); }

        public void Move(string from, string to) { File.Move(from, to); }

        public void Delete(string fileName) { File.Delete(fileName); }

        public void CreateDir(string dir) { Directory.CreateDirectory(dir); }

        public string GetFileName(string fullPath) { return IsHttp(fullPath) ? http.GetFileName(fullPath) : Path.GetFileName(fullPath); }

        /// <summary>
        /// Milliseconds since the Unix epoch, taken from the UTC last-write time.
        /// </summary>
        public long GetLastModified(string fileName) { return new DateTimeOffset(File.GetLastWriteTimeUtc(fileName)).ToUnixTimeMilliseconds(); }
    }
}
