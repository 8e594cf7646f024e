/*
 * Tests for reading items through the mirorelReadItem call in JSON, XML and vCard formats. Read
 * writes the text to a uniquely named file under EngineTests.Root and returns the items the call
 * produces. Other tests cover failing reads, malformed or unsupported input, markup stripping by
 * XmlInputHandler and loading global profile settings from MelmeTro.config.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using MelmeTro.Support;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// xUnit runs the tests in one collection one after another, never in parallel with each other.
    /// </summary>
    [Collection("ItemFormat")]
    public class ItemFormatTests
    {
        private static MIRORELItem[] Read(string format, string text)
        {
            string file = Path.Combine(EngineTests.Root, "read-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, text);
            // The path is escaped because it goes into a query string. The format argument can
            // carry extra options, as "&cardpropertyonly=true" does.
            return EngineTests.Run("mirorelReadItem?format=" + format + "&file=" + Uri.EscapeDataString(file));
        }

        /// <summary>
        /// Items are separated by ';' and attributes by '|', and a name without '=' expects null.
        /// JSON arrays become t and t#2, and an XML attribute becomes title_lang. Loose text
        /// between XML elements is not kept, the vCard GEO "geo:" prefix is dropped, and HOBBY is
        /// not kept when cardpropertyonly is set.
        /// </summary>
        [Theory]
        [InlineData("JSON", "[{\"n\": 5, \"s\": \"x\\/y\"}, {\"n\": true, \"t\": [\"a\", \"b\"]}]", "n=5|s=x/y;n=true|s|t=a|t#2=b")]
        [InlineData("XML", "<?xml version='1.0'?>\r\n<mirorel:item>\r\n  <title lang='en'>T</title>\r\n  <title>U</title>\r\n</mirorel:item>\r\n", "title_lang=en|title=T|title#2=U")]
        [InlineData("XML", "<mirorel:item><title>T</title> and <b>U</b>.<d><![CDATA[<p>x</p>]]></d></mirorel:item>", "title=T|b=U|d=<p>x</p>")]
        [InlineData("VCARD", "BEGIN:VCARD\r\nTEL:+1-555-0100\r\nGEO:geo:37.4,-122.1\r\nEND:VCARD\r\n", "tel=+1-555-0100|geo=37.4,-122.1")]
        [InlineData("VCARD&cardpropertyonly=true", "BEGIN:VCARD\r\nFN:Ann\r\nHOBBY:chess\r\nEND:VCARD\r\n", "fn=Ann|HOBBY")]
        public void ReadsFilesWrittenElsewhere(string format, string text, string expected)
        {
            MIRORELItem[] items = Read(format, text);
            string[] perItem = expected.Split(';');
            Assert.Equal(perItem.Length, items.Length);
            for (int i = 0; i < perItem.Length; i++)
                foreach (string pair in perItem[i].Split('|'))
                    Assert.Equal(pair.IndexOf('=') < 0 ? null : pair.Substring(pair.IndexOf('=') + 1), items[i].GetAttr(pair.Split('=')[0]));
        }

        private sealed class RefuseAnn : MIRORELCallback
        {
            public void FireItem(MIRORELItem item)
            {
                if (item.GetAttr("fn") == "Ann")
                    throw new MIRORELException("test", "Ann refused.");
            }
        }

        [Fact]
        public void AVCardErrorFailsTheReadWhenMoreCardsFollow()
        {
            string file = Path.Combine(EngineTests.Root, "read-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, "BEGIN:VCARD\r\nFN:Ann\r\nEND:VCARD\r\nBEGIN:VCARD\r\nFN:Bob\r\nEND:VCARD\r\n");
            MIRORELContext ctx = new ProfileRequest(EngineTests.Root, null).GetContext();
            // Ann is the first of two cards. The exception her callback throws ends the whole Call
            // instead of skipping to Bob.
            Assert.Throws<MIRORELException>(() => ctx.Call("mirorelReadItem?format=VCARD&file=" + Uri.EscapeDataString(file), null, new RefuseAnn()));
        }

        /// <summary>
        /// CSV is not a supported read format. The JSON cases lack a closing brace or a colon, and
        /// the XML closes a tag it never opened.
        /// </summary>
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
            // Markup is removed and entities are decoded, and prefixed tags such as o:p are
            // stripped too. Text that does not parse as XML comes back unchanged.
            Assert.Equal(expected, new XmlInputHandler().ParseXml(input));
        }

        [Fact]
        public void ProfileConfigReaderReadsGlobalProfileEntries()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // An empty folder has no config file and yields no settings.
                Assert.Empty(new ProfileConfigReader(dir).LoadSettings());
                File.WriteAllText(Path.Combine(dir, "MelmeTro.config"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<MelmeTroGlobalProfile>\r\n"
                    + "  <Http_Proxy>proxy:8080</Http_Proxy>\r\n  <!-- who -->\r\n  <User>bob &amp; co</User>\r\n</MelmeTroGlobalProfile>\r\n", Encoding.UTF8);
                Hashtable settings = new ProfileConfigReader(dir).LoadSettings();
                // The XML comment is not a setting, so only two entries remain, and &amp; is
                // decoded.
                Assert.Equal(2, settings.Count);
                // Keys are stored in lower case, and GetSetting finds "HTTP_PROXY" regardless of
                // case.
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
