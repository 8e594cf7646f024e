using System;

namespace MelmeTro.Support
{
	/// <summary>
	/// Error of the archive components with a numeric code (105 password, 127 CRC, ...).
	/// </summary>
	internal class ArchiveException : Exception
	{
		private readonly int code;

		public ArchiveException(int code, string message) : base(message)
		{
			this.code = code;
		}

		public ArchiveException(Exception inner) : base(Describe(inner), inner)
		{
		}

		public int GetCode()
		{
			return code;
		}

		public static string Describe(Exception error)
		{
			return error.Message;
		}
	}
}
