using System;
using System.IO;

namespace MelmeTro.Support
{
	/// <summary>
	/// A file or directory path. Times are DOS times (see DateTimeConverter).
	/// </summary>
	internal sealed class FilePath
	{
		private readonly string path;

		public FilePath(string path)
		{
			this.path = path;
		}

		public bool Exists()
		{
			return File.Exists(path) || Directory.Exists(path);
		}

		public bool Delete()
		{
			if(Directory.Exists(path))
			{
				Directory.Delete(path);
			}
			else
			{
				File.Delete(path);
			}
			return true;
		}

		public bool IsDirectory()
		{
			return Directory.Exists(path);
		}

		public string GetFullPath()
		{
			return Path.GetFullPath(path);
		}

		/// <summary>
		/// Sets the modified time; false when the path does not exist.
		/// </summary>
		public bool SetLastModified(long dosTime)
		{
			if(!Exists())
			{
				return false;
			}
			DateTime time = DateTimeConverter.FromDosTime(dosTime);
			if(IsDirectory())
			{
				Directory.SetLastWriteTime(path, time);
			}
			else
			{
				File.SetLastWriteTime(path, time);
			}
			return true;
		}

		public long LastModified()
		{
			return DateTimeConverter.ToDosTime(IsDirectory() ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path));
		}

		/// <summary>
		/// The file's length, or 0 for a directory or a missing file.
		/// </summary>
		public long Length()
		{
			return File.Exists(path) ? new FileInfo(path).Length : 0;
		}

		public bool CreateDirectories()
		{
			Directory.CreateDirectory(path);
			return true;
		}

		public static char GetSeparator()
		{
			return Path.DirectorySeparatorChar;
		}
	}
}
