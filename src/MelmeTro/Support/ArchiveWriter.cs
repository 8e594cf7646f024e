/*
 * Reads zip archives and lets an existing archive file take more entries. ArchiveWriter finds the
 * end record, or its Zip64 form, and parses every directory entry into an EntryHeader. It serves
 * entry data through a chain: EntryInput reads and decrypts the stored bytes, a deflate, BZip2 or
 * PPMd decompressor expands them, and CRC and position wrappers sit on top. Every read goes
 * through the one shared source, which is repositioned before each read. StreamingArchiveWriter
 * reuses the parsed directory, saves the bytes from the old directory onward, and hands writing to
 * a PlainStream that starts at the old directory offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.PPMd;

namespace MelmeTro.Support
{
	/// <summary>
	/// Reads a zip archive (a file, a stream's bytes or a byte array): its central directory at
	/// construction, an entry's data through GetEntryStream (decrypted, decompressed and checked
	/// against its CRC at close); RemoveEntries rewrites the file without the marked entries.
	/// </summary>
	internal class ArchiveWriter
	{
		private readonly string path;
		private readonly byte[] data;
		private readonly string encoding;
		private readonly bool ignoreVersion;
		private Stream source;
		private byte[] password = new byte[0];
		/// <summary>
		/// Filled by ReadDirectory in directory order. RemoveEntries replaces its contents with the
		/// kept entries, and StreamingArchiveWriter copies it into its output.
		/// </summary>
		protected readonly List<EntryHeader> entries = new List<EntryHeader>();

		// where the central directory starts
		internal long DirectoryOffset;

		internal string Comment = "";

		public ArchiveWriter(string path, string encoding, ArchiveCallback callback, bool ignoreVersion) : this(path, null, encoding, ignoreVersion)
		{
		}

		/// <summary>
		/// The whole stream is read into memory first, so path stays null: CanAppend gives false
		/// and RemoveEntries refuses this archive.
		/// </summary>
		public ArchiveWriter(DataStream stream, string encoding, ArchiveCallback callback, bool ignoreVersion) : this(null, ReadAll(stream), encoding, ignoreVersion)
		{
		}

		public ArchiveWriter(byte[] data, string encoding, ArchiveCallback callback, bool ignoreVersion) : this(null, data, encoding, ignoreVersion)
		{
		}

		/// <summary>
		/// The public constructors set only one of path and data. The source must be opened before
		/// ReadDirectory, because every read goes through it.
		/// </summary>
		private ArchiveWriter(string path, byte[] data, string encoding, bool ignoreVersion)
		{
			this.path = path;
			this.data = data;
			this.encoding = encoding ?? "";
			this.ignoreVersion = ignoreVersion;
			OpenRead();
			ReadDirectory();
		}

		public int EntryCount
		{
			get { return entries.Count; }
		}

		public EntryHeader GetEntry(int index)
		{
			return entries[index];
		}

		public void SetPassword(byte[] value)
		{
			password = value;
		}

		public bool CanAppend()
		{
			return path != null;
		}

		public void OpenRead()
		{
			if(source == null)
			{
				// The file is shared for reading, writing and deleting, and the byte array is
				// wrapped as a non-writable MemoryStream.
				source = path != null ? (Stream)new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete) : new MemoryStream(data, false);
			}
		}

		public void CloseRead()
		{
			if(source != null)
			{
				source.Close();
				source = null;
			}
		}

		public virtual void Close()
		{
			CloseRead();
		}

		private static byte[] ReadAll(DataStream stream)
		{
			MemoryStream bytes = new MemoryStream();
			byte[] buffer = new byte[ArchiveBase.BufferSize];
			int read;
			// The loop ends only when Read returns -1; a return of 0 keeps it looping.
			while((read = stream.Read(buffer, 0, buffer.Length)) != -1)
			{
				bytes.Write(buffer, 0, read);
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// Loops because a single Read may return fewer bytes than asked, and a file that ends
		/// early raises error 156. It moves source.Position, so any other reader must seek again
		/// before reading.
		/// </summary>
		protected byte[] ReadAt(long at, int count)
		{
			byte[] buffer = new byte[count];
			source.Position = at;
			int done = 0;
			int read;
			while(done < count && (read = source.Read(buffer, done, count - done)) > 0)
			{
				done += read;
			}
			if(done < count)
			{
				throw new ArchiveException(156, "Unexpected EOF in archive.");
			}
			return buffer;
		}

		private void ReadDirectory()
		{
			long length = source.Length;
			// The end record is 22 bytes plus a comment of at most 65535 bytes, so it lies within
			// this tail. A shorter file is read whole.
			int tailLength = (int)Math.Min(length, 22 + 0xFFFF);
			byte[] tail = ReadAt(length - tailLength, tailLength);
			// Scanning starts at the last place a 22-byte record fits and moves backwards, so the
			// signature nearest the end of the file wins.
			int at = tailLength - 22;
			while(at >= 0 && BitConverter.ToInt32(tail, at) != 0x06054b50)
			{
				at--;
			}
			if(at < 0)
			{
				throw new ArchiveException(101, "The file is not a zip archive.");
			}
			// Within the end record, the entry count is at offset 10, the directory size at 12,
			// the directory offset at 16 and the comment length at 20. The comment length is
			// clipped to what the tail actually holds.
			long count = BitConverter.ToUInt16(tail, at + 10);
			long size = BitConverter.ToUInt32(tail, at + 12);
			DirectoryOffset = BitConverter.ToUInt32(tail, at + 16);
			Comment = EntryOutput.TextEncoding(encoding, encoding == "").GetString(tail, at + 22, Math.Min(BitConverter.ToUInt16(tail, at + 20), tailLength - at - 22));
			// bytes placed before the archive shift every offset
			long shift = length - tailLength + at - size - DirectoryOffset;
			// A Zip64 locator sits in the 20 bytes just before the end record. Its offset at +8
			// points to the 56-byte Zip64 record, whose 64-bit count, size and offset replace the
			// 32-bit ones. Shift becomes 0 because those offsets are used as they stand.
			if(at >= 20 && BitConverter.ToInt32(tail, at - 20) == 0x07064b50)
			{
				byte[] record = ReadAt(BitConverter.ToInt64(tail, at - 12), 56);
				count = BitConverter.ToInt64(record, 32);
				size = BitConverter.ToInt64(record, 40);
				DirectoryOffset = BitConverter.ToInt64(record, 48);
				shift = 0;
			}
			// Example: an end record at file position 1000, with a 200-byte directory recorded at
			// 700, means the directory really starts at 800. Shift is then 100, and every entry
			// offset also gains 100.
			DirectoryOffset += shift;
			byte[] directory = ReadAt(DirectoryOffset, (int)size);
			int position = 0;
			for(long index = 0; index < count; index++)
			{
				// Each entry must begin with the central header signature; a mismatch means the
				// count or sizes do not match the bytes.
				if(BitConverter.ToInt32(directory, position) != 0x02014b50)
				{
					throw new ArchiveException(101, "The central directory of the archive is damaged.");
				}
				int flags = BitConverter.ToUInt16(directory, position + 8);
				int nameLength = BitConverter.ToUInt16(directory, position + 28);
				int extraLength = BitConverter.ToUInt16(directory, position + 30);
				int commentLength = BitConverter.ToUInt16(directory, position + 32);
				// Flag bit 11 (0x800) marks a UTF-8 name and comment, and that bit is what decides
				// the encoding for this entry.
				System.Text.Encoding text = EntryOutput.TextEncoding(encoding, (flags & 0x800) != 0);
				EntryHeader header = new EntryHeader(text.GetString(directory, position + 46, nameLength));
				header.NameBytes = PasswordUtil.Truncate(nameLength, Slice(directory, position + 46));
				header.Flags = flags;
				header.VersionMadeBy = BitConverter.ToUInt16(directory, position + 4);
				header.SetVersionNeeded(BitConverter.ToUInt16(directory, position + 6));
				header.SetMethod(BitConverter.ToUInt16(directory, position + 10));
				header.SetLastModified(BitConverter.ToUInt32(directory, position + 12));
				header.SetCrc(BitConverter.ToUInt32(directory, position + 16));
				header.SetCompressedSize(BitConverter.ToUInt32(directory, position + 20));
				header.SetSize(BitConverter.ToUInt32(directory, position + 24));
				header.SetTextMode((BitConverter.ToUInt16(directory, position + 36) & 1) != 0);
				header.SetExternalAttributes(BitConverter.ToInt32(directory, position + 38));
				header.Offset = BitConverter.ToUInt32(directory, position + 42);
				header.SetEncrypted((flags & 1) != 0);
				header.CommentBytes = PasswordUtil.Truncate(commentLength, Slice(directory, position + 46 + nameLength + extraLength));
				header.SetComment(text.GetString(header.CommentBytes));
				MemoryStream kept = new MemoryStream();
				int end = position + 46 + nameLength + extraLength;
				// Extra fields are laid out as a 2-byte id, a 2-byte size and then the data. The
				// walk stops once fewer than 4 bytes remain before the entry comment.
				for(int field = position + 46 + nameLength; field + 4 <= end; field += 4 + BitConverter.ToUInt16(directory, field + 2))
				{
					int id = BitConverter.ToUInt16(directory, field);
					if(id == 1)
					{
						// Zip64 values, present for the fields that hold 0xFFFFFFFF
						int value = field + 4;
						// Zip64 values appear in the order size, compressed size, offset, and only
						// for fields that hold 0xFFFFFFFF. If only the offset is saturated, the
						// first 8 bytes are read as the offset.
						if(header.GetSize() == 0xFFFFFFFFL)
						{
							header.SetSize(BitConverter.ToInt64(directory, value));
							value += 8;
						}
						if(header.GetCompressedSize() == 0xFFFFFFFFL)
						{
							header.SetCompressedSize(BitConverter.ToInt64(directory, value));
							value += 8;
						}
						if(header.Offset == 0xFFFFFFFFL)
						{
							header.Offset = BitConverter.ToInt64(directory, value);
						}
						header.SetZip64(true);
						// Skips writing the field to kept, so Extra holds every field except the
						// Zip64 one.
						continue;
					}
					// For an AES field, the version is read at +4 and the key strength byte at +8.
					// The method at +9 replaces the method taken from the fixed header.
					if(id == 0x9901)
					{
						header.AesVersion = BitConverter.ToUInt16(directory, field + 4);
						header.SetKeyStrength(directory[field + 8]);
						header.SetMethod(BitConverter.ToUInt16(directory, field + 9));
					}
					kept.Write(directory, field, 4 + BitConverter.ToUInt16(directory, field + 2));
				}
				header.Extra = kept.ToArray();
				// Applied after any Zip64 offset as well. Shift is 0 when a Zip64 end record was
				// found.
				header.Offset += shift;
				// The low byte of the version needed is the zip version times ten. Anything above
				// 63 stops the whole load unless ignoreVersion is set.
				if((header.GetVersionNeeded() & 0xFF) > 63 && !ignoreVersion)
				{
					throw new ArchiveException(103, "The archive needs a newer version to extract " + header.GetName() + ".");
				}
				if(header.IsAes())
				{
					// The AES salt is the first part of the entry data, so each AES entry costs
					// one local-header read here.
					header.SetSalt(ReadAt(DataStart(header), EntryCipher.SaltLength(header.GetKeyStrength())));
				}
				entries.Add(header);
				// The next entry follows this entry's comment.
				position = end + commentLength;
			}
		}

		private static byte[] Slice(byte[] value, int start)
		{
			byte[] result = new byte[value.Length - start];
			Array.Copy(value, start, result, 0, result.Length);
			return result;
		}

		/// <summary>
		/// The local header's name and extra lengths, at +26 and +28, can differ from the
		/// directory's. The data therefore starts 30 bytes plus both local lengths after the header
		/// offset.
		/// </summary>
		private long DataStart(EntryHeader header)
		{
			byte[] local = ReadAt(header.Offset, 30);
			if(BitConverter.ToInt32(local, 0) != 0x04034b50)
			{
				throw new ArchiveException(101, "The local header of " + header.GetName() + " is damaged.");
			}
			return header.Offset + 30 + BitConverter.ToUInt16(local, 26) + BitConverter.ToUInt16(local, 28);
		}

		public DataStream GetEntryStream(int index)
		{
			EntryHeader header = entries[index];
			// Reopens the source if CloseRead released it, for example after RemoveEntries.
			OpenRead();
			long start = DataStart(header);
			long length = header.GetCompressedSize();
			EntryCipher cipher = null;
			bool checkCrc = true;
			if(header.IsEncrypted())
			{
				if(password.Length == 0)
				{
					throw new ArchiveException(105, "A password is required to extract " + header.GetName() + ".");
				}
				bool valid;
				if(header.IsAes())
				{
					// AES data is laid out as salt, a 2-byte verifier, the encrypted bytes, then a
					// 10-byte authentication code. Length therefore loses saltLength + 12: a
					// 16-byte salt removes 28 bytes.
					int saltLength = EntryCipher.SaltLength(header.GetKeyStrength());
					cipher = new EntryCipher(password, header.GetSalt(), header.GetKeyStrength());
					byte[] verifier = ReadAt(start + saltLength, 2);
					valid = verifier[0] == cipher.Verifier[0] && verifier[1] == cipher.Verifier[1];
					start += saltLength + 2;
					length -= saltLength + 12;
					// AE-2 entries carry no CRC
					checkCrc = header.AesVersion != 2;
				}
				else
				{
					// The 12-byte header is decrypted with the same cipher that later decrypts the
					// data, so this step must come first to leave the keys in the right state. Its
					// last byte must match the CRC's high byte, or, when flag bit 3 is set, the
					// second byte of the time.
					byte[] head = ReadAt(start, 12);
					cipher = new EntryCipher(password);
					cipher.Transform(head, 0, 12, false);
					valid = head[11] == (byte)((header.Flags & 8) != 0 ? header.GetLastModified() >> 8 : header.GetCrc() >> 24);
					start += 12;
					length -= 12;
				}
				if(!valid)
				{
					throw new ArchiveException(105, "The password is incorrect for " + header.GetName() + ".");
				}
			}
			// The AES authentication code is read from just past the data before streaming begins.
			// EntryInput seeks again on every read, so moving the source here does no harm.
			Stream input = new EntryInput(this, start, length, cipher, header.IsAes() ? ReadAt(start + length, 10) : null);
			Stream stream;
			// Method 0 is stored, 8 deflate, 12 BZip2 and 98 PPMd. For PPMd, the 2 property bytes
			// come before the compressed data and are read from the input first.
			switch(header.GetMethod())
			{
				case 0 :
					stream = input;
					break;
				case 8 :
					stream = new DeflateStream(input, CompressionMode.Decompress);
					break;
				case 12 :
					stream = new BZip2Stream(input, SharpCompress.Compressors.CompressionMode.Decompress, false);
					break;
				case 98 :
					byte[] properties = new byte[2];
					input.Read(properties, 0, 2);
					stream = new PpmdStream(new PpmdProperties(properties), input, false);
					break;
				default :
					throw new ArchiveException(102, "Compression method " + header.GetMethod() + " is not supported.");
			}
			// For AE-2 entries checkCrc is false, so only the authentication code in EntryInput
			// guards their data.
			return new PositionStream(new CrcCheckedStream(new PassThroughStream(stream), header.GetCrc(), checkCrc));
		}

		/// <summary>
		/// Copies the kept entries' bytes into a new file, writes their directory after them and
		/// puts the new file in place of the old one.
		/// </summary>
		public void RemoveEntries(bool[] remove, ArchiveFile owner)
		{
			// Only a file-backed archive can be rewritten.
			if(path == null)
			{
				throw new ArchiveException(122, "Delete not supported for in-memory archives.");
			}
			OpenRead();
			// Each entry's span ends at the next higher entry offset or at the directory, which
			// covers the local header, the data and any descriptor without parsing them. Example:
			// offsets 0, 500 and 300 with the directory at 900 give the spans 0–300, 500–900 and
			// 300–500.
			long[] ends = new long[entries.Count];
			for(int index = 0; index < entries.Count; index++)
			{
				ends[index] = DirectoryOffset;
				foreach(EntryHeader other in entries)
				{
					if(other.Offset > entries[index].Offset && other.Offset < ends[index])
					{
						ends[index] = other.Offset;
					}
				}
			}
			List<EntryHeader> kept = new List<EntryHeader>();
			// The temporary name is fixed, and FileMode.Create overwrites any file already there.
			string temp = path + ".tmp";
			using(FileStream output = new FileStream(temp, FileMode.Create))
			{
				byte[] buffer = new byte[65536];
				for(int index = 0; index < entries.Count; index++)
				{
					if(remove[index])
					{
						continue;
					}
					EntryHeader header = entries[index];
					long at = header.Offset;
					// The header now holds its position in the new file, which BuildDirectory
					// later writes into the directory.
					header.Offset = output.Position;
					while(at < ends[index])
					{
						// Seeks before each read because the shared source may have moved.
						source.Position = at;
						int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, ends[index] - at));
						if(read <= 0)
						{
							throw new ArchiveException(156, "Unexpected EOF in archive.");
						}
						output.Write(buffer, 0, read);
						at += read;
					}
					kept.Add(header);
				}
				// The new directory follows the last copied byte.
				DirectoryOffset = output.Position;
				byte[] directory = EntryOutput.BuildDirectory(kept, DirectoryOffset, Comment, encoding, false);
				output.Write(directory, 0, directory.Length);
			}
			// The source must be closed before the old file can be deleted and replaced.
			CloseRead();
			File.Delete(path);
			File.Move(temp, path);
			// Indexes shift: after removing index 1, the entry that was at 3 is now at 2.
			entries.Clear();
			entries.AddRange(kept);
		}

		/// <summary>
		/// An entry's stored bytes, decrypted; for AES the authentication code is compared when
		/// the stream is closed (error 127).
		/// </summary>
		private sealed class EntryInput : Stream
		{
			private readonly ArchiveWriter archive;
			private readonly long end;
			private readonly EntryCipher cipher;
			private byte[] authCode;
			private long position;

			public EntryInput(ArchiveWriter archive, long start, long length, EntryCipher cipher, byte[] authCode)
			{
				this.archive = archive;
				position = start;
				end = start + length;
				this.cipher = cipher;
				this.authCode = authCode;
			}

			/// <summary>
			/// Clamps count to the bytes left, so reading returns 0 at the end of the entry rather
			/// than running into the authentication code or the next entry.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count)
			{
				count = (int)Math.Min(count, end - position);
				if(count <= 0)
				{
					return 0;
				}
				archive.source.Position = position;
				int read = archive.source.Read(buffer, offset, count);
				position += read;
				if(cipher != null)
				{
					// Decrypts in place, and only the bytes actually read.
					cipher.Transform(buffer, offset, read, false);
				}
				return read;
			}

			/// <summary>
			/// authCode is cleared first, so a second Dispose skips the check. The remaining data
			/// is drained so the cipher's code covers every byte even if the caller stopped early,
			/// and then each byte is compared with the stored code.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				if(disposing && authCode != null)
				{
					byte[] expected = authCode;
					authCode = null;
					byte[] rest = new byte[ArchiveBase.BufferSize];
					while(Read(rest, 0, rest.Length) > 0)
					{
					}
					byte[] code = cipher.AuthCode();
					for(int index = 0; index < code.Length; index++)
					{
						if(code[index] != expected[index])
						{
							throw new ArchiveException(127, "The authentication code is incorrect.");
						}
					}
				}
				base.Dispose(disposing);
			}

			public override bool CanRead { get { return true; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return false; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
			public override void Flush() { }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }
			public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		}
	}

	/// <summary>
	/// Opens an existing archive file to append entries: new entries go where the old central
	/// directory began, and Finish writes the directory of old and new entries. Discard (or Close
	/// before Finish) puts the old directory back.
	/// </summary>
	internal sealed class StreamingArchiveWriter : ArchiveWriter, EntryWriter
	{
		private readonly string path;
		private readonly StreamCodec codec;
		private readonly string encoding;
		private PlainStream output;
		/// <summary>
		/// Bytes from the old directory to the end of the file, kept so Discard can restore them.
		/// </summary>
		private byte[] tail;
		private bool finished = false;

		public StreamingArchiveWriter(string path, StreamCodec codec, string encoding, ArchiveCallback callback) : base(path, encoding, callback, false)
		{
			this.path = path;
			this.codec = codec;
			this.encoding = encoding;
		}

		/// <summary>
		/// Created on the first write call. The tail must be saved before new entries overwrite the
		/// file from DirectoryOffset on. The old entries are copied into the output so that Finish
		/// lists both old and new.
		/// </summary>
		private PlainStream Output()
		{
			if(output == null)
			{
				OpenRead();
				tail = ReadAt(DirectoryOffset, (int)(new FilePath(path).Length() - DirectoryOffset));
				CloseRead();
				output = new PlainStream(new RandomAccessFile(new FilePath(path), "rw"), codec, encoding);
				output.Entries.AddRange(entries);
				output.SetComment(Comment);
				output.SetStartOffset(DirectoryOffset);
			}
			return output;
		}

		public void BeginEntry(EntryHeader header) { Output().BeginEntry(header); }

		public void Write(byte[] buffer, int offset, int count) { Output().Write(buffer, offset, count); }

		public void EndEntry() { Output().EndEntry(); }

		public void SetLevel(int value) { Output().SetLevel(value); }

		public void SetComment(string value) { Output().SetComment(value); }

		public void SetZip64(bool value) { Output().SetZip64(value); }

		// appending always starts at the old directory
		public void SetStartOffset(long value)
		{
		}

		/// <summary>
		/// Ignored here.
		/// </summary>
		public void SetWriteHeaders(bool value)
		{
		}

		/// <summary>
		/// Marks the append as complete, so Close does not restore the old directory.
		/// </summary>
		public void Finish()
		{
			Output().Finish();
			finished = true;
		}

		/// <summary>
		/// Nothing to restore if no write call ever created the output. Otherwise the saved tail
		/// goes back at DirectoryOffset and the file is cut after it, which drops any appended
		/// bytes.
		/// </summary>
		public void Discard()
		{
			if(output == null)
			{
				return;
			}
			output.Close();
			output = null;
			using(FileStream file = new FileStream(path, FileMode.Open, FileAccess.Write))
			{
				file.Position = DirectoryOffset;
				file.Write(tail, 0, tail.Length);
				file.SetLength(file.Position);
			}
		}

		/// <summary>
		/// Discard or output.Close runs first; base.Close then releases the read source.
		/// </summary>
		public override void Close()
		{
			if(output != null && !finished)
			{
				Discard();
			}
			else if(output != null)
			{
				output.Close();
				output = null;
			}
			base.Close();
		}
	}
}
