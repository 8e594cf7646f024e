using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelmeTro.Support;
using Xunit;

namespace MelmeTro.Tests
{
    // replaced by the engine's context once it lands
    internal sealed class FormatContext : MIRORELContext
    {
        public MIRORELItem Input = ItemFactory.NewItem(), Output = ItemFactory.NewItem();
        public List<MIRORELItem> Pushed = new List<MIRORELItem>();

        public FormatContext(string pairs)
        {
            foreach (string pair in pairs.Split('|'))
                Input.SetAttr(pair.Substring(0, pair.IndexOf('=')), pair.Substring(pair.IndexOf('=') + 1));
        }

        public string GetInput(string name) { return Input.GetAttr(name); }
        public int GetInputCount(string name) { return Input.GetAttrCount(name); }
        public void SetOutput(string name, string value) { Output.SetAttr(name, value); }
        public void PushItem() { Pushed.Add(ItemFactory.CloneItem(Output)); }
        public void PushItem(string title, string description) { PushItem(); }
        public MIRORELItem GetInputItem() { return Input; }
        public MIRORELItem GetOutputItem() { return Output; }
        public MIRORELItem CreateItem() { return ItemFactory.NewItem(); }
        public string GetInput(string name, int index) { throw new NotImplementedException(); }
        public void SetOutput(string name, string value, int index) { throw new NotImplementedException(); }
        public MIRORELItem GetMetaItem() { throw new NotImplementedException(); }
        public string MapPath(string path) { throw new NotImplementedException(); }
        public void Call(string feed, MIRORELItem input, MIRORELCallback callback) { throw new NotImplementedException(); }
        public void Call(string feed, MIRORELItem input, MIRORELCallback callback, MIRORELItem meta) { throw new NotImplementedException(); }
        public void Call(string feed, MIRORELItem input, MIRORELCallback callback, MIRORELItem output, MIRORELItem meta) { throw new NotImplementedException(); }
        public MIRORELItem[] GetFeed(string feed, MIRORELItem input) { throw new NotImplementedException(); }
    }

    public class ItemFormatTests
    {
        private static List<MIRORELItem> Read(string format, string text)
        {
            FormatContext ctx = new FormatContext("format=" + format);
            using (StreamReader reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text))))
                ItemFormat.CreateFormat(ctx).ReadFrom(reader);
            return ctx.Pushed;
        }

        [Theory]
        [InlineData("xml", "prefix=rss|rss:title=A <b> & c|rss:category#=x|rss:category#=y|other=z",
            "<mirorel:item><rss:title>A &lt;b&gt; &amp; c</rss:title><rss:category>x</rss:category>", "rss:title=A <b> & c|rss:category#2=y")]
        [InlineData("RSS", "prefix=rss|rss:title=T|rss:description=D|rss:link=L",
            "<item><title>T</title><description>D</description><link>L</link></item>", "title=T|description=D|link=L")]
        [InlineData("ATOM", "prefix=atom|atom:title=T|atom:content=C|atom:link@href=http://h/?a=1&b=2",
            "<entry><title>T</title><content>C</content><category></category><link href=\"http://h/?a=1&amp;b=2\" >", "title=T|content=C|link_href=http://h/?a=1&b=2")]
        [InlineData("JSON", "prefix=x|x:name=a \"q\" <b>\n|x:tags#=p|x:tags#=q",
            "{\"x:name\":\"a \\\"q\\\" \\u003cb\\u003e\\n\",\"x:tags#1\":\"p\",\"x:tags#2\":\"q\"}", "x:name=a \"q\" <b>\n|x:tags#2=q")]
        [InlineData("VCARD", "fn=Ann Lee|tel=tel:+1-555-0100|params:tel_type=work|email#=a@x|email#=b@x|hobby=chess",
            "BEGIN:VCARD\r\nFN:Ann Lee\r\nTEL;TYPE=work:tel:+1-555-0100\r\n", "fn=Ann Lee|tel=+1-555-0100|tel_TYPE=work|email#2=b@x|X-CUSTOM-HOBBY=chess")]
        public void WritesAnItemAndReadsItBack(string format, string input, string written, string expected)
        {
            MemoryStream file = new MemoryStream();
            StreamWriter writer = new StreamWriter(file, new UTF8Encoding(false));
            ItemFormat.CreateFormat(new FormatContext("format=" + format + "|" + input)).WriteTo(writer);
            writer.Flush();
            string text = Encoding.UTF8.GetString(file.ToArray());
            Assert.StartsWith(written, text);

            List<MIRORELItem> items = Read(format, text);
            Assert.Single(items);
            foreach (string pair in expected.Split('|'))
                Assert.Equal(pair.Substring(pair.IndexOf('=') + 1), items[0].GetAttr(pair.Substring(0, pair.IndexOf('='))));
        }

        [Theory]
        [InlineData("JSON", "[{\"n\": 5, \"s\": \"x\\/y\"}, {\"n\": true}]", "n=5|s=x/y;n=true|s")]
        [InlineData("XML", "<?xml version='1.0'?>\r\n<mirorel:item>\r\n  <title lang='en'>T</title>\r\n  <title>U</title>\r\n</mirorel:item>\r\n", "title_lang=en|title=T|title#2=U")]
        public void ReadsFilesWrittenElsewhere(string format, string text, string expected)
        {
            List<MIRORELItem> items = Read(format, text);
            string[] perItem = expected.Split(';');
            Assert.Equal(perItem.Length, items.Count);
            for (int i = 0; i < perItem.Length; i++)
                foreach (string pair in perItem[i].Split('|'))
                    Assert.Equal(pair.IndexOf('=') < 0 ? null : pair.Substring(pair.IndexOf('=') + 1), items[i].GetAttr(pair.Split('=')[0]));
        }

        [Theory]
        [InlineData("CSV", "")]
        [InlineData("JSON", "{\"a\":\"b\"")]
        [InlineData("JSON", "{\"a\" \"b\"}")]
        [InlineData("XML", "<item><a>x</b></item>")]
        public void RejectsUnsupportedFormatsAndMalformedFiles(string format, string text)
        {
            Assert.ThrowsAny<Exception>(() => Read(format, text));
        }

        [Theory]
        [InlineData("a <b>bold</b> &amp; c", "a bold & c")]
        [InlineData("x < y & z", "x < y & z")]
        [InlineData("<p>one</p><o:p>two</o:p>", "onetwo")]
        public void XmlInputHandlerStripsMarkupOrKeepsTextThatIsNotXml(string input, string expected)
        {
            Assert.Equal(expected, new XmlInputHandler().ParseXml(input));
        }

        [Fact]
        public void ProfileConfigReaderReadsGlobalProfileEntries()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                Assert.Empty(new ProfileConfigReader(dir).LoadSettings());
                File.WriteAllText(Path.Combine(dir, "MelmeTro.config"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<MelmeTroGlobalProfile>\r\n"
                    + "  <Http_Proxy>proxy:8080</Http_Proxy>\r\n  <!-- who -->\r\n  <User>bob &amp; co</User>\r\n</MelmeTroGlobalProfile>\r\n", Encoding.UTF8);
                Hashtable settings = new ProfileConfigReader(dir).LoadSettings();
                Assert.Equal(2, settings.Count);
                Assert.Equal("bob & co", settings["user"]);
                Assert.Equal("proxy:8080", new ProfileConfigReader(dir).GetSetting("HTTP_PROXY"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
