/*
 * Tests the engine's feed operations against small RSS, Atom and RDF files and a loopback HTTP
 * server. The static constructor writes the files under EngineTests.Root and starts the server
 * before any test in the class runs. Most tests pass an operation name and either query-string or
 * '|'-separated parameters to EngineTests.Run, then compare attributes of the returned items. The
 * server's /store path keeps the last posted body in a static field, so the file-service test
 * relies on posting before reading.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MelmeTro.Support;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// xUnit does not run tests that share a collection name in parallel with each other, so
    /// classes in "ItemFormat" run one after another.
    /// </summary>
    [Collection("ItemFormat")]
    public class FeedTests
    {
        /// <summary>
        /// Every test reads files from this one directory, and some tests write new ones into it.
        /// </summary>
        static readonly string Dir = Path.Combine(EngineTests.Root, "feeds");
        /// <summary>
        /// A and D both have an item with guid 1, so joining or merging them on rss:guid pairs
        /// Banana with One.
        /// </summary>
        static readonly string A = Path.Combine(Dir, "a.rss"), D = Path.Combine(Dir, "d.rss");
        /// <summary>
        /// Assigned once in the static constructor as a loopback URL ending in '/', which
        /// HttpListener requires of a prefix.
        /// </summary>
        static readonly string Url;
        /// <summary>
        /// Set only by a POST to /store and read by a later GET, so its value carries over between
        /// requests.
        /// </summary>
        static byte[] stored;

        /// <summary>
        /// The titles differ in letter case so sort order can show whether case is ignored.
        /// Categories are 5, 10 and 7, so string and numeric comparison give different orders. Only
        /// Banana has dc:creator and only apple has an enclosure.
        /// </summary>
        const string FeedA = "<rss version='2.0' xmlns:dc='http://purl.org/dc/elements/1.1/'><channel><title>A</title>" +
            "<item><title>Banana</title><guid>1</guid><category>5</category><dc:creator>x</dc:creator></item>" +
            "<item><title>apple</title><guid>2</guid><category>10</category><enclosure url='http://e.example/e.mp3'/></item>" +
            "<item><title>Cherry pie</title><guid>3</guid><category>7</category></item></channel></rss>";

        static FeedTests()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(A, FeedA);
            // Besides guid 1, D adds guid 4 with category 100 and creator y, which is above every
            // category in A.
            File.WriteAllText(D, "<rss version='2.0' xmlns:dc='http://purl.org/dc/elements/1.1/'><channel><title>D</title><item><title>One</title><guid>1</guid><category>7</category></item>" +
                "<item><title>Four</title><guid>4</guid><category>100</category><dc:creator>y</dc:creator></item></channel></rss>");
            // Atom uses a default namespace, and its link is an href attribute rather than element
            // text.
            File.WriteAllText(Path.Combine(Dir, "b.atom"), "<feed xmlns='http://www.w3.org/2005/Atom'><title>B</title><entry><title>Atom one</title>" +
                "<link href='http://b.example/1'/><id>b1</id></entry></feed>");
            // In RSS 1.0 (RDF), items are siblings of channel rather than children of it.
            File.WriteAllText(Path.Combine(Dir, "c.rdf"), "<rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#' xmlns='http://purl.org/rss/1.0/'>" +
                "<channel><title>C</title></channel><item><title>Rdf one</title><link>http://c.example/1</link></item></rdf:RDF>");
            // Port 0 asks the OS for a free port; stopping the probe releases it so HttpListener
            // can bind the same number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive, and it handles one request
            // at a time, in arrival order.
            new Thread(() => { while (true) Serve(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        // /feed serves feed A to basic auth u:p with header X-Test: 1; /store keeps a POST body and serves it to GET.
        static void Serve(HttpListenerContext c)
        {
            // Every other path answers with feed A, including the 401 case.
            byte[] body = Encoding.UTF8.GetBytes(FeedA);
            if (c.Request.Url.AbsolutePath == "/store" && c.Request.HttpMethod == "POST")
            {
                MemoryStream m = new MemoryStream();
                c.Request.InputStream.CopyTo(m);
                body = stored = m.ToArray();
            }
            else if (c.Request.Url.AbsolutePath == "/store")
                body = stored;
            else if (c.Request.Headers["Authorization"] != "Basic dTpw" || c.Request.Headers["X-Test"] != "1")
                c.Response.StatusCode = 401;
            // The body is written even with status 401, so a client has to detect the failure from
            // the status code.
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        static string[] Titles(string call, string input = null)
        {
            // GetAttr returns null for an item that lacks the attribute.
            return EngineTests.Run(call, input).Select(i => i.GetAttr("rss:title")).ToArray();
        }

        [Theory]
        [InlineData("a.rss", "A", "Banana")]
        [InlineData("b.atom", "B", "Atom one")]
        [InlineData("c.rdf", "C", "Rdf one")]
        public void GetReadsLocalRssAtomAndRdfFeeds(string file, string channel, string first)
        {
            // Calling the engine directly exposes two outputs: meta receives the channel-level
            // attributes and sink receives the items.
            ProfileRequest engine = new ProfileRequest(EngineTests.Root, null);
            MIRORELItem meta = engine.CreateItem();
            ProfileRequest.ItemSink sink = new ProfileRequest.ItemSink();
            engine.GetContext().Call(Path.Combine(Dir, file), null, sink, meta);
            // Atom attributes use the atom: prefix, while RSS and RDF both use rss:, hence the
            // fallback.
            Assert.Equal(channel, meta.GetAttr("rss:title") ?? meta.GetAttr("atom:title"));
            Assert.Equal(first, sink.Items[0].GetAttr("rss:title") ?? sink.Items[0].GetAttr("atom:title"));
            // An attribute of an element is stored as element@attribute, as in rss:enclosure@url.
            if (file == "a.rss")
                Assert.Equal(new[] { "x", null, "http://e.example/e.mp3" }, new[] { sink.Items[0].GetAttr("dc:creator"), sink.Items[1].GetAttr("dc:creator"), sink.Items[1].GetAttr("rss:enclosure@url") });
            else if (file == "b.atom")
                Assert.Equal("http://b.example/1", sink.Items[0].GetAttr("atom:link@href"));
        }

        [Fact]
        public void GetReadsAnHttpFeedWithCredentialsAndHeaders()
        {
            // Parameters are '|'-separated here, and the header value is passed as a "Name: value"
            // line.
            Assert.Equal(new[] { "Banana", "apple", "Cherry pie" }, Titles("feedGet", "feed=" + Url + "feed|user=u|password=p|http_headers=X-Test: 1"));
            // Without credentials or the header the server answers 401, and the message carries
            // the status text.
            MIRORELException e = Assert.Throws<MIRORELException>(() => EngineTests.Run("feedGet?feed=" + Url + "feed"));
            Assert.Contains("(401) Unauthorized", e.GetMessage());
        }

        [Fact]
        public void GetPushesOnlyNewItemsAgainstTheCacheFile()
        {
            string cache = Path.Combine(Dir, "cache.rss"), feed = Path.Combine(Dir, "grow.rss");
            // Deleting the cache makes the first run treat every item as new.
            File.Delete(cache);
            File.WriteAllText(feed, "<rss><channel><item><title>Old</title><guid>1</guid></item></channel></rss>");
            Assert.Equal(new[] { "Old" }, Titles("feedGet?push=new&feed=" + feed + "&cachefile=" + cache));
            // New has a link and no guid, and Old keeps guid 1, so the second run pushes only New.
            File.WriteAllText(feed, "<rss><channel><item><title>New</title><link>l</link></item><item><title>Old</title><guid>1</guid></item></channel></rss>");
            Assert.Equal(new[] { "New" }, Titles("feedGet?push=new&feed=" + feed + "&cachefile=" + cache));
            // push=new without a cachefile is rejected.
            Assert.Contains("specify a cache-file", Assert.Throws<MIRORELException>(() => EngineTests.Run("feedGet?push=new&feed=" + feed)).GetMessage());
        }

        [Fact]
        public void NolocalRefusesALocalFeed()
        {
            // nolocal=true rejects a file-system path as the feed.
            Assert.Contains("is local", Assert.Throws<MIRORELException>(() => EngineTests.Run("feedRange?nolocal=true&feed=" + A)).GetMessage());
        }

        /// <summary>
        /// Category values are compared as numbers: with "&gt;", apple (10) beats One (7) but not
        /// Four (100), Banana 5 and Cherry 7 beat neither. With dc:creator, apple and Cherry pie
        /// pair with One because all three lack the attribute. Detail titles appear as
        /// rss:title_detail, and an unmatched left outer row has none.
        /// </summary>
        [Theory]
        [InlineData("Inner Join", "=", "rss:guid", "Banana/One")]
        [InlineData("Left Outer Join", "=", "rss:guid", "Banana/One,apple/,Cherry pie/")]
        [InlineData("Inner Join", ">", "rss:category", "apple/One")]
        [InlineData("Inner Join", "<=", "rss:category", "Banana/One,Banana/Four,apple/Four,Cherry pie/One,Cherry pie/Four")]
        [InlineData("Inner Join", "=", "dc:creator", "apple/One,Cherry pie/One")]
        public void JoinMatchesMasterAndDetailItems(string type, string op, string attr, string expected)
        {
            MIRORELItem[] items = EngineTests.Run("feedJoin", "master=" + A + "|detail=" + D + "|jointype=" + type + "|conditionop=" + op + "|master:attr=" + attr + "|detail:attr=" + attr);
            Assert.Equal(expected, string.Join(",", items.Select(i => i.GetAttr("rss:title") + "/" + i.GetAttr("rss:title_detail"))));
        }

        [Fact]
        public void JoinKeepsTheMasterValueWhereAnEarlierRowsMasterLackedTheAttribute()
        {
            // Cross join puts the D rows first; the first Four row pairs with Banana, while the
            // earlier One rows have no dc:creator.
            MIRORELItem four = EngineTests.Run("feedJoin", "master=" + D + "|detail=" + A + "|jointype=Cross Join").First(i => i.GetAttr("rss:title") == "Four");
            Assert.Equal(new[] { "y", "x" }, new[] { four.GetAttr("dc:creator"), four.GetAttr("dc:creator_detail") });
        }

        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void UnionKeepsOneItemPerGuidWithItsSources(string parallel)
        {
            MIRORELItem[] items = EngineTests.Run("feedUnion?parallel=" + parallel + "&feed#1=" + A + "&feed#2=" + D);
            // Guid 1 from both feeds merges into one item, leaving four guids.
            Assert.Equal("1,2,3,4", string.Join(",", items.Select(i => i.GetAttr("rss:guid")).OrderBy(g => g)));
            MIRORELItem one = items.Single(i => i.GetAttr("rss:guid") == "1");
            // The merged item takes its title from the first feed; feed:source and feed:title hold
            // one value per source, in feed order.
            Assert.Equal(new[] { "2", "Banana", A, D, "A", "D" }, new[] { one.GetAttr("feed:count"), one.GetAttr("rss:title"), one.GetAttr("feed:source", 0), one.GetAttr("feed:source", 1), one.GetAttr("feed:title", 0), one.GetAttr("feed:title", 1) });
            // No item has rss:link, so when merging by that attribute nothing merges and all 3 + 2
            // items remain.
            Assert.Equal(5, EngineTests.Run("feedUnion?filter=rss:link&parallel=" + parallel + "&feed#1=" + A + "&feed#2=" + D).Length);
        }

        /// <summary>
        /// Query words match if any is present: Cherry pie matches two words and apple one, and
        /// they come back in a different order from the feed. "+" requires a word and "-" excludes
        /// one, so Banana contains "an" but is dropped. REGEX is case-sensitive, so lowercase apple
        /// misses ^[AB]. feedFilter returns the items search would drop, and a leading space in the
        /// query changes nothing.
        /// </summary>
        [Theory]
        [InlineData("feedSearch", "pie apple cherry", "CASE-INSENSITIVE", "Cherry pie,apple")]
        [InlineData("feedSearch", "+an -banana", "CASE-INSENSITIVE", "")]
        [InlineData("feedSearch", "^[AB]", "REGEX", "Banana")]
        [InlineData("feedSearch", "Ch*e", "GLOB", "Cherry pie")]
        [InlineData("feedFilter", "apple", "CASE-INSENSITIVE", "Banana,Cherry pie")]
        [InlineData("feedFilter", " apple", "CASE-INSENSITIVE", "Banana,Cherry pie")]
        public void SearchAndFilterMatchTheQuery(string op, string query, string scheme, string expected)
        {
            Assert.Equal(expected, string.Join(",", Titles(op, "feed=" + A + "|attrs=rss:title rss:category|query=" + query + "|scheme=" + scheme)));
        }

        [Fact]
        public void RangeSortAndRandomReorderTheItems()
        {
            // first is a zero-based start index, so 1 skips Banana.
            Assert.Equal(new[] { "apple", "Cherry pie" }, Titles("feedRange?first=1&feed=" + A));
            // "-" sorts descending and numeric compares 10 > 7 > 5; as strings "10" would sort
            // below "7".
            Assert.Equal(new[] { "apple", "Cherry pie", "Banana" }, Titles("feedSort?sort=-rss:category&type=numeric&feed=" + A));
            // With no sort key the result is title order ignoring case; ordinal order would put
            // apple last.
            Assert.Equal(new[] { "apple", "Banana", "Cherry pie" }, Titles("feedSort?feed=" + A));
            // Only the set of titles is checked, because the order is random.
            Assert.Equal(new[] { "Banana", "Cherry pie", "apple" }, Titles("feedRandom?feed=" + A).OrderBy(t => t, StringComparer.Ordinal));
        }

        [Fact]
        public void SaveWritesAnRssFileThatReadsBack()
        {
            string file = Path.Combine(Dir, "saved.rss");
            MIRORELItem result = EngineTests.Run("feedSave?maxitems=2&feed=" + A + "&file=" + file).Single();
            // size is the byte length of the written file.
            Assert.Equal(new[] { "2", "" + new FileInfo(file).Length }, new[] { result.GetAttr("items"), result.GetAttr("size") });
            MIRORELItem[] items = EngineTests.Run("feedGet?feed=" + file);
            // Reading the file back shows that dc:creator and the enclosure URL survive saving.
            Assert.Equal(new[] { "Banana", "apple", "x", "http://e.example/e.mp3" }, new[] { items[0].GetAttr("rss:title"), items[1].GetAttr("rss:title"), items[0].GetAttr("dc:creator"), items[1].GetAttr("rss:enclosure@url") });
        }

        [Fact]
        public void SqlQueriesAFeedAsATable()
        {
            // Brackets quote the colon-named columns, and CAST makes "10" > 5 numeric so Banana
            // (5) drops out. ORDER BY 1 sorts on t and puts "Cherry pie" before "apple", because
            // uppercase C sorts before lowercase a.
            MIRORELItem[] rows = EngineTests.Run("feedSql", "feed#1=" + A + "|feedalias#1=a|sql=SELECT [rss:title] AS t, [rss:category] FROM a WHERE CAST([rss:category] AS INTEGER) > 5 ORDER BY 1");
            Assert.Equal("Cherry pie:7,apple:10", string.Join(",", rows.Select(r => r.GetAttr("t") + ":" + r.GetAttr("rss:category"))));
            // Columns follow the SELECT list and keep their aliases.
            Assert.Equal(new[] { "t", "rss:category" }, rows[0].ListAttrs());
            // Without a feedalias, the table is named after the file, here "items".
            File.WriteAllText(Path.Combine(Dir, "items.mirorel"), "<mirorel:set attr=x value=1/><mirorel:push/>");
            Assert.Equal("1", EngineTests.Run("feedSql", "feed#1=" + Path.Combine(Dir, "items.mirorel") + "|sql=SELECT x FROM items").Single().GetAttr("x"));
        }

        [Fact]
        public void FileServiceWritesAndReadsHttpPaths()
        {
            // The file service is reached through the engine state behind the context.
            var fs = (MIRORELFileService)((ContextAccess)new ProfileRequest(EngineTests.Root, null).GetContext()).GetEngineState().GetService(ServiceNames.FileService);
            // Each stream posts on dispose, and the server keeps only the latest POST, so the read
            // returns the third write, {1, 2, 3}.
            for (byte i = 1; i <= 3; i++)
                using (Stream s = fs.OpenWrite(Url + "store", "", true))
                    s.Write(new byte[] { 1, 2, i }, 0, 3);
            MemoryStream read = new MemoryStream();
            using (Stream s = fs.Open(Url + "store", "r", true))
                s.CopyTo(read);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.ToArray());
        }
    }
}
