/*
 * Concrete archive item; AddItem creates one for each entry read from an archive.
 */
namespace MelmeTro.Support
{
	internal sealed class ArchiveEntry : ArchiveItem
	{
		public ArchiveEntry()
		{ }

		public ArchiveEntry(string name, DataStream stream) : base(name, stream)
		{
		}
	}
}
