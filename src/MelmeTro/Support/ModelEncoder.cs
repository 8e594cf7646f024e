/*
 * Adapts EncoderCore to the StreamCodec state machine: Process feeds the pending input bytes to
 * the core and finishes it once State is 1. EncoderCore is given this instance, and data delivered
 * to OnDataWritten is passed to an optional sink and counted in TotalBytes.
 */
using System;

namespace MelmeTro.Support
{

	internal sealed class ModelEncoder : StreamCodec, IStreamSink, IDataSink
	{
		private int blockSize = 16;
		private EncoderCore encoder = null;
		private IDataSink sink = null;

		public ModelEncoder(int blockSize)
		{
			this.blockSize = blockSize;
			State = 0;
			BitWriter = new BitStream();
			Reset();
		}

		/// <summary>
		/// States 0 and 3 encode input, and state 0 first creates the core, sized by count or by
		/// 4096 when count is 0. State 1 finishes the core, creating one if none exists, and moves
		/// to 2. Every state returns 0, and any failure becomes error 104.
		/// </summary>
		public override int Process(byte[] buffer, int offset, int count)
		{
			int result;
			try
			{
				switch(State)
				{
				case 0 :
				case 3 :
					if(State == 0)
					{
						State = 3;
						encoder = new EncoderCore(null, this.blockSize, this, count > 0? count : 4096);
					}
					while (!IsInputExhausted())
					{
						int value = ReadInputByte();
						if(value == -1)
						{
							break;
						}
						encoder.Encode(value);
					}
					result = 0;
					break;
				case 1 :
					if(encoder == null)
					{
						encoder = new EncoderCore(null, this.blockSize, this, count);
					}
					encoder.Finish();
					State = 2;
					result = 0;
					break;
				default :
					result = 0;
					break;
				}
			}
			catch(Exception)
			{
				throw new ArchiveException(104, "Error encoding data.");
			}
			return result;
		}

		public override void Reset()
		{
			base.Reset();
			encoder = null;
		}

		public void SetSink(IDataSink value)
		{
			sink = value;
		}

		public void OnDataWritten(byte[] buffer, int offset, int count)
		{
			if(sink != null)
			{
				try
				{
					sink.OnDataWritten(buffer, offset, count);
				}
				catch(Exception error)
				{
					throw new ArchiveException(error);
				}
			}
			TotalBytes += count;
		}
	}
}
