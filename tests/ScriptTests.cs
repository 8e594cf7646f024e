/*
 * Runs scripts through the script engine in two ways. One is a ProfileRequest on EngineTests.Root,
 * given an input item, parameters and scopes before Execute; the other is EngineTests.Run with a
 * call string. Write drops each script into the scripts folder under that root and returns its
 * path, and Q escapes paths so they can sit inside a query string. The tests cover an operation
 * call with a mask, value lookup and method branches, info requests on a schema script, comparing
 * template output, listing feeds, and signing and verifying a script.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MelmeTro.Support;
using Xunit;

namespace MelmeTro.Tests
{
    public class ScriptTests
    {
        /// <summary>
        /// Every test writes into this one shared folder, and Write replaces any file of the same
        /// name.
        /// </summary>
        private static readonly string Dir = Path.Combine(EngineTests.Root, "scripts");

        private static string Write(string name, string text)
        {
            // CreateDirectory does nothing if the folder already exists, so every Write can call
            // it.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, name), text);
            return Path.Combine(Dir, name);
        }

        /// <summary>
        /// Escaping turns separators, spaces, "&amp;" and "=" in a path into percent codes, so a
        /// path cannot split the query it is placed in.
        /// </summary>
        private static string Q(string path) { return Uri.EscapeDataString(path); }

        [Fact]
        public void AScriptCallsAnOperationAndPushesEachItemItSets()
        {
            // The script takes an input prefix that defaults to x. It lists attribute formatters
            // whose short name matches the mask "[prefix]*", sets kind on each one and pushes it.
            string file = Write("formatters.mirorel",
                "<mirorel:info title=Formatters desc='Formatters by prefix'><input name=prefix def=x/></mirorel:info>\n" +
                "<mirorel:call op=\"mirorelListFormatters?type=attribute\" mask=\"[prefix]*\">\n" +
                "  <mirorel:set attr=\"kind\" value=\"[mirorel:type] [prefix]\"/>\n  <mirorel:push/>\n</mirorel:call>\n");
            ProfileRequest engine = new ProfileRequest(EngineTests.Root, null);
            // Setting prefix to "as" makes the mask "as*".
            engine.GetInputItem().SetAttr("prefix", "as");
            engine.Execute(file);
            MIRORELItem[] items = engine.GetItems();
            // Order is not asserted, so the names are sorted before comparing; only ascii and asin
            // are expected to match.
            Assert.Equal(new[] { "ascii", "asin" }, items.Select(i => i.GetAttr("mirorel:shortname")).OrderBy(n => n).ToArray());
            // [mirorel:type] of each listed formatter gives "Attribute", and the prefix follows
            // it, so every item carries "Attribute as".
            Assert.All(items, i => Assert.Equal("Attribute as", i.GetAttr("kind")));
            // Run through EngineTests.Run, the script gets no prefix and falls back to x, and the
            // test expects nothing to match "x*".
            Assert.Empty(EngineTests.Run("scripts/formatters.mirorel"));
        }

        [Theory]
        [InlineData("GET", "1|2|u|")]
        [InlineData("POST", "result")]
        [InlineData("DELETE", null)]
        public void ValuesComeFromInputParametersAndScopesAndTheMethodChoosesTheBranch(string method, string expected)
        {
            // Each branch compares the method parameter with one value, so a method that matches
            // neither branch runs nothing.
            string file = Write("branch.rsd",
                "<mirorel:if value=\"[@x-http-method]\" equals=GET><mirorel:set attr=v value=\"[in]|[@p]|[connection.user]|[none]\"/><mirorel:push/></mirorel:if>\n" +
                "<mirorel:if value=\"[@x-http-method]\" equals=POST><mirorel:call op=\"mirorelGetInfo?name=mirorelTest&type=output\"/></mirorel:if>\n");
            ProfileRequest engine = new ProfileRequest(EngineTests.Root, null);
            // [in] reads the input item, [@p] the parameters and [connection.user] the scope's
            // options. [none], which nothing defines, gives an empty string, so GET yields
            // "1|2|u|".
            engine.GetInputItem().SetAttr("in", "1");
            AttributeMap parameters = new AttributeMap();
            parameters.Put("@x-http-method", method);
            parameters.Put("@p", "2");
            CellKindMap<string, string> options = new CellKindMap<string, string>();
            options.Put("user", "u");
            engine.SetScopes(new MIRORELBasicItem[] { new AttributeItem(options, "h") });
            engine.SetParameters(parameters);
            engine.Execute(file);
            // GET items carry v, and for POST the call lists the outputs of mirorelTest, expected
            // to be one item named result. DELETE pushes nothing, so SingleOrDefault gives null.
            Assert.Equal(expected, engine.GetItems().Select(i => i.GetAttr("v") ?? i.GetAttr("name")).SingleOrDefault());
        }

        [Fact]
        public void ASchemaScriptAnswersAnInfoRequestWithItsHeader()
        {
            // The header declares two methods, a properties value, two attrs and a required input
            // max; after the header the script pushes one item.
            Write("Sheet1.rsd", "<mirorel:info title=Sheet1 desc=Rows methods='GET,POST' properties=p>\n" +
                "<attr name=Id datatype=int iskey=true desc='The row'/><attr name=Name xs:type=string/><input name=max req=true/>\n</mirorel:info>\n<mirorel:push/>\n");
            // The "?@info" suffix asks for the header instead of running the body. Items come as
            // the script entry first, then the input, then the attrs in order.
            MIRORELItem[] items = EngineTests.Run("scripts/Sheet1.rsd?@info");
            Assert.Equal("script|Sheet1|GET,POST|p", string.Join("|", new[] { "type", "name", "methods", "properties" }.Select(a => items[0].GetAttr("info:" + a))));
            Assert.Equal("output|Id|int|true|The row", string.Join("|", new[] { "type", "name", "datatype", "iskey", "description" }.Select(a => items[2].GetAttr("info:" + a))));
            // xs:type is read as the datatype, just as datatype is.
            Assert.Equal("string", items[3].GetAttr("info:datatype"));
            Assert.Equal("input|max", items[1].GetAttr("info:type") + "|" + items[1].GetAttr("info:name"));
            // Without @info the script runs, and the required input max has no value.
            Assert.Throws<MissingParameterException>(() => EngineTests.Run("scripts/Sheet1.rsd"));
        }

        [Fact]
        public void TestComparesATemplatesOutputByteForByte()
        {
            // who defaults to World, and the call writes one line for each formatter matching
            // "as*".
            string template = Write("hello.rst", "<mirorel:info desc=t><input name=who def=World/></mirorel:info>\nHello [who]!\n" +
                "<mirorel:call op=\"mirorelListFormatters?type=attribute&mask=as*\">\n- [mirorel:shortname]\n</mirorel:call>\n");
            string good = Write("hello.good", "Hello World!\n- ascii\n- asin\n");
            string bad = Write("hello.bad", "Hello World!\n- ascii\n");
            string saved = Path.Combine(Dir, "hello.out");
            // The output is compared with the good file and also saved to the saveto path; result
            // is "OK" when the two agree.
            Assert.Equal("OK", EngineTests.Run("mirorelTest?file=" + Q(template) + "&output=" + Q(good) + "&saveto=" + Q(saved)).Single().GetAttr("result"));
            Assert.Equal("Hello World!\n- ascii\n- asin\n", File.ReadAllText(saved));
            // The bad file lacks the "- asin" line, so the comparison fails with this message.
            Assert.Equal("The output and the expected output do not match.", EngineTests.Run("mirorelTest?file=" + Q(template) + "&output=" + Q(bad)).Single().GetAttr("result"));
        }

        [Fact]
        public void ListFeedsAndGetInfoReadTheScriptsHeaders()
        {
            string folder = Path.Combine(Dir, "feeds");
            Directory.CreateDirectory(folder);
            // a.mirorel has a full header, b.rsd has none, and c.rst is a template.
            File.WriteAllText(Path.Combine(folder, "a.mirorel"), "<mirorel:info title=Alpha desc=First><input name=n req=true/></mirorel:info>");
            File.WriteAllText(Path.Combine(folder, "b.rsd"), "no header");
            File.WriteAllText(Path.Combine(folder, "c.rst"), "template");
            MIRORELItem[] feeds = EngineTests.Run("mirorelListFeeds?path=scripts/feeds");
            // Only a.mirorel and b.rsd are listed; the template is not a feed.
            Assert.Equal(new[] { "a.mirorel", "b.rsd" }, feeds.Select(i => i.GetAttr("filename")).ToArray());
            // title and description come from the header, and infourl is url plus "?@info".
            Assert.Equal("Alpha|First|scripts/feeds/a.mirorel|scripts/feeds/a.mirorel?@info", string.Join("|", new[] { "title", "description", "url", "infourl" }.Select(a => feeds[0].GetAttr(a))));
            // infoxml writes the input back with quoted attributes, an empty desc, and req spelled
            // out as required.
            Assert.Contains("<input name=\"n\" desc=\"\" required=\"true\"/>", feeds[0].GetAttr("infoxml"));
            // With no header, the title is the file name without its extension.
            Assert.Equal("b", feeds[1].GetAttr("title"));
            // siteurl is put in front of the relative url.
            Assert.Equal("http://h/s/scripts/feeds/b.rsd", EngineTests.Run("mirorelListFeeds?path=scripts/feeds&siteurl=http://h/s/")[1].GetAttr("url"));

            MIRORELItem n = EngineTests.Run("mirorelGetInfo?name=scripts/feeds/a.mirorel&type=input").Single();
            Assert.Equal("n|input|true", n.GetAttr("name") + "|" + n.GetAttr("type") + "|" + n.GetAttr("required"));
        }

        [Fact]
        public void ASignedScriptVerifiesUntilItChanges()
        {
            // A 2048-bit key and a self-signed certificate valid from a day ago to a day ahead
            // give the verifier a signer that is current whenever the test runs.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            Mono.Security.X509.X509CertificateBuilder builder = new Mono.Security.X509.X509CertificateBuilder(3);
            builder.SerialNumber = new byte[] { 1 };
            builder.IssuerName = builder.SubjectName = "CN=scripts";
            builder.NotBefore = DateTime.Now.AddDays(-1);
            builder.NotAfter = DateTime.Now.AddDays(1);
            builder.SubjectPublicKey = rsa;
            builder.Hash = "SHA256";
            string cert = Path.Combine(Dir, "signer.cer");
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(cert, builder.Sign(rsa));
            // ToXmlString(true) includes the private parameters, which signing needs.
            string key = Write("signer.key", rsa.ToXmlString(true));
            string script = Write("signed.mirorel", "<mirorel:info desc=s/>\n<mirorel:push/>\n");

            // Signing returns the signed text in data and its hash in hash; other is a free value
            // carried into the signature.
            MIRORELItem signed = EngineTests.Run("mirorelSignScript?key=" + Q(key) + "&file=" + Q(script) + "&other=t1").Single();
            // The signature element is appended after the unchanged script text.
            Assert.StartsWith("<mirorel:info desc=s/>\n<mirorel:push/>\n<mirorel:signature type=\"hash-exact\" hash=\"" + signed.GetAttr("hash") + "\"", signed.GetAttr("data"));
            Write("signed.mirorel", signed.GetAttr("data"));
            // Verifying the signed file against the certificate gives SUCCESS, the other value t1
            // and an empty reason.
            MIRORELItem ok = EngineTests.Run("mirorelVerifyScript?certificate=" + Q(cert) + "&file=" + Q(script)).Single();
            Assert.Equal("SUCCESS|t1|", ok.GetAttr("result") + "|" + ok.GetAttr("other") + "|" + ok.GetAttr("reason"));
            // The signed script still runs and pushes its one item.
            Assert.Single(EngineTests.Run("scripts/signed.mirorel"));

            // This time the text goes in as data, through Run's second argument instead of a file,
            // with one space added after push.
            MIRORELItem changed = EngineTests.Run("mirorelVerifyScript?certificate=" + Q(cert), "data=" + signed.GetAttr("data").Replace("push", "push ")).Single();
            Assert.Equal("FAILURE|The script was changed after it was signed.", changed.GetAttr("result") + "|" + changed.GetAttr("reason"));
        }
    }
}
