using System;
using System.Security.Cryptography;

namespace MelmeTro.Support
{
	/// <summary>
	/// The entry ciphers: classic zip encryption (the three-key stream cipher) and WinZip AES
	/// (PBKDF2-SHA1 with 1000 rounds, AES in counter mode, HMAC-SHA1 over the encrypted data).
	/// </summary>
	internal sealed class EntryCipher
	{
		private uint key0 = 0x12345678;
		private uint key1 = 0x23456789;
		private uint key2 = 0x34567890;

		private readonly ICryptoTransform aes;
		private readonly HMACSHA1 mac;
		private readonly byte[] counter = new byte[16];
		private readonly byte[] keyStream = new byte[16];
		private int used = 16;

		/// <summary>
		/// The two password verification bytes of an AES entry.
		/// </summary>
		internal readonly byte[] Verifier;

		public EntryCipher(byte[] password)
		{
			foreach(byte value in password)
			{
				UpdateKeys(value);
			}
		}

		public EntryCipher(byte[] password, byte[] salt, int keyBits)
		{
			int length = keyBits / 8;
			byte[] keys = new Rfc2898DeriveBytes(password, salt, 1000).GetBytes(length * 2 + 2);
			Aes cipher = Aes.Create();
			cipher.Mode = CipherMode.ECB;
			cipher.Padding = PaddingMode.None;
			aes = cipher.CreateEncryptor(PasswordUtil.Truncate(length, keys), null);
			byte[] macKey = new byte[length];
			Array.Copy(keys, length, macKey, 0, length);
			mac = new HMACSHA1(macKey);
			Verifier = new byte[] { keys[length * 2], keys[length * 2 + 1] };
		}

		public static int SaltLength(int keyBits)
		{
			return keyBits / 16;
		}

		private void UpdateKeys(byte value)
		{
			key0 = Crc32.Step(key0, value);
			key1 = (key1 + (key0 & 0xFF)) * 134775813 + 1;
			key2 = Crc32.Step(key2, (byte)(key1 >> 24));
		}

		public void Transform(byte[] buffer, int offset, int count, bool encrypt)
		{
			if(aes == null)
			{
				for(int index = offset; index < offset + count; index++)
				{
					uint temp = key2 | 2;
					byte mask = (byte)((temp * (temp ^ 1)) >> 8);
					byte plain = encrypt ? buffer[index] : (byte)(buffer[index] ^ mask);
					buffer[index] ^= mask;
					UpdateKeys(plain);
				}
				return;
			}
			if(!encrypt)
			{
				mac.TransformBlock(buffer, offset, count, null, 0);
			}
			for(int index = offset; index < offset + count; index++)
			{
				if(used == 16)
				{
					// the counter is little-endian and starts at 1
					for(int position = 0; position < 16 && ++counter[position] == 0; position++)
					{
					}
					aes.TransformBlock(counter, 0, 16, keyStream, 0);
					used = 0;
				}
				buffer[index] ^= keyStream[used++];
			}
			if(encrypt)
			{
				mac.TransformBlock(buffer, offset, count, null, 0);
			}
		}

		/// <summary>
		/// The 10-byte authentication code that ends an AES entry.
		/// </summary>
		public byte[] AuthCode()
		{
			mac.TransformFinalBlock(new byte[0], 0, 0);
			return PasswordUtil.Truncate(10, mac.Hash);
		}
	}
}
