using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.PPMd;

namespace MelmeTro.Support
{
	internal sealed class Crc32
	{
		private static readonly uint[] Table = CreateTable();
		private uint value = 0xFFFFFFFF;

		private static uint[] CreateTable()
		{
			uint[] table = new uint[256];
			for(uint index = 0; index < 256; index++)
			{
				uint entry = index;
				for(int bit = 0; bit < 8; bit++)
				{
					entry = (entry & 1) != 0 ? 0xEDB88320 ^ (entry >> 1) : entry >> 1;
				}
				table[index] = entry;
			}
			return table;
		}

		/// <summary>
		/// One step of the raw CRC register, as the classic zip cipher uses it.
		/// </summary>
		internal static uint Step(uint crc, byte value)
		{
			return Table[(crc ^ value) & 0xFF] ^ (crc >> 8);
		}

		public void Update(byte[] buffer, int offset, int count)
		{
			for(int index = offset; index < offset + count; index++)
			{
				value = Step(value, buffer[index]);
			}
		}

		public long GetValue()
		{
			return ~value & 0xFFFFFFFFL;
		}
	}

	/// <summary>
	/// Bit writer, least significant bit first (deflate order), with a queue of finished bytes
	/// that Flush hands out.
	/// </summary>
	internal sealed class BitStream
	{
		private readonly List<byte> bytes = new List<byte>();
		private int next = 0;
		private uint bits = 0;
		private int bitCount = 0;

		public void Reset()
		{
			bytes.Clear();
			next = 0;
			bits = 0;
			bitCount = 0;
		}

		public bool IsEmpty()
		{
			return bitCount == 0 && next == bytes.Count;
		}

		public void WriteBits(int value, int count)
		{
			bits |= ((uint)value & ((1u << count) - 1)) << bitCount;
			bitCount += count;
			while(bitCount >= 8)
			{
				bytes.Add((byte)bits);
				bits >>= 8;
				bitCount -= 8;
			}
		}

		public void AlignToByte()
		{
			if(bitCount > 0)
			{
				WriteBits(0, 8 - bitCount);
			}
		}

		public int Flush(byte[] buffer, int offset, int count)
		{
			int written = Math.Min(count, bytes.Count - next);
			bytes.CopyTo(next, buffer, offset, written);
			next += written;
			if(next == bytes.Count)
			{
				bytes.Clear();
				next = 0;
			}
			return written;
		}
	}

	/// <summary>
	/// A codec over a compressing System.IO.Stream: input goes into the stream, BeginBlock then
	/// Process closes it, and Process hands out the compressed bytes it has buffered.
	/// </summary>
	internal abstract class BufferedCodec : StreamCodec
	{
		private MemoryStream output;
		private Stream compressor;
		private int drained;

		protected BufferedCodec()
		{
			BitWriter = new BitStream();
		}

		protected abstract Stream Open(Stream output);

		public override void Reset()
		{
			base.Reset();
			output = new MemoryStream();
			compressor = Open(output);
			drained = 0;
		}

		public override int Process(byte[] buffer, int offset, int count)
		{
			if(State == 0 || State == 3)
			{
				State = 3;
				compressor.Write(Input, InputStart, InputEnd - InputStart);
				InputStart = InputEnd;
			}
			else if(State == 1)
			{
				compressor.Close();
				State = 2;
			}
			int written = Math.Min(count, (int)output.Length - drained);
			Array.Copy(output.GetBuffer(), drained, buffer, offset, written);
			drained += written;
			TotalBytes += written;
			if(drained == output.Length && State != 2)
			{
				output.SetLength(0);
				drained = 0;
			}
			return written;
		}
	}

	/// <summary>
	/// Deflate (zip method 8). Level 0 stores, 1 to 3 is fastest, higher is optimal: the levels
	/// DeflateStream offers.
	/// </summary>
	internal sealed class StoredEncoder : BufferedCodec
	{
		internal int Level = 4;

		public StoredEncoder()
		{
			Reset();
		}

		protected override Stream Open(Stream output)
		{
			CompressionLevel level = Level == 0 ? CompressionLevel.NoCompression : Level <= 3 ? CompressionLevel.Fastest : CompressionLevel.Optimal;
			return new DeflateStream(output, level, true);
		}
	}

	/// <summary>
	/// PPMd (zip method 98): the two property bytes, then the model's output.
	/// </summary>
	internal sealed class DeflateEncoder : BufferedCodec
	{
		private readonly int order;
		private readonly int subAllocSize;

		public DeflateEncoder(int order, int subAllocSize)
		{
			this.order = order;
			this.subAllocSize = subAllocSize;
			Reset();
		}

		protected override Stream Open(Stream output)
		{
			PpmdProperties properties = new PpmdProperties(subAllocSize << 20, order);
			output.Write(properties.Properties, 0, properties.Properties.Length);
			return new PpmdStream(properties, output, true);
		}
	}

	/// <summary>
	/// BZip2 (zip method 12). The compressed bytes go to the sink as blocks complete. The block
	/// size is the library's, 900k.
	/// </summary>
	internal sealed class EncoderCore
	{
		private readonly MemoryStream output = new MemoryStream();
		private readonly BZip2Stream compressor;
		private readonly IDataSink sink;

		public EncoderCore(object owner, int blockSize, IDataSink sink, int bufferSize)
		{
			this.sink = sink;
			compressor = new BZip2Stream(output, SharpCompress.Compressors.CompressionMode.Compress, false);
		}

		public void Encode(int value)
		{
			compressor.WriteByte((byte)value);
			if(output.Length > 0)
			{
				Drain();
			}
		}

		public void Finish()
		{
			compressor.Finish();
			Drain();
		}

		private void Drain()
		{
			sink.OnDataWritten(output.GetBuffer(), 0, (int)output.Length);
			output.SetLength(0);
		}
	}
}
