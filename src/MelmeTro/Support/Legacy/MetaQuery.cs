/*
 * Three small statements, each a keyword plus name or string arguments: METAQUERY with a name,
 * MEMORYQUERY with a table and a source string, and LOADMEMORYQUERY with a name. Each class reads
 * its arguments from the ExpressionWriter, then reads column names, and ToSql writes the keyword
 * followed by the arguments formatted through ExpressionWriter.FormatToken.
 */
using System;

namespace MelmeTro.Support.Legacy
{
	public class MetaQuery : TableSpec
	{
        public string Name;

		public MetaQuery()
		{

		}
		public MetaQuery(ExpressionWriter parser)
		{
			// The name is taken as the raw text of the next token, whatever its kind; ToSql always
			// formats it back as a String token.
			this.Name = parser.NextTokenText();
			ReadColumnNames(parser);
		}

		public override string ToSql()
		{
			return "METAQUERY " + ExpressionWriter.FormatToken(new NameToken(this.Name, ValueKind.String));
		}

		protected internal override TableSpec Clone()
		{
            // Unlike the INSERT, DELETE and SELECT clones, this clone keeps its Name.
            return new MetaQuery() { Name = this.Name };
        }
	}

    public class MemoryQuery : TableSpec
    {
        public string Source;

        public MemoryQuery()
        {

        }

        public MemoryQuery(string table, string source)
        {
            TableAlias = table;
            this.Source = source;
        }

        public MemoryQuery(ExpressionWriter parser)
        {
            // The table must be an identifier token; the source that follows is taken as the text
            // of any token.
            TableAlias = parser.ExpectIdentifier().Text;
            this.Source = parser.NextTokenText();
            ReadColumnNames(parser);
        }

        public override string ToSql()
        {
            return "MEMORYQUERY " + ExpressionWriter.FormatToken(new NameToken(TableAlias, ValueKind.Identifier)) + " " + ExpressionWriter.FormatToken(new NameToken(this.Source, ValueKind.String));
        }

        protected internal override TableSpec Clone()
        {
            // The clone copies both the table alias and the source through the two-argument
            // constructor.
            return new MemoryQuery(TableAlias, this.Source);
        }

    }
    public class LoadMemoryQuery : TableSpec
    {
        public string Name;

        public LoadMemoryQuery()
        {

        }
        public LoadMemoryQuery(ExpressionWriter parser)
        {
            this.Name = parser.NextTokenText();
            ReadColumnNames(parser);
        }

        public override string ToSql()
        {
            return "LOADMEMORYQUERY " + ExpressionWriter.FormatToken(new NameToken(this.Name, ValueKind.String));
        }

        protected internal override TableSpec Clone()
        {
            // The clone keeps Name, so ToSql on the clone yields the same statement text.
            return new LoadMemoryQuery() { Name = this.Name };
        }
    }
}
