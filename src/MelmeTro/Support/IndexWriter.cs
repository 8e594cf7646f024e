using MelmeTro;

namespace MelmeTro.Support
{
    /// <summary>
    /// The AutoIndex writer: each row a reader passes on is upserted into a table named after the
    /// source table in a SQLite file at IndexLocation (a relative path is taken from Location's
    /// folder), as the cache writes its rows.
    /// </summary>
    internal sealed class f
    {
        private CacheDriver index;

        public f(string indexLocation, string location)
        {
            string path = indexLocation;
            if (!NameValidator.IsAbsolutePath(path) && !NameValidator.IsNullOrEmpty(location))
                path = NameValidator.Combine(NameValidator.GetDirectoryPath(location), path);
            index = new CacheDriver(SqliteDialect.SqliteProvider, "data source=file:" + path);
        }

        public void l(string table, ItemList<MIRORELItem> columns) { index.BeginChangeSet(table, columns); }

        public void P(ReaderObserver row, MIRORELContext context) { index.Upsert(row); }

        public void l(bool ok) { index.EndChangeSet(ok); }
    }
}
