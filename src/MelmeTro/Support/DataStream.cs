using System;
using System.IO;

namespace MelmeTro.Support
{
	/// <summary>
	/// Byte stream of the archive components: Read returns -1 at the end, Seek moves relative to
	/// the current position.
	/// </summary>
	internal abstract class DataStream
	{
		public abstract int Read(byte[] buffer, int offset, int count);

		public virtual void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public abstract void Close();

		public virtual long GetLength()
		{
			return -1;
		}

		public int GetIntLength() { return (int)GetLength(); }

		/// <summary>
		/// Returns the new position, or -1 when the stream cannot seek.
		/// </summary>
		public virtual long Seek(long offset)
		{
			return -1;
		}

		public virtual bool CanSeek()
		{
			return false;
		}
	}

	/// <summary>
	/// A DataStream over a System.IO.Stream.
	/// </summary>
	internal class PassThroughStream : DataStream
	{
		internal readonly Stream BaseStream;

		public PassThroughStream(Stream stream)
		{
			BaseStream = stream;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = BaseStream.Read(buffer, offset, count);
			return read == 0 && count > 0 ? -1 : read;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			BaseStream.Write(buffer, offset, count);
		}

		public override void Close()
		{
			BaseStream.Close();
		}

		public override long GetLength()
		{
			return BaseStream.Length;
		}

		public override long Seek(long offset)
		{
			return BaseStream.CanSeek ? BaseStream.Seek(offset, SeekOrigin.Current) : -1;
		}

		public override bool CanSeek()
		{
			return BaseStream.CanSeek;
		}
	}

	internal sealed class FileReader : PassThroughStream
	{
		public FileReader(string path) : base(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
		{
		}
	}

	internal sealed class FileWriter : PassThroughStream
	{
		public FileWriter(string path) : base(new FileStream(path, FileMode.Create, FileAccess.Write))
		{
		}

		public FileWriter(FilePath path) : this(path.GetFullPath())
		{
		}
	}

	/// <summary>
	/// A file opened for reading ("r") or for reading and writing without truncation ("rw").
	/// </summary>
	internal sealed class RandomAccessFile : PassThroughStream
	{
		public RandomAccessFile(FilePath path, string mode)
			: base(mode == "r" ? new FileStream(path.GetFullPath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite) : new FileStream(path.GetFullPath(), FileMode.OpenOrCreate, FileAccess.ReadWrite))
		{
		}
	}

	/// <summary>
	/// Computes the CRC-32 of what is read and, at Close, throws error 127 when it differs from
	/// the expected value.
	/// </summary>
	internal sealed class CrcCheckedStream : DataStream
	{
		private readonly DataStream inner;
		private readonly long expected;
		private readonly bool check;
		private readonly Crc32 crc = new Crc32();

		public CrcCheckedStream(DataStream inner, long expected, bool check)
		{
			this.inner = inner;
			this.expected = expected;
			this.check = check;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = inner.Read(buffer, offset, count);
			if(read > 0)
			{
				crc.Update(buffer, offset, read);
			}
			return read;
		}

		public override void Close()
		{
			inner.Close();
			if(check && crc.GetValue() != expected)
			{
				throw new ArchiveException(127, "The CRC checksum is incorrect.");
			}
		}
	}

	/// <summary>
	/// Counts the bytes read through it; GetPosition() is that position.
	/// </summary>
	internal sealed class PositionStream : DataStream
	{
		private readonly DataStream inner;
		private long position = 0;

		public PositionStream(DataStream inner)
		{
			this.inner = inner;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = inner.Read(buffer, offset, count);
			if(read > 0)
			{
				position += read;
			}
			return read;
		}

		public override void Close()
		{
			inner.Close();
		}

		public long GetPosition()
		{
			return position;
		}
	}
}
