using System;
using System.Collections;
using System.IO;
using System.Text;
using MelmeTro.Support;
using Xunit;

namespace MelmeTro.Tests
{
    [Collection("ItemFormat")]
    public class ItemFormatTests
    {
        private static MIRORELItem[] Read(string format, string text)
        {
            string file = Path.Combine(EngineTests.Root, "read-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, text);
            return EngineTests.Run("mirorelReadItem?format=" + format + "&file=" + Uri.EscapeDataString(file));
        }

        [Theory]
        [InlineData("JSON", "[{\"n\": 5, \"s\": \"x\\/y\"}, {\"n\": true}]", "n=5|s=x/y;n=true|s")]
        [InlineData("XML", "<?xml version='1.0'?>\r\n<mirorel:item>\r\n  <title lang='en'>T</title>\r\n  <title>U</title>\r\n</mirorel:item>\r\n", "title_lang=en|title=T|title#2=U")]
        [InlineData("XML", "<mirorel:item><title>T</title> and <b>U</b>.</mirorel:item>", "title=T|b=U")]
        public void ReadsFilesWrittenElsewhere(string format, string text, string expected)
        {
            MIRORELItem[] items = Read(format, text);
            string[] perItem = expected.Split(';');
            Assert.Equal(perItem.Length, items.Length);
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
