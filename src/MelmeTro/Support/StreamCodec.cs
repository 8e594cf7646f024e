/*
 * Shared base for the encoders: it holds the input slice set by SetInput, a BitStream of pending
 * output, and a State value that BeginBlock sets to 1, EndBlock to 3 and Reset to 0.
 */
namespace MelmeTro.Support
{
	internal abstract class StreamCodec
	{
		internal byte[] Window;
		internal int WindowStart;

		internal int Phase;
		internal byte[] Input;

		// the location of the bytes being read from the input buffer
		internal int InputStart;
		internal int InputEnd;

		internal long TotalBytes;
		internal BitStream BitWriter;
		internal int State;

		public abstract int Process(byte[] buffer, int offset, int count);

		public virtual void Reset()
		{
			State = 0;
			TotalBytes = 0;
			BitWriter.Reset();
			WindowStart = 1;
			Phase = 1;
		}

		public long GetTotalBytes()
		{
			return TotalBytes;
		}

		/// <summary>
		/// Input counts as exhausted only when the slice is consumed and no bits remain pending.
		/// </summary>
		public bool IsInputExhausted()
		{
			return (InputStart == InputEnd) && (BitWriter.IsEmpty());
		}

		public bool IsFlushed()
		{
			return (State == 2) && (BitWriter.IsEmpty());
		}

		// initial state
		public
		bool IsIdle()
		{
			return (State == 0) && (BitWriter.IsEmpty());
		}

		public
		int WriteCompressed(byte[] buffer, int offset, int count)
		{
			int written = BitWriter.Flush(buffer, offset, count);
			TotalBytes += written;
			return written;
		}

		/// <summary>
		/// Appends a zero-length stored block in deflate layout (three zero header bits, byte
		/// alignment, length 0 and its complement 0xFFFF), then flushes as much as fits.
		/// </summary>
		public int WriteEmptyBlock(byte[] buffer, int offset, int count)
		{
			BitWriter.WriteBits(0x00, 3);
			BitWriter.AlignToByte();
			BitWriter.WriteBits(0x00, 16);
			BitWriter.WriteBits(0xFFFF, 16);
			return BitWriter.Flush(buffer, offset, count);
		}

		public void SetInput(byte[] buffer, int offset, int count)
		{
			Input = buffer;
			InputStart = offset;
			InputEnd = offset + count;
		}

		public void BeginBlock()
		{
			State = 1;
		}

		public void EndBlock()
		{
			State = 3;
		}

		/// <summary>
		/// Returns the next input byte as 0 to 255, or -1 once InputStart reaches InputEnd.
		/// </summary>
		internal int ReadInputByte()
		{
			if (InputStart != InputEnd)
			{
				return Input[InputStart++] & 0xFF;
			}
			else
			{
				return -1;
			}
		}

		protected StreamCodec()
		{
		}

		internal static short Unset = -1;
	}
}
