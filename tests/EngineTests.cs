/*
 * Drives the engine from end to end. Run creates a ProfileRequest rooted at a shared temporary
 * directory, fills an input item from '|'-separated name=value pairs, calls an operation string
 * and returns the items it produced; the other test classes reuse this helper. The tests cover
 * listing operations and formatters, GetInfo, the profile, writing and reading items in several
 * formats, required inputs, unknown operations and scripts, query values that override the input,
 * and the argument limits of column formatters. The static constructor creates Root once, and
 * every test and every other class that calls Run shares it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MelmeTro.Support;
using Xunit;

namespace MelmeTro.Tests
{
    // ItemFormat keeps one shared writer per format, so the tests that read or write items run one at a time.
    [Collection("ItemFormat")]
    public class EngineTests
    {
        /// <summary>
        /// One directory for the whole test run; the profile, info and item files of different
        /// tests are all written here.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N"));

        static EngineTests()
        {
            Directory.CreateDirectory(Root);
        }

        /// <summary>
        /// Runs call through a new engine with an input item of "name=value" pairs split at '|'.
        /// </summary>
        internal static MIRORELItem[] Run(string call, string input = null)
        {
            // A new engine is created for each call, rooted at Root, so anything that has to last
            // between calls, such as the profile, must go through files.
            ProfileRequest engine = new ProfileRequest(Root, null);
            MIRORELItem item = engine.CreateItem();
            if (input != null)
                foreach (string pair in input.Split('|'))
                    item.SetAttr(pair.Substring(0, pair.IndexOf('=')), pair.Substring(pair.IndexOf('=') + 1));
            engine.SetInput(item);
            engine.Call(call);
            return engine.GetItems();
        }

        private static MIRORELItem Find(MIRORELItem[] items, string name, string value)
        {
            // Single throws when no item or more than one item has that value, so a test fails if
            // the lookup is ambiguous.
            return items.Single(i => i.GetAttr(name) == value);
        }

        [Fact]
        public void ListOperationsListsTheLibrarysOperationsByAlias()
        {
            // The mask narrows the list to mirorelListOperations alone, and listinfo=true adds the
            // mirorel:info attribute.
            MIRORELItem[] items = Run("mirorelListOperations?mask=mirorelListO*&listinfo=true");
            MIRORELItem op = items.Single();
            Assert.Equal("MelmeTro.BeldeVio.ListOperations", op.GetAttr("mirorel:name"));
            Assert.Equal("MelmeTro.BeldeVio", op.GetAttr("mirorel:connector"));
            Assert.Equal("Operation: mirorelListOperations", op.GetAttr("rss:title"));
            Assert.Contains("<input name=\"mask\" desc=\"To select the operations listed based on name.\" default=\"*\"/>", op.GetAttr("mirorel:info"));
            Assert.Empty(Run("mirorelListOperations?connector=feed&mask=mirorel*"));
            // 600 copies of a non-ASCII letter check that a long description survives the round
            // trip through the info file unchanged.
            string file = Path.Combine(Root, "ops.info"), desc = new string('\u00e9', 600);
            File.WriteAllText(file, "<mirorel:connector xmlns:mirorel='x'><mirorel:operation name='a.b.Op' shortname='op'><mirorel:info desc='" + desc + "'/></mirorel:operation></mirorel:connector>");
            // The file path is URL-escaped because it is passed as a query value.
            Assert.Equal(desc, Run("mirorelListOperations?info_file=" + Uri.EscapeDataString(file)).Single().GetAttr("mirorel:description"));
        }

        [Fact]
        public void ListFormattersDescribesEachFormatterAndItsInputs()
        {
            MIRORELItem ascii = Find(Run("mirorelListFormatters?mask=a*&type=attribute"), "mirorel:shortname", "ascii");
            Assert.Equal("MelmeTro.Formatters.ascii", ascii.GetAttr("mirorel:name"));
            Assert.Equal("ASCII(character_expression)", ascii.GetAttr("mirorel:usage"));
            Assert.Equal("SqlString", ascii.GetAttr("mirorel:group"));
            Assert.Equal("Attribute", ascii.GetAttr("mirorel:type"));
            Assert.Equal("character_expression", ascii.GetAttr("mirorel:input_name#1"));
            Assert.Equal("True", ascii.GetAttr("mirorel:input_required#1"));
            // The same mask with type=item gives no formatter, so the type filter applies on top
            // of the mask.
            Assert.Empty(Run("mirorelListFormatters?mask=a*&type=item"));
        }

        [Theory]
        [InlineData("mirorelGetInfo?name=mirorelReadItem&type=input", null, "format", "default=XML|value#5=VCARD|required=false")]
        [InlineData("mirorelGetInfo?name=adoSelect&type=input", null, "query", "required=true")]
        [InlineData("mirorelGetInfo?name=supportGetTableColumnsOperation&type=input", null, "query:table", "required=true")]
        [InlineData("mirorelGetInfo?name=MelmeTro.BeldeVio.ReadItem&type=output&assembly=", null, "*", "type=output|description=The output varies depends on the file.")]
        [InlineData("mirorelGetInfo?name=x&mask=a*", "info_xml=<mirorel:info desc=d><input name=a req=true def=1 style=multi-line/><output name=b/></mirorel:info>", "a", "type=input|required=true|default=1|style=multi-line")]
        public void GetInfoListsTheAttributesOfAnOperation(string call, string input, string name, string expected)
        {
            // The path of the engine's assembly is appended at run time, since InlineData can only
            // hold constants.
            if (call.EndsWith("assembly="))
                call += typeof(ProfileRequest).Assembly.Location;
            MIRORELItem item = Find(Run(call, input), "name", name);
            // Each expected "key=value" names an attribute of the item whose name equals the given
            // name; Split('=')[1] keeps only the text before any second '=', so none of the
            // expected values here contain one.
            foreach (string pair in expected.Split('|'))
                Assert.Equal(pair.Split('=')[1], item.GetAttr(pair.Split('=')[0]));
        }

        [Fact]
        public void ProfileKeepsTheProfileAndGetProfileListsIt()
        {
            // The global profile file in Root supplies Proxy, which comes back in lower case as
            // profile:proxy next to the color set by the update.
            File.WriteAllText(Path.Combine(Root, "MelmeTro.config"), "<MelmeTroGlobalProfile><Proxy>p:1</Proxy></MelmeTroGlobalProfile>");
            MIRORELItem updated = Run("mirorelProfile?action=update&profile:color=blue").Single();
            Assert.Equal("blue", updated.GetAttr("profile:color"));
            Assert.Equal("p:1", updated.GetAttr("profile:proxy"));
            // A later call without any action, made on a new engine, still reads blue, so the
            // update persists beyond the engine that made it.
            Assert.Equal("blue", Run("mirorelProfile").Single().GetAttr("profile:color"));

            Assert.Equal("blue", Find(Run("mirorelGetProfile?mask=co*"), "name", "color").GetAttr("value"));
            Assert.Equal("p:1", Find(Run("mirorelGetProfile"), "name", "proxy").GetAttr("value"));
        }

        [Theory]
        [InlineData("xml", "prefix=rss|rss:title=A <b> & c|rss:category#=x|rss:category#=y|other=z",
            "<mirorel:item><rss:title>A &lt;b&gt; &amp; c</rss:title><rss:category>x</rss:category>", "rss:title=A <b> & c|rss:category#2=y")]
        [InlineData("RSS", "prefix=rss|rss:title=T|rss:description=D|rss:link=L",
            "<item><title>T</title><description>D</description><link>L</link></item>", "title=T|description=D|link=L")]
        [InlineData("ATOM", "prefix=atom|atom:title=T|atom:content=C|atom:link@href=http://h/?a=1&b=2",
            "<entry><title>T</title><content>C</content><link href=\"http://h/?a=1&amp;b=2\" >", "title=T|content=C|link_href=http://h/?a=1&b=2")]
        [InlineData("JSON", "prefix=x|x:name=a \"q\" <b>\n|x:tags#=p|x:tags#=q",
            "{\"x:name\":\"a \\\"q\\\" \\u003cb\\u003e\\n\",\"x:tags#1\":\"p\",\"x:tags#2\":\"q\"}", "x:name=a \"q\" <b>\n|x:tags#2=q")]
        [InlineData("VCARD", "fn=Ann Lee|tel=tel:+1-555-0100|params:tel_type=work|email#=a@x|email#=b@x|hobby=chess",
            "BEGIN:VCARD\r\nFN:Ann Lee\r\nTEL;TYPE=work:tel:+1-555-0100\r\n", "fn=Ann Lee|tel=+1-555-0100|tel_TYPE=work|email#2=b@x|X-CUSTOM-HOBBY=chess")]
        [InlineData("VCARD", "n=Lee;Ann|note=hi|params:note_language=en", "BEGIN:VCARD\r\nN:Lee;Ann\r\nNOTE;LANGUAGE=en:hi\r\n", "givenname=Ann|note_LANGUAGE=en")]
        public void WriteItemWritesTheInputItemAndReadItemReadsItBack(string format, string input, string written, string expected)
        {
            // Both VCARD cases write to the same item-VCARD file, and the second write succeeds
            // because overwriting is allowed unless overwrite=false is given.
            string file = Path.Combine(Root, "item-" + format);
            Assert.Empty(Run("mirorelWriteItem?file=" + Uri.EscapeDataString(file) + "&format=" + format, input));
            // Only the beginning of the written text is compared, so anything the writer adds
            // after it is not checked.
            Assert.StartsWith(written, File.ReadAllText(file, Encoding.UTF8));

            MIRORELItem item = Run("mirorelReadItem?file=" + Uri.EscapeDataString(file) + "&format=" + format).Single();
            // Here each pair is split at its first '=', so a value that contains '=', such as the
            // ATOM link, is kept whole.
            foreach (string pair in expected.Split('|'))
                Assert.Equal(pair.Substring(pair.IndexOf('=') + 1), item.GetAttr(pair.Substring(0, pair.IndexOf('='))));

            // The file already exists from the write above, so overwrite=false fails before
            // anything is written; the format input is omitted here.
            var e = Assert.Throws<MIRORELException>(() => Run("mirorelWriteItem?overwrite=false&file=" + Uri.EscapeDataString(file), input));
            Assert.Equal("File exists and overwrite is set to false.", e.GetMessage());
        }

        [Fact]
        public void AMissingRequiredInputFailsBeforeTheOperationRuns()
        {
            var e = Assert.Throws<MissingParameterException>(() => Run("mirorelReadItem?format=JSON"));
            Assert.Equal("The input 'file' of the operation 'mirorelReadItem' is required.", e.GetMessage());

            EngineProxy proxy = new EngineProxy(Root, Root);
            proxy.SetInput(proxy.CreateItem());
            // The proxy makes the call through reflection, so the same MissingParameterException
            // arrives wrapped in TargetInvocationException.
            var wrapped = Assert.Throws<TargetInvocationException>(() => proxy.Call("mirorelGetInfo?type=all"));
            Assert.IsType<MissingParameterException>(wrapped.InnerException);
        }

        [Theory]
        [InlineData("mirorelNoSuchThing", "Unknown operation 'mirorelNoSuchThing'.")]
        [InlineData("tables.rsd", "The script 'tables.rsd' was not found.")]
        public void CallRefusesWhatItCannotRun(string call, string message)
        {
            Assert.Equal(message, Assert.Throws<MIRORELException>(() => Run(call)).GetMessage());
        }

        [Fact]
        public void QueryValuesOverrideTheInputItemAndPushedItemsReachTheCallersOutput()
        {
            ProfileRequest engine = new ProfileRequest(Root, null);
            MIRORELContext ctx = engine.GetContext();
            MIRORELItem input = ctx.CreateItem();
            input.SetAttr("mask", "mirorelGetInfo");
            input.SetAttr("listinfo", "true");
            // The query string wins over the input item: mask=mirorelGet%2A decodes to mirorelGet*
            // and replaces mirorelGetInfo, and listinfo=false replaces true, so two operations
            // come back without mirorel:info.
            MIRORELItem[] items = ctx.GetFeed("mirorelListOperations?mask=mirorelGet%2A&listinfo=false", input);
            Assert.Equal(new[] { "mirorelGetInfo", "mirorelGetProfile" }, items.Select(i => i.GetAttr("mirorel:shortname")).ToArray());
            Assert.Null(items[0].GetAttr("mirorel:info"));

            // With Call, the item the operation pushes becomes the context's output item instead
            // of being returned.
            ctx.Call("mirorelListOperations?mask=mirorelGetInfo", null, null);
            Assert.Equal("mirorelGetInfo", ctx.GetOutputItem().GetAttr("mirorel:shortname"));
            Assert.Null(ctx.MapPath(null));
        }

        [Theory]
        [InlineData("ascii", "int", 1, 1)]
        [InlineData("concat", "string", 2, 255)]
        [InlineData("left", "string", 2, 2)]
        [InlineData("log", "double", 1, 2)]
        public void ColumnFormatterTakesItsLimitsFromTheFormattersInfo(string name, string type, int min, int max)
        {
            // Builds the formatter from its type name in the engine's assembly; ColumnFormatter
            // takes the return type and argument limits from it, for example 2 to 255 arguments
            // for concat.
            var formatter = (MIRORELFormatter)Activator.CreateInstance(typeof(ProfileRequest).Assembly.GetType("MelmeTro.Formatters." + name));
            var column = new ColumnFormatter(name.ToUpper(), formatter);
            Assert.Equal(new object[] { type, min, max }, new object[] { column.ReturnType, column.MinArguments, column.MaxArguments });
        }
    }
}
