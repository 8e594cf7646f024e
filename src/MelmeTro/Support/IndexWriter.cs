using MelmeTro;

namespace MelmeTro.Support
{
    /// <summary>
    /// The AutoIndex writer: each row a reader passes on is upserted into a table named after the
    /// source table in a SQLite file at IndexLocation (a relative path is taken from Location's
    /// folder), as the cache writes its rows.
    /// </summary>
    internal sealed class IndexWriter
    {
        private CacheDriver index;

        public IndexWriter(string indexLocation, string location)
        {
            string path = indexLocation;
            if (!NameValidator.IsAbsolutePath(path) && !NameValidator.IsNullOrEmpty(location))
                path = NameValidator.Combine(NameValidator.GetDirectoryPath(location), path);
            index = new CacheDriver(SqliteDialect.SqliteProvider, "data source=file:" + path);
        }

        public void BeginChangeSet(string table, ItemList<MIRORELItem> columns) { index.BeginChangeSet(table, columns); }

        public void Upsert(ReaderObserver row, MIRORELContext context) { index.Upsert(row); }

        public void EndChangeSet(bool ok) { index.EndChangeSet(ok); }
    }
}
