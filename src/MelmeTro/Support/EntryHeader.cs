namespace MelmeTro.Support
{
	/// <summary>
	/// One zip entry's header fields. The internal fields keep what the central directory needs
	/// to be written again (raw name, flags, other extra fields, the local header's offset).
	/// </summary>
	internal sealed class EntryHeader
	{
		private readonly string name;
		private long lastModified = 0;
		private int externalAttributes = 0;
		private string comment = "";
		private bool textMode = false;
		private int method = 8;
		private int versionNeeded = 20;
		private long compressedSize = -1;
		private long size = -1;
		private int compressionLevel = 4;
		private string textEncoding = "";
		private string password = "";
		private bool encrypted = false;
		private bool uniqueAesKeys = false;
		private byte[] salt = null;
		private long crc = 0;
		private bool useModifiedByte = false;
		private int keyStrength = 0;
		private bool zip64 = false;

		internal int Flags;
		internal int VersionMadeBy = 63;
		internal int AesVersion;
		internal byte[] NameBytes;
		internal byte[] CommentBytes = new byte[0];
		internal byte[] Extra = new byte[0];
		internal long Offset;

		public EntryHeader(string name)
		{
			this.name = name;
		}

		public string GetName() { return name; }

		public long GetLastModified() { return lastModified; }
		public void SetLastModified(long value) { lastModified = value; }

		public int GetExternalAttributes() { return externalAttributes; }
		public void SetExternalAttributes(int value) { externalAttributes = value; }

		public string GetComment() { return comment; }
		public void SetComment(string value) { comment = value ?? ""; }

		public bool GetTextMode() { return textMode; }
		public void SetTextMode(bool value) { textMode = value; }

		public int GetMethod() { return method; }
		public void SetMethod(int value) { method = value; }

		public int GetVersionNeeded() { return versionNeeded; }
		public void SetVersionNeeded(int value) { versionNeeded = value; }

		public long GetCompressedSize() { return compressedSize; }
		public void SetCompressedSize(long value) { compressedSize = value; }

		public long GetSize() { return size; }
		public void SetSize(long value) { size = value; }

		public int GetCompressionLevel() { return compressionLevel; }
		public void SetCompressionLevel(int value) { compressionLevel = value; }

		public string GetTextEncoding() { return textEncoding; }
		public void SetTextEncoding(string value) { textEncoding = value ?? ""; }

		public string GetPassword() { return password; }
		public void SetPassword(string value) { password = value ?? ""; }

		public bool IsEncrypted() { return encrypted; }
		public void SetEncrypted(bool value) { encrypted = value; }

		public bool GetUniqueAesKeys() { return uniqueAesKeys; }
		public void SetUniqueAesKeys(bool value) { uniqueAesKeys = value; }

		public byte[] GetSalt() { return salt; }
		public void SetSalt(byte[] value) { salt = value; }

		public long GetCrc() { return crc; }
		public void SetCrc(long value) { crc = value; }

		public bool GetUseModifiedByte() { return useModifiedByte; }
		public void SetUseModifiedByte(bool value) { useModifiedByte = value; }

		/// <summary>
		/// AES key strength in bits (128, 192 or 256); 1, 2 and 3 (the codes of the AES extra
		/// field) stand for the same; 0 means classic encryption.
		/// </summary>
		public int GetKeyStrength() { return keyStrength; }
		public void SetKeyStrength(int value) { keyStrength = value > 0 && value <= 3 ? 64 + 64 * value : value; }

		public bool IsZip64() { return zip64; }
		public void SetZip64(bool value) { zip64 = value; }

		public bool IsAes()
		{
			return encrypted && keyStrength != 0;
		}

		/// <summary>
		/// The DOS attribute bits of the external attributes (1 read-only, 2 hidden, 4 system, 16
		/// directory, 32 archive); a name ending in '/' is a directory.
		/// </summary>
		public int GetAttributeFlags()
		{
			return (externalAttributes & 0x37) | (name.EndsWith("/") ? 16 : 0);
		}
	}
}
