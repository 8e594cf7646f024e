/*
 * Unit tests that each check one helper class on its own, with no shared state: item attributes
 * and cloning, multi-key item sorting, the attribute map view, glob matching, vCard parameter
 * unescaping, cache entry expiry and Excel connection-string normalisation. The Item and Sorted
 * helpers build items from name/value pairs, sort them and return their ids in the resulting
 * order.
 */
using System.Data.MelmeTro.Excel;
using System.Linq;
using MelmeTro.FeedOps;
using MelmeTro.Support;
using Xunit;

namespace MelmeTro.Tests
{
    public class FoundationTests
    {
        /// <summary>
        /// Arguments alternate name, value. A null value skips the pair, so that attribute is never
        /// set and stays missing. The count must be even, since each step reads index i + 1.
        /// </summary>
        private static MIRORELItem Item(params string[] nameValues)
        {
            MIRORELItem item = ItemFactory.NewItem();
            for (int i = 0; i < nameValues.Length; i += 2)
                if (nameValues[i + 1] != null)
                    item.SetAttr(nameValues[i], nameValues[i + 1]);
            return item;
        }

        private static string[] Sorted(MIRORELItemSorter sorter, string attr, params string[] values)
        {
            var items = new ObjectList();
            foreach (string v in values)
                items.Add(Item(attr, v, "id", v ?? "null"));
            items.Sort(sorter);
            return Enumerable.Range(0, items.Count).Select(i => ((MIRORELItem)items.Get(i)).GetAttr("id")).ToArray();
        }

        /// <summary>
        /// Non-numeric text sorts before numbers, so NUMBER ascending on 10,9,x,2.5 gives
        /// x,2.5,9,10, and 9 comes before 10 because the comparison is numeric. With DATE
        /// descending, "soon" is not a date and comes last.
        /// </summary>
        [Theory]
        [InlineData(MIRORELItemSorter.NUMBER, true, "10,9,x,2.5", "x,2.5,9,10")]
        [InlineData(MIRORELItemSorter.NUMBER, false, "10,9,2.5", "10,9,2.5")]
        [InlineData(MIRORELItemSorter.DATE, false, "2020-01-02,2019-12-31,soon,2021-05-01", "2021-05-01,2020-01-02,2019-12-31,soon")]
        [InlineData(MIRORELItemSorter.TEXT_CASE_INSENSITIVE, true, "b,A,c", "A,b,c")]
        public void SorterOrdersItemsByTypeAndDirection(int type, bool ascending, string values, string expected)
        {
            // The three arrays run in parallel, one entry per sort key: attribute name, ascending
            // flag and sort type.
            var sorter = new MIRORELItemSorter(new[] { "rss:title" }, new[] { ascending }, new[] { type });
            Assert.Equal(expected, string.Join(",", Sorted(sorter, "rss:title", values.Split(','))));
        }

        [Fact]
        public void SorterPutsMissingAttributesFirstAndBreaksTiesWithTheNextKey()
        {
            var sorter = new MIRORELItemSorter(new[] { "rss:title" }, new[] { true }, new[] { MIRORELItemSorter.TEXT_CASE_INSENSITIVE });
            Assert.Equal("null,a,b", string.Join(",", Sorted(sorter, "rss:title", "b", null, "a")));

            // Key k ascending puts z (k=0) first. x and y tie on k=1, so the second key, n
            // descending as a number, puts y (10) before x (2), giving z,y,x.
            var items = new ObjectList { Item("k", "1", "n", "2", "id", "x"), Item("k", "1", "n", "10", "id", "y"), Item("k", "0", "n", "5", "id", "z") };
            items.Sort(new MIRORELItemSorter(new[] { "k", "n" }, new[] { true, false }, new[] { MIRORELItemSorter.NUMBER, MIRORELItemSorter.NUMBER }));
            Assert.Equal("z,y,x", string.Join(",", items.Cast<MIRORELItem>().Select(i => i.GetAttr("id"))));
        }

        [Fact]
        public void ItemsHoldMultiValuedAttributesAndCloneIndependently()
        {
            // A name ending in '#' adds another value on each call instead of replacing, so
            // rss:category ends up holding a and b.
            MIRORELItem item = Item("rss:title", "T", "rss:category#", "a", "rss:category#", "b", "link@href", "h", "excel:sheet", "S");
            Assert.Equal(2, item.GetAttrCount("rss:category"));
            // The "#n" suffix counts from 1, the index overload on the next line counts from 0,
            // and a suffix past the last value gives null.
            Assert.Equal("b", item.GetAttr("rss:category#2"));
            Assert.Equal("a", item.GetAttr("rss:category", 0));
            Assert.Null(item.GetAttr("rss:category#3"));
            // The pattern lists only names with that prefix, in insertion order, and each
            // multi-valued name appears once.
            Assert.Equal(new[] { "rss:title", "rss:category" }, item.ListAttrs("rss:*"));

            MIRORELItem copy = ItemFactory.CloneItem(item);
            // Only the original changes here. The copy still holds its rss values and the old
            // sheet, so CloneItem gives the copy its own attributes.
            item.ClearAttrs("rss");
            item.SetAttr("excel:sheet", "changed");
            Assert.Equal(new[] { "link@href", "excel:sheet" }, item.ListAttrs());
            Assert.Equal("b", copy.GetAttr("rss:category#2"));
            Assert.Equal("S", copy.GetAttr("excel:sheet"));

            var list = new SqlQueryBuilder.ValueList { item, copy };
            // ToItemList keeps the same item instances rather than copying them.
            Assert.Same(copy, ItemFactory.ToItemList(list)[1]);
        }

        [Fact]
        public void AttributeItemStoresOnlyUnderscoreNamesInLowerCase()
        {
            var map = new CellKindMap<string, string>();
            map.Put("user", "bob");
            var item = new AttributeItem(map, "42");
            // Lookup ignores case, so "User" finds the map entry "user". The second constructor
            // argument is what _hashcode returns.
            Assert.Equal("bob", item.GetAttr("User"));
            Assert.Equal("42", item.GetAttr("_hashcode"));
            // SetAttr returns null when it refuses a name, both for names without a leading
            // underscore and for _hashcode itself. An accepted name returns the value and is
            // stored in lower case.
            Assert.Null(item.SetAttr("plain", "x"));
            Assert.Null(item.SetAttr("_hashcode", "x"));
            Assert.Equal("v", item.SetAttr("_Extra", "v"));
            Assert.Equal(new[] { "_extra", "user" }, item.ListAttrs().OrderBy(n => n).ToArray());
            Assert.Equal(NameConstants.Connection, item.GetName());
        }

        /// <summary>
        /// '*' matches any run of characters, including none. '?' matches exactly one character,
        /// and &lt;...&gt; matches one character from a range or set. Matching is case-sensitive.
        /// </summary>
        [Theory]
        [InlineData("abc", "a*c", true)]
        [InlineData("abc", "*", true)]
        [InlineData("", "*", true)]
        [InlineData("abc", "a?c", true)]
        [InlineData("ac", "a?c", false)]
        [InlineData("abc", "*x*", false)]
        [InlineData("Abc", "abc", false)]
        [InlineData("b1", "<a-c>1", true)]
        [InlineData("d1", "<a-c>1", false)]
        [InlineData("x.xlsx", "*.<xy>lsx", true)]
        public void WildcardMatcherMatchesGlobs(string text, string pattern, bool expected)
        {
            Assert.Equal(expected, WildcardMatcher.MatchesPattern(text, pattern));
        }

        [Fact]
        public void VCardParameterUndoesEscapes()
        {
            // In this verbatim string, \n becomes a newline and \\ a backslash. The double quote
            // is dropped and \e becomes plain e.
            var p = new VCardParameter { Value = @"a\nb\\c""d\e" };
            Assert.Equal("a\nb\\cde", p.GetDecodedValue());
            // A value of only whitespace decodes to null rather than an empty string.
            Assert.Null(new VCardParameter { Value = "  " }.GetDecodedValue());
        }

        [Fact]
        public void CacheEntryExpiresAfterItsLifetime()
        {
            var entry = new CacheEntry(60);
            Assert.False(entry.IsExpired());
            // A negative argument makes even a fresh entry report as expired.
            Assert.True(entry.IsExpiredAfter(-1));
        }

        [Fact]
        public void ConnectionStringIsBuiltAndNormalised()
        {
            var b = new ExcelConnectionStringBuilder("Excel File=a.xlsx;Header=false;Other='QueryPassthrough=true'");
            // Header=false is rewritten as False, and the single-quoted value comes back in double
            // quotes.
            Assert.Equal("Excel File=a.xlsx;Header=False;Other=\"QueryPassthrough=true\"", b.ConnectionString);
            // Setting a key the builder does not know throws ArgumentException.
            Assert.Throws<System.ArgumentException>(() => b["foo"] = "1");
        }
    }
}
