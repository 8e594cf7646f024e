using System;
using System.Text;

namespace MelmeTro.Support
{
	/// <summary>
	/// DOS date and time as a zip header holds them: date in the high 16 bits, time (2-second
	/// steps) in the low 16 bits.
	/// </summary>
	internal static class DateTimeConverter
	{
		public static long ToDosTime(DateTime value)
		{
			if(value.Year < 1980)
			{
				value = new DateTime(1980, 1, 1);
			}
			return ((long)(value.Year - 1980) << 25) | ((long)value.Month << 21) | ((long)value.Day << 16)
				| ((long)value.Hour << 11) | ((long)value.Minute << 5) | ((long)value.Second >> 1);
		}

		public static DateTime FromDosTime(long value)
		{
			// A zero date (as some writers leave it) reads as 1980-01-01.
			return new DateTime(1980 + (int)((value >> 25) & 0x7F), Math.Max(1, (int)((value >> 21) & 0x0F)), Math.Max(1, (int)((value >> 16) & 0x1F)),
				(int)((value >> 11) & 0x1F), (int)((value >> 5) & 0x3F), (int)((value & 0x1F) << 1));
		}
	}

	internal static class EmptyStrings
	{
		public static readonly string Empty = "";
	}

	internal static class Zip64Limits
	{
		/// <summary>
		/// Sizes above this get Zip64 fields; it stays below 4 GB by enough to cover the growth of
		/// incompressible data and the encryption overhead.
		/// </summary>
		public static readonly long MaxSize = 0xFF000000L;
	}

	internal static class PasswordUtil
	{
		public static byte[] ToBytes(string value)
		{
			return Encoding.UTF8.GetBytes(value);
		}

		public static byte[] ToBytes(string value, string encoding)
		{
			return Encoding.GetEncoding(encoding).GetBytes(value);
		}

		public static string ToHex(byte[] value)
		{
			return BitConverter.ToString(value).Replace("-", "");
		}

		public static byte[] FromHex(string value)
		{
			byte[] bytes = new byte[value.Length / 2];
			for(int index = 0; index < bytes.Length; index++)
			{
				bytes[index] = Convert.ToByte(value.Substring(index * 2, 2), 16);
			}
			return bytes;
		}

		/// <summary>
		/// At most count leading bytes of value; null gives an empty array.
		/// </summary>
		public static byte[] Truncate(int count, byte[] value)
		{
			value = value ?? new byte[0];
			return PadTo(Math.Min(count, value.Length), value);
		}

		/// <summary>
		/// Exactly count bytes: value cut, or padded with zeros.
		/// </summary>
		public static byte[] PadTo(int count, byte[] value)
		{
			byte[] result = new byte[count];
			Array.Copy(value, result, Math.Min(count, value.Length));
			return result;
		}
	}

	/// <summary>
	/// Splits on any of the delimiter characters and skips empty tokens.
	/// </summary>
	internal sealed class StringTokenizer
	{
		private readonly string[] tokens;
		private int next = 0;

		public StringTokenizer(string value, string delimiters)
		{
			tokens = value.Split(delimiters.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
		}

		public bool HasMoreTokens()
		{
			return next < tokens.Length;
		}

		public string NextToken()
		{
			return tokens[next++];
		}
	}
}
