/*
 * Builds a zip archive in one pass. BeginEntry writes an entry's local header and any encryption
 * header, Write sends data through the CRC, the codec and the optional cipher, EndEntry drains the
 * codec and records the CRC and sizes, and Finish appends the central directory and end records.
 * All bytes pass through Emit, which advances one position counter, and entry offsets, compressed
 * sizes and the directory start are all read from it. Subclasses decide where bytes go and whether
 * earlier bytes can be rewritten. Each file entry needs BeginEntry, its Writes and then EndEntry,
 * with Finish after the last entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MelmeTro.Support
{
	/// <summary>
	/// Writes zip entries one after the other, then the central directory at Finish.
	/// </summary>
	internal interface EntryWriter
	{
		void BeginEntry(EntryHeader header);

		void Write(byte[] buffer, int offset, int count);

		void EndEntry();

		void Finish();

		void Close();

		void SetLevel(int value);

		void SetStartOffset(long value);

		void SetWriteHeaders(bool value);

		void SetComment(string value);

		void SetZip64(bool value);
	}

	/// <summary>
	/// The zip writer shared by PlainStream (seekable: sizes and CRC are patched into the local
	/// header) and EncryptedStream (streamed: they follow the data in a data descriptor).
	/// Codecs that push their output (IStreamSink) deliver it through OnDataWritten.
	/// </summary>
	internal abstract class EntryOutput : EntryWriter, IDataSink
	{
		/// <summary>
		/// Push-style codecs (IStreamSink) are given this object in the constructor, so their
		/// output also arrives through OnDataWritten.
		/// </summary>
		private readonly StreamCodec codec;
		private readonly string encoding;
		/// <summary>
		/// Scratch space for pull-style codec output, reused by Write and EndEntry.
		/// </summary>
		private readonly byte[] buffer = new byte[ArchiveBase.BufferSize];
		internal readonly List<EntryHeader> Entries = new List<EntryHeader>();
		/// <summary>
		/// Absolute archive offset of the next byte, including any start offset; Emit is the only
		/// place it grows.
		/// </summary>
		private long position = 0;
		private string comment = "";
		private bool zip64 = false;
		/// <summary>
		/// Passed on to a StoredEncoder codec at the start of each compressed entry.
		/// </summary>
		private int level = 4;

		private EntryHeader current;
		private Crc32 crc;
		private long size;
		/// <summary>
		/// Position just after the local header; EndEntry takes the compressed size as position
		/// minus this, so an encryption header, salt, verifier and auth code are all counted in it.
		/// </summary>
		private long dataStart;
		/// <summary>
		/// Chosen per entry in BeginEntry; it decides whether EndEntry appends a data descriptor or
		/// patches the local header.
		/// </summary>
		private bool descriptor;
		private EntryCipher cipher;
		/// <summary>
		/// The AES salt of the previous entry, reused by later entries unless they ask for unique
		/// keys or need a different salt length.
		/// </summary>
		private byte[] lastSalt;

		protected EntryOutput(StreamCodec codec, string encoding)
		{
			this.codec = codec;
			// An empty encoding string means no named encoding, so names fall back to UTF-8 or
			// Latin-1 as TextEncoding decides.
			this.encoding = encoding ?? "";
			if(codec is IStreamSink)
			{
				((IStreamSink)codec).SetSink(this);
			}
		}

		protected abstract void WriteRaw(byte[] buffer, int offset, int count);

		protected virtual bool CanPatch()
		{
			return false;
		}

		protected virtual void Patch(long at, byte[] data)
		{
		}

		public abstract void Close();

		public void SetLevel(int value)
		{
			level = value;
		}

		public virtual void SetStartOffset(long value)
		{
			position = value;
		}

		// headers are always written
		public void SetWriteHeaders(bool value)
		{
		}

		public void SetComment(string value)
		{
			comment = value ?? "";
		}

		public void SetZip64(bool value)
		{
			zip64 = value;
		}

		/// <summary>
		/// Names are written in the named encoding, else in UTF-8 with flag bit 11 when they are
		/// not plain ASCII; a name without that flag is read as Latin-1.
		/// </summary>
		internal static Encoding TextEncoding(string name, bool utf8)
		{
			// Code page 28591 is ISO-8859-1. The named encoding is used only when utf8 is false
			// and name is non-empty.
			return utf8 ? Encoding.UTF8 : name == "" ? Encoding.GetEncoding(28591) : Encoding.GetEncoding(name);
		}

		private void Emit(byte[] data, int offset, int count)
		{
			WriteRaw(data, offset, count);
			position += count;
		}

		/// <summary>
		/// Cipher output and raw entry data both pass through here before Emit, so encryption
		/// covers stored and compressed data alike.
		/// </summary>
		public void OnDataWritten(byte[] data, int offset, int count)
		{
			if(count == 0)
			{
				return;
			}
			// Encrypts a copy so the caller's buffer (user data or the shared codec buffer) is
			// left unchanged.
			if(cipher != null)
			{
				byte[] copy = new byte[count];
				Array.Copy(data, offset, copy, 0, count);
				cipher.Transform(copy, 0, count, true);
				data = copy;
				offset = 0;
			}
			Emit(data, offset, count);
		}

		public void BeginEntry(EntryHeader header)
		{
			// CreateEntry sets both sizes to 0 only for a directory, which gets no data and no EndEntry.
			bool directory = header.GetSize() == 0 && header.GetCompressedSize() == 0;
			string name = header.GetName() + (directory && !header.GetName().EndsWith("/") ? "/" : "");
			// True only without a named encoding and when the name has non-ASCII characters; for
			// example "é" is 1 char but 2 UTF-8 bytes.
			bool utf8 = encoding == "" && Encoding.UTF8.GetByteCount(name) != name.Length;
			Encoding text = TextEncoding(encoding, utf8);
			int method = header.GetMethod();
			bool aes = header.IsAes();
			bool large = zip64 || header.IsZip64();
			current = header;
			crc = new Crc32();
			size = 0;
			cipher = null;
			// A descriptor is used when the output cannot be patched, or for traditional (non-AES)
			// encryption with GetUseModifiedByte. Directories never get one.
			descriptor = !directory && (!CanPatch() || (header.IsEncrypted() && !aes && header.GetUseModifiedByte()));
			// Taken before anything of this entry is written, so it is the offset of the local
			// header signature.
			header.Offset = position;
			header.NameBytes = text.GetBytes(name);
			header.CommentBytes = text.GetBytes(header.GetComment());
			// Bit 11 marks UTF-8 names, bit 3 means sizes and CRC follow the data, and bit 0 means
			// encrypted.
			header.Flags = (utf8 ? 0x800 : 0) | (descriptor ? 8 : 0) | (header.IsEncrypted() ? 1 : 0);
			header.SetZip64(large);
			header.Extra = new byte[0];
			if(aes)
			{
				// AE-1: the CRC is kept; strength code 1, 2 or 3; then the real method
				header.AesVersion = 1;
				// Extra field 0x9901, data length 7, vendor version 1, "AE", then the strength
				// code: 128-bit keys give 128/64-1 = 1, 192 gives 2 and 256 gives 3. The last two
				// bytes are the real compression method.
				header.Extra = new byte[] { 0x01, 0x99, 7, 0, 1, 0, (byte)'A', (byte)'E', (byte)(header.GetKeyStrength() / 64 - 1), (byte)method, (byte)(method >> 8) };
			}
			// Raises the version needed to what the features require, checked in order: method 98
			// gives 63, AES 51, method 12 46, Zip64 45, method 8 20, and anything else 10.
			header.SetVersionNeeded(Math.Max(header.GetVersionNeeded(), method == 98 ? 63 : aes ? 51 : method == 12 ? 46 : large ? 45 : method == 8 ? 20 : 10));

			MemoryStream bytes = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(bytes);
			writer.Write(0x04034b50);
			writer.Write((short)header.GetVersionNeeded());
			writer.Write((short)header.Flags);
			writer.Write((short)(aes ? 99 : method));
			writer.Write((int)header.GetLastModified());
			// CRC and sizes are zero or 0xFFFFFFFF placeholders here, to be filled in by Patch or
			// replaced by a data descriptor.
			writer.Write(0);
			writer.Write(large ? -1 : 0);
			writer.Write(large ? -1 : 0);
			writer.Write((short)header.NameBytes.Length);
			// 20 is the Zip64 block written below: a 4-byte tag and length plus two 8-byte sizes.
			writer.Write((short)((large ? 20 : 0) + header.Extra.Length));
			writer.Write(header.NameBytes);
			if(large)
			{
				// The Zip64 block comes before header.Extra, so EndEntry can find its sizes at
				// offset 30 + 4 + name length.
				writer.Write((short)1);
				writer.Write((short)16);
				writer.Write(0L);
				writer.Write(0L);
			}
			writer.Write(header.Extra);
			Emit(bytes.ToArray(), 0, (int)bytes.Length);
			dataStart = position;

			// A directory is complete after its header: CRC 0, recorded in Entries, and no
			// EndEntry follows.
			if(directory)
			{
				header.SetCrc(0);
				Entries.Add(header);
				current = null;
				return;
			}
			if(header.IsEncrypted())
			{
				byte[] password = header.GetTextEncoding() == "" ? PasswordUtil.ToBytes(header.GetPassword()) : PasswordUtil.ToBytes(header.GetPassword(), header.GetTextEncoding());
				if(aes)
				{
					int saltLength = EntryCipher.SaltLength(header.GetKeyStrength());
					byte[] salt = header.GetSalt();
					if(salt != null && salt.Length > 0)
					{
						// A preset salt is used as given, brought to the length the key strength
						// needs by PadTo.
						salt = PasswordUtil.PadTo(saltLength, salt);
					}
					else if(header.GetUniqueAesKeys() || lastSalt == null || lastSalt.Length != saltLength)
					{
						salt = new byte[saltLength];
						RandomNumberGenerator.Create().GetBytes(salt);
					}
					else
					{
						salt = lastSalt;
					}
					lastSalt = salt;
					header.SetSalt(salt);
					cipher = new EntryCipher(password, salt, header.GetKeyStrength());
					Emit(salt, 0, salt.Length);
					// The 2-byte password verifier follows the salt and precedes the encrypted
					// data.
					Emit(cipher.Verifier, 0, 2);
				}
				else
				{
					// the last header byte lets a reader check the password
					byte[] head = new byte[12];
					RandomNumberGenerator.Create().GetBytes(head);
					// The password check byte is the high byte of the modification time when a
					// descriptor is used, or else the top byte of the CRC the header holds at this
					// point.
					head[11] = (byte)(descriptor ? header.GetLastModified() >> 8 : header.GetCrc() >> 24);
					cipher = new EntryCipher(password);
					// The 12-byte header is encrypted with the same cipher state that then goes on
					// to the entry data, so it must be written first.
					cipher.Transform(head, 0, 12, true);
					Emit(head, 0, 12);
				}
			}
			if(method != 0)
			{
				if(codec is StoredEncoder)
				{
					((StoredEncoder)codec).Level = level;
				}
				// Stored entries (method 0) bypass the codec, so only compressed entries reset it.
				codec.Reset();
			}
		}

		public void Write(byte[] data, int offset, int count)
		{
			// CRC and uncompressed size are taken over the caller's bytes before compression or
			// encryption.
			crc.Update(data, offset, count);
			size += count;
			if(current.GetMethod() == 0)
			{
				OnDataWritten(data, offset, count);
				return;
			}
			codec.SetInput(data, offset, count);
			int written;
			// Pulls output until the codec returns 0 bytes for this input; more may stay buffered
			// inside it until EndEntry.
			do
			{
				written = codec.Process(buffer, 0, buffer.Length);
				OnDataWritten(buffer, 0, written);
			}
			while(written > 0);
		}

		public void EndEntry()
		{
			EntryHeader header = current;
			if(header.GetMethod() != 0)
			{
				// Signals end of input; the loop then runs until the codec both returns nothing
				// and reports itself flushed.
				codec.BeginBlock();
				int written;
				do
				{
					written = codec.Process(buffer, 0, buffer.Length);
					OnDataWritten(buffer, 0, written);
				}
				while(written > 0 || !codec.IsFlushed());
			}
			if(header.IsAes())
			{
				// The AES authentication code follows the encrypted data and is emitted before the
				// compressed size is computed, so it is counted in that size.
				byte[] code = cipher.AuthCode();
				Emit(code, 0, code.Length);
			}
			header.SetCrc(crc.GetValue());
			header.SetSize(size);
			header.SetCompressedSize(position - dataStart);
			bool large = header.IsZip64();
			MemoryStream bytes = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(bytes);
			// Descriptor layout: signature, CRC, then compressed and uncompressed sizes as 8-byte
			// values for Zip64 entries and 4-byte values otherwise.
			if(descriptor)
			{
				writer.Write(0x08074b50);
				writer.Write((int)header.GetCrc());
				if(large)
				{
					writer.Write(header.GetCompressedSize());
					writer.Write(header.GetSize());
				}
				else
				{
					writer.Write((int)header.GetCompressedSize());
					writer.Write((int)header.GetSize());
				}
				Emit(bytes.ToArray(), 0, (int)bytes.Length);
			}
			else
			{
				writer.Write((int)header.GetCrc());
				writer.Write(large ? -1 : (int)header.GetCompressedSize());
				writer.Write(large ? -1 : (int)header.GetSize());
				// Offset 14 of a local header is the CRC, followed by the two 4-byte sizes; Zip64
				// entries keep 0xFFFFFFFF there.
				Patch(header.Offset + 14, bytes.ToArray());
				if(large)
				{
					bytes.SetLength(0);
					writer.Write(header.GetSize());
					writer.Write(header.GetCompressedSize());
					// Zip64 sizes go into the local Zip64 block, uncompressed size first, at 30
					// fixed bytes + 4 tag bytes + the name.
					Patch(header.Offset + 34 + header.NameBytes.Length, bytes.ToArray());
				}
			}
			Entries.Add(header);
			current = null;
		}

		public virtual void Finish()
		{
			// The directory starts at the current position, right after the last entry.
			byte[] directory = BuildDirectory(Entries, position, comment, encoding, zip64);
			Emit(directory, 0, directory.Length);
		}

		/// <summary>
		/// The central directory starting at start, then the end records (the Zip64 ones when
		/// forced or when counts or offsets need them).
		/// </summary>
		internal static byte[] BuildDirectory(List<EntryHeader> entries, long start, string comment, string encoding, bool zip64)
		{
			MemoryStream bytes = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(bytes);
			foreach(EntryHeader header in entries)
			{
				// An entry gets a Zip64 block in the directory if it was written as Zip64 or if
				// any size or its offset reaches 0xFFFFFFFF.
				bool large = header.IsZip64() || header.GetSize() >= 0xFFFFFFFFL || header.GetCompressedSize() >= 0xFFFFFFFFL || header.Offset >= 0xFFFFFFFFL;
				writer.Write(0x02014b50);
				writer.Write((short)header.VersionMadeBy);
				writer.Write((short)header.GetVersionNeeded());
				writer.Write((short)header.Flags);
				writer.Write((short)(header.IsAes() ? 99 : header.GetMethod()));
				writer.Write((int)header.GetLastModified());
				writer.Write((int)header.GetCrc());
				writer.Write(large ? -1 : (int)header.GetCompressedSize());
				writer.Write(large ? -1 : (int)header.GetSize());
				writer.Write((short)header.NameBytes.Length);
				// 28 is a 4-byte tag and length plus three 8-byte values: size, compressed size
				// and offset.
				writer.Write((short)((large ? 28 : 0) + header.Extra.Length));
				writer.Write((short)header.CommentBytes.Length);
				writer.Write((short)0);
				// Internal attributes bit 0 marks a text file; the disk-start field before it is
				// always 0.
				writer.Write((short)(header.GetTextMode() ? 1 : 0));
				writer.Write(header.GetExternalAttributes());
				writer.Write(large ? -1 : (int)header.Offset);
				writer.Write(header.NameBytes);
				if(large)
				{
					writer.Write((short)1);
					writer.Write((short)24);
					writer.Write(header.GetSize());
					writer.Write(header.GetCompressedSize());
					writer.Write(header.Offset);
				}
				writer.Write(header.Extra);
				writer.Write(header.CommentBytes);
			}
			long length = bytes.Length;
			// Counts of 0xFFFF or more, for example 70000 entries, or a directory start at 4 GiB
			// or beyond, switch on the Zip64 end records. zip64 switches them on too.
			bool large64 = zip64 || entries.Count >= 0xFFFF || start >= 0xFFFFFFFFL;
			if(large64)
			{
				writer.Write(0x06064b50);
				// 44 is the record's length after this size field. Version 45 is written for both
				// made-by and needed, followed by disk numbers 0 and 0.
				writer.Write(44L);
				writer.Write((short)45);
				writer.Write((short)45);
				writer.Write(0);
				writer.Write(0);
				writer.Write((long)entries.Count);
				writer.Write((long)entries.Count);
				writer.Write(length);
				writer.Write(start);
				// The Zip64 locator points at the Zip64 end record, which starts at start +
				// length, and gives 1 as the total number of disks.
				writer.Write(0x07064b50);
				writer.Write(0);
				writer.Write(start + length);
				writer.Write(1);
			}
			// Without a named encoding the archive comment is written as UTF-8.
			byte[] text = TextEncoding(encoding, encoding == "").GetBytes(comment);
			writer.Write(0x06054b50);
			writer.Write(0);
			// 0xFFFF and 0xFFFFFFFF in the classic end record tell readers to use the Zip64
			// values.
			writer.Write((short)(large64 ? 0xFFFF : entries.Count));
			writer.Write((short)(large64 ? 0xFFFF : entries.Count));
			writer.Write((int)length);
			writer.Write(large64 ? -1 : (int)start);
			writer.Write((short)text.Length);
			writer.Write(text);
			return bytes.ToArray();
		}
	}

	/// <summary>
	/// Writes an archive into a random-access file.
	/// </summary>
	internal sealed class PlainStream : EntryOutput
	{
		private readonly RandomAccessFile file;

		public PlainStream(RandomAccessFile file, StreamCodec codec, string encoding) : base(codec, encoding)
		{
			this.file = file;
		}

		protected override bool CanPatch()
		{
			return true;
		}

		protected override void WriteRaw(byte[] data, int offset, int count)
		{
			file.Write(data, offset, count);
		}

		protected override void Patch(long at, byte[] data)
		{
			// Writes at an earlier offset and then restores the position, so later Emits continue
			// at the end.
			Stream stream = file.BaseStream;
			long back = stream.Position;
			stream.Position = at;
			stream.Write(data, 0, data.Length);
			stream.Position = back;
		}

		public override void SetStartOffset(long value)
		{
			base.SetStartOffset(value);
			// Keeps the file position in step with the position counter, so offsets in headers
			// match where the bytes land.
			file.BaseStream.Position = value;
		}

		public override void Finish()
		{
			base.Finish();
			// Cuts the file off after the end record, dropping anything a longer earlier file left
			// behind.
			file.BaseStream.SetLength(file.BaseStream.Position);
		}

		public override void Close()
		{
			file.Close();
		}
	}

	/// <summary>
	/// Writes an archive as a stream (with data descriptors) into output, when there is one, and
	/// hands every byte to sink, when there is one.
	/// </summary>
	internal sealed class EncryptedStream : EntryOutput
	{
		private readonly DataStream output;
		/// <summary>
		/// Gets a copy of every archive byte as it is written, whether or not output is present.
		/// </summary>
		private readonly IDataSink sink;

		public EncryptedStream(DataStream output, StreamCodec codec, string encoding, IDataSink sink) : base(codec, encoding)
		{
			this.output = output;
			this.sink = sink;
		}

		protected override void WriteRaw(byte[] data, int offset, int count)
		{
			if(output != null)
			{
				output.Write(data, offset, count);
			}
			if(sink != null)
			{
				sink.OnDataWritten(data, offset, count);
			}
		}

		public override void Close()
		{
			// Only output is closed; sink is left to its owner.
			if(output != null)
			{
				output.Close();
			}
		}
	}
}
