/*
 * Round-trips zip archives through ArchiveFile. Entries are built from byte arrays and compressed
 * or saved to book.xlsx in a temporary directory for each instance. They are then read back
 * through ArchiveFile, with the output sent to a Collector instead of to files. The results are
 * also checked with SharpCompress and, for deflate, with System.IO.Compression, so the archives
 * written must be readable by other zip readers. The tests cover compression methods, streamed
 * output, a second extraction started while one is running, Save appending and replacing, deleting
 * entries, passwords and corrupted data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MelmeTro.Support;
using Xunit;

namespace MelmeTro.Tests
{
    public class ArchiveTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "archive-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// About 2000 similar rows make a payload of tens of kilobytes that compresses well;
        /// CreatedArchiveReadsBack needs its compressed size to fall below a quarter of its length.
        /// </summary>
        private readonly byte[] text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 2000).Select(i => "<row r=\"" + i + "\"><c>" + i * 7 + "</c></row>")));
        private readonly byte[] small = Encoding.UTF8.GetBytes("<workbook/>");

        public ArchiveTests() { Directory.CreateDirectory(dir); }

        /// <summary>
        /// xUnit calls Dispose after each test, and the recursive delete removes the archive
        /// together with the directory.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        // Collects the extracted bytes per entry; refuses to give a password when asked.
        private sealed class Collector : IArchiveOwner
        {
            /// <summary>
            /// Holds the extracted bytes keyed by archive name; Extract seeds one empty stream per
            /// entry before extracting.
            /// </summary>
            public readonly Dictionary<string, MemoryStream> Data = new Dictionary<string, MemoryStream>();
            /// <summary>
            /// Runs before each chunk of data is stored; the default does nothing, and tests
            /// replace it to act in the middle of an extraction.
            /// </summary>
            public Action OnData = () => { };
            public void OnProgress(byte[] data, string name, long done, int percent)
            {
                // A call without data reports progress only and is ignored.
                if (data == null) return;
                OnData();
                // Chunks for the same name are appended to one stream, so an entry delivered over
                // several calls is rebuilt in order.
                if (!Data.ContainsKey(name)) Data[name] = new MemoryStream();
                Data[name].Write(data, 0, data.Length);
            }
            public void OnNameClash(string[] names, bool[] overwrite) { }
            public void OnError(string message, int code, int index, string file, bool[] ignore) { }
            public void OnBeforeItem(int index, bool[] skip) { }
            public void OnItemDone(int index) { }
            public void RequestPassword(int index, string[] values) { }
        }

        /// <summary>
        /// Every setter is called even for the default values; level 0 is used for entries that
        /// must be stored, as the deflate check shows by comparing the compressed length with the
        /// plain length.
        /// </summary>
        private static ArchiveEntry Entry(string name, byte[] data, int level = -1, string password = "", int strength = 0)
        {
            var entry = new ArchiveEntry(name, new PassThroughStream(new MemoryStream(data)));
            entry.SetCompressionLevel(level);
            entry.SetPassword(password);
            entry.SetKeyStrength(strength);
            return entry;
        }

        /// <summary>
        /// Writes all the entries to book.xlsx in the directory and returns its path.
        /// </summary>
        private string Create(params ArchiveEntry[] entries)
        {
            string path = Path.Combine(dir, "book.xlsx");
            var zip = new ArchiveFile(null, new object());
            zip.SetArchivePath(path);
            foreach (var entry in entries) zip.GetEntries().Add(entry);
            zip.Compress();
            return path;
        }

        private static Dictionary<string, byte[]> Extract(string path, string password = null)
        {
            var owner = new Collector();
            var zip = new ArchiveFile(owner, new object());
            zip.SetArchivePath(path);
            // Initialize reads the existing archive before the password is set and the entries are
            // listed.
            zip.Initialize();
            if (password != null) zip.SetArchivePassword(password);
            // Streamed output with WriteToFile=false is what brings the extracted bytes into
            // Collector.OnProgress instead of to disk.
            zip.SetStreamOutput(true);
            zip.Config("WriteToFile=false");
            // Seeding every name means an empty entry such as xl/empty.xml still appears in the
            // result even if no chunk of data ever arrives for it.
            foreach (ArchiveItem item in zip.GetEntries()) owner.Data[item.GetArchiveName()] = new MemoryStream();
            zip.Extract("*");
            return owner.Data.ToDictionary(p => p.Key, p => p.Value.ToArray());
        }

        // The same archive read by another implementation.
        private static Dictionary<string, byte[]> ReadElsewhere(string path, string password = null)
        {
            // The password is handed to SharpCompress as given, and null when none is wanted.
            using (var archive = SharpCompress.Archives.Zip.ZipArchive.Open(path, new SharpCompress.Readers.ReaderOptions { Password = password }))
                return archive.Entries.ToDictionary(e => e.Key, e =>
                {
                    var copy = new MemoryStream();
                    using (var stream = e.OpenEntryStream()) stream.CopyTo(copy);
                    return copy.ToArray();
                });
        }

        [Theory]
        [InlineData(0, false)]   // deflate
        [InlineData(0, true)]    // deflate, streamed with data descriptors
        [InlineData(1, false)]   // PPMd
        [InlineData(2, false)]   // BZip2
        public void CreatedArchiveReadsBack(int method, bool streamed)
        {
            string path = Path.Combine(dir, "book.xlsx");
            var zip = new ArchiveFile(null, new object());
            zip.SetArchivePath(path);
            // The compression method is set through Config before the entries are added, so it
            // applies to every entry in the archive.
            zip.Config("CompressionMethod=" + method);
            zip.SetComment("made by the tests");
            // This entry is stored at level 0, which the deflate branch checks by comparing its
            // compressed length with its plain length.
            zip.GetEntries().Add(Entry("[Content_Types].xml", small, 0));
            zip.GetEntries().Add(Entry("xl/worksheets/sheet1.xml", text));
            zip.GetEntries().Add(Entry("xl/empty.xml", new byte[0]));
            zip.SetStreamOutput(streamed);
            zip.Compress();

            var data = Extract(path);
            Assert.Equal(small, data["[Content_Types].xml"]);
            Assert.Equal(text, data["xl/worksheets/sheet1.xml"]);
            Assert.Empty(data["xl/empty.xml"]);

            var reader = new ArchiveFile(null, new object());
            reader.SetArchivePath(path);
            reader.Initialize();
            Assert.Equal("made by the tests", reader.GetComment());
            // Index 1 is the sheet entry; its roughly 2000 similar rows must compress to less than
            // a quarter of their size.
            Assert.True(reader.GetEntries()[1].GetCompressedSize() < text.Length / 4);
            Assert.Equal(text, ReadElsewhere(path)["xl/worksheets/sheet1.xml"]);
            // Only deflate is checked with System.IO.Compression; the other methods end after the
            // SharpCompress read.
            if (method != 0) return;

            using (var archive = ZipFile.OpenRead(path))
            {
                // The entries keep the order in which they were added.
                Assert.Equal(new[] { "[Content_Types].xml", "xl/worksheets/sheet1.xml", "xl/empty.xml" }, archive.Entries.Select(e => e.FullName));
                Assert.Equal(small.Length, archive.Entries[0].CompressedLength);
                using (var stream = archive.Entries[1].Open())
                {
                    var copy = new MemoryStream();
                    stream.CopyTo(copy);
                    Assert.Equal(text, copy.ToArray());
                }
            }
        }

        [Fact]
        public void ARunStartedWhileExtractingIsRefusedAndTheExtractionCompletes()
        {
            string path = Create(Entry("a.xml", small), Entry("b.xml", text));
            var owner = new Collector();
            var zip = new ArchiveFile(owner, new object());
            zip.SetArchivePath(path);
            zip.Initialize();
            zip.SetStreamOutput(true);
            zip.Config("WriteToFile=false");
            foreach (ArchiveItem item in zip.GetEntries()) owner.Data[item.GetArchiveName()] = new MemoryStream();
            // The hook clears itself first so that it runs only once. It then expects a second
            // Extract on the same object to throw code 125 while the first is still running, and
            // the outer extraction must still deliver all of b.xml.
            owner.OnData = () => { owner.OnData = () => { }; Assert.Equal(125, Assert.Throws<ArchiveException>(() => zip.Extract("*")).GetCode()); };
            zip.Extract("*");
            Assert.Equal(text, owner.Data["b.xml"].ToArray());
        }

        [Fact]
        public void SaveAppendsAndReplaces()
        {
            string path = Create(Entry("a.xml", small), Entry("b.xml", text));
            var zip = new ArchiveFile(null, new object());
            zip.SetArchivePath(path);
            zip.GetEntries().Add(Entry("c.xml", text, 0));
            // a.xml is added again with new content. After Save the list reads b.xml, c.xml,
            // a.xml, so the replaced entry moves to the end, and the archive holds three entries,
            // not four.
            zip.GetEntries().Add(Entry("a.xml", text));
            zip.Save();

            var data = Extract(path);
            Assert.Equal(new[] { "b.xml", "c.xml", "a.xml" }, zip.GetEntries().Select(e => e.GetArchiveName()));
            Assert.Equal(text, data["a.xml"]);
            Assert.Equal(text, data["b.xml"]);
            Assert.Equal(text, data["c.xml"]);
            using (var archive = ZipFile.OpenRead(path)) Assert.Equal(3, archive.Entries.Count);
        }

        [Fact]
        public void DeleteEntriesRemovesTheMatchingEntry()
        {
            string path = Create(Entry("a.xml", small), Entry("b.xml", text), Entry("c.xml", text, 0));
            var zip = new ArchiveFile(null, new object());
            zip.SetArchivePath(path);
            // DeleteEntries is called without Initialize, so it works from the archive path alone.
            zip.DeleteEntries("b.xml");

            var data = Extract(path);
            Assert.Equal(new[] { "a.xml", "c.xml" }, data.Keys);
            Assert.Equal(small, data["a.xml"]);
            Assert.Equal(text, data["c.xml"]);
            using (var archive = ZipFile.OpenRead(path)) Assert.Equal(2, archive.Entries.Count);
        }

        [Theory]
        [InlineData(0)]     // classic zip encryption
        [InlineData(256)]   // AES-256
        public void EncryptedEntryNeedsTheRightPassword(int strength)
        {
            // a.xml is stored and b.xml is compressed, both with the same password and key
            // strength, so both paths through the encryption are read back.
            string path = Create(Entry("a.xml", text, 0, "secret", strength), Entry("b.xml", text, -1, "secret", strength));

            var data = Extract(path, "secret");
            Assert.Equal(text, data["a.xml"]);
            Assert.Equal(text, data["b.xml"]);
            Assert.Equal(data, ReadElsewhere(path, "secret"));
            // The plain row markup must not appear anywhere in the raw bytes of the file, which
            // shows that the content was encrypted.
            Assert.DoesNotContain("<row r=\"1\">", Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(path)));

            // Extracting without a password fails with code 105.
            Assert.Equal(105, Assert.Throws<ArchiveException>(() => Extract(path)).GetCode());
            // The stored entry comes first: a wrong password that passes the one-byte check of
            // classic encryption (1 in 256) then fails on the CRC.
            int code = Assert.Throws<ArchiveException>(() => Extract(path, "wrong")).GetCode();
            Assert.True(code == 105 || code == 127, "code " + code);
        }

        [Theory]
        [InlineData(0)]     // CRC
        [InlineData(128)]   // AES authentication code
        public void CorruptedEntryGivesTheCrcError(int strength)
        {
            // With strength 0 no password is set, so only the CRC guards the entry; with 128 the
            // entry is encrypted and its authentication code is checked as well.
            string path = Create(Entry("a.xml", text, 0, strength == 0 ? "" : "secret", strength));
            byte[] file = File.ReadAllBytes(path);
            // XOR with 0x55 always changes the byte, and the middle of the file falls inside the
            // tens of kilobytes of stored data rather than in the small headers.
            file[file.Length / 2] ^= 0x55;
            File.WriteAllBytes(path, file);

            var error = Assert.Throws<ArchiveException>(() => Extract(path, strength == 0 ? null : "secret"));
            // Both the plain and the encrypted variant report code 127.
            Assert.Equal(127, error.GetCode());
        }
    }
}
