/*
 * Holds the settings of one archive item as plain fields with getters and setters. A caller fills
 * an item before adding it, or reads back the values taken from an archive entry. Only the
 * password and comment setters turn null into an empty string. The salt has two slots, and a
 * custom salt takes precedence over the salt read from the archive.
 */
using System;

namespace MelmeTro.Support
{
	/// <summary>
	/// One item of an archive component: a file path or a stream to add, or an entry read from
	/// the archive.
	/// </summary>
	internal class ArchiveItem
	{
		private string archiveName = "";
		private string filePath = "";
		private DataStream stream = null;
		private int externalAttributes = 0;
		private int attributeFlags = 0;
		/// <summary>
		/// Set when the item is constructed, so an item whose time is never set carries the moment
		/// it was created.
		/// </summary>
		private DateTime modified = DateTime.Now;
		/// <summary>
		/// Compressed size, size and CRC all start at -1 and keep that value until their setters
		/// are called.
		/// </summary>
		private long compressedSize = -1;
		private long size = -1;
		private long crc = -1;
		private string password = "";
		private byte[] salt = null;
		private byte[] customSalt = null;
		private int keyStrength = 0;
		private bool uniqueAesKeys = false;
		/// <summary>
		/// Starts at -1 until SetCompressionLevel gives it a value.
		/// </summary>
		private int compressionLevel = -1;
		private string comment = "";

		public ArchiveItem()
		{
		}

		/// <summary>
		/// Only this constructor sets the stream, and no setter exists for it, so an item built
		/// with the other constructor keeps a null stream.
		/// </summary>
		public ArchiveItem(string archiveName, DataStream stream)
		{
			this.archiveName = archiveName;
			this.stream = stream;
		}

		public string GetArchiveName() { return archiveName; }
		public void SetArchiveName(string value) { archiveName = value; }

		public string GetFilePath() { return filePath; }
		public void SetFilePath(string value) { filePath = value; }

		public DataStream GetStream() { return stream; }

		public int GetExternalAttributes() { return externalAttributes; }
		public void SetExternalAttributes(int value) { externalAttributes = value; }

		public int GetAttributeFlags() { return attributeFlags; }
		public void SetAttributeFlags(int value) { attributeFlags = value; }

		public DateTime GetModified() { return modified; }
		public void SetModified(DateTime value) { modified = value; }

		public long GetCompressedSize() { return compressedSize; }
		public void SetCompressedSize(long value) { compressedSize = value; }

		public long GetSize() { return size; }
		public void SetSize(long value) { size = value; }

		public long GetCrc() { return crc; }
		public void SetCrc(long value) { crc = value; }

		public string GetPassword() { return password; }
		/// <summary>
		/// Null becomes an empty string, so GetPassword never returns null.
		/// </summary>
		public void SetPassword(string value) { password = value ?? ""; }

		/// <summary>
		/// The custom salt when one is set, else the salt read from the archive.
		/// </summary>
		public byte[] GetSalt() { return customSalt ?? salt; }
		public void SetSalt(byte[] value) { salt = value; }
		/// <summary>
		/// Once set, this salt hides the stored one in GetSalt. Passing null makes GetSalt fall
		/// back to the stored salt again.
		/// </summary>
		public void SetCustomSalt(byte[] value) { customSalt = value; }

		public int GetKeyStrength() { return keyStrength; }
		public void SetKeyStrength(int value) { keyStrength = value; }

		public bool GetUniqueAesKeys() { return uniqueAesKeys; }
		public void SetUniqueAesKeys(bool value) { uniqueAesKeys = value; }

		public int GetCompressionLevel() { return compressionLevel; }
		public void SetCompressionLevel(int value) { compressionLevel = value; }

		public string GetComment() { return comment; }
		public void SetComment(string value) { comment = value ?? ""; }
	}

	/// <summary>
	/// Adds no members to ItemList&lt;ArchiveItem&gt;.
	/// </summary>
	internal sealed class ArchiveItemList : ItemList<ArchiveItem>
	{
	}
}
