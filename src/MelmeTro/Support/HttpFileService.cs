/*
 * Implements the engine's file service over HTTP. Open reads a resource through a GET response
 * stream or writes it through a POST upload stream, and GetFileName takes the last segment of a
 * URL's path. Moving, deleting, creating folders and reading modification times are refused with
 * NotSupportedException.
 */
using System;
using System.IO;
using System.Net;
using MelmeTro;

namespace MelmeTro.Support
{
	sealed class HttpFileService : MIRORELFileService
	{
        public Stream Open(string Filename, string Mode, bool Safe)
		{
			// Modes are scanned character by character, so "rw" and "wr" are refused, as is any
			// mode containing '+'.
			if(Mode.IndexOf('w') >= 0 && Mode.IndexOf('r') >= 0)
				throw new NotSupportedException("Can't read and write to HTTP files at the same time");
			if(Mode.IndexOf('+') >= 0)
				throw new NotSupportedException("Appending to HTTP files not supported at this time");

			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Filename);
			req.UseDefaultCredentials = true;
			Stream stream;

			// Any mode with 'w' posts; every other mode, including an empty one, reads the
			// response of a GET.
			if(Mode.IndexOf('w') >= 0)
			{
				stream = new HttpUploadStream(req);
			}
			else
			{
				HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
				stream = resp.GetResponseStream();
			}

			return stream;
		}
		public void Move(string From, string To)
		{
			throw new NotSupportedException("Move() not supported for HTTP access");
		}
		public void Delete(string Filename)
		{
			throw new NotSupportedException("Delete() not supported for HTTP access");
		}
		public void CreateDir(string Dir)
		{
			throw new NotSupportedException("CreateDir() not supported for HTTP access");
		}
		/// <summary>
		/// Query and fragment are not part of AbsolutePath, so a URL whose path is /docs/a.xml
		/// followed by ?v=2 gives a.xml.
		/// </summary>
		public string GetFileName(string FullPath)
		{
			Uri uri = new Uri(FullPath);
            return Path.GetFileName(uri.AbsolutePath);
		}
		public long GetLastModified(string Filename)
		{
			throw new NotSupportedException("GetLastModified() not supported for HTTP access");
		}
		/// <summary>
		/// Adds 'w' to the mode, so "" becomes "w" and uploads, while "r" becomes "rw" and is
		/// refused by Open.
		/// </summary>
		public Stream OpenWrite(string Filename, string Mode, bool Safe)
		{
            return Open(Filename, Mode + "w", Safe);
		}

        /// <summary>
        /// Wraps the POST request's body stream; every member forwards to it, and the request
        /// completes only when the stream is disposed.
        /// </summary>
        private sealed class HttpUploadStream : Stream 
		{
			HttpWebRequest req;
			Stream stream;
			public HttpUploadStream(HttpWebRequest req)
			{
				this.req = req;
				req.Method = "POST";
				// The body stream is opened at construction, before the caller writes anything.
				stream = req.GetRequestStream();
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					// Only the first dispose closes the body and reads the response, since stream
					// is cleared afterwards.
					if (stream != null)
					{
                        stream.Dispose();
						req.GetResponse().Close();	// the only way to disconnect!!
						stream = null;
					}
				}
			}
            
            public override int EndRead(IAsyncResult asyncResult)
            {
                return stream.EndRead(asyncResult);
            }

            public override void EndWrite(IAsyncResult asyncResult)
            {
                stream.EndWrite(asyncResult);
            }

            public override void Flush()
            {
                stream.Flush();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return stream.Read(buffer, offset, count);
            }

            public override int ReadByte()
            {
                return stream.ReadByte();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                return stream.Seek(offset, origin);
            }

            public override void SetLength(long value)
            {
                stream.SetLength(value);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                stream.Write(buffer, offset, count);
            }

            public override void WriteByte(byte value)
            {
                stream.WriteByte(value);
            }

            public override bool CanRead
            {
                get { return stream.CanRead; }
            }

            public override bool CanSeek
            {
                get { return stream.CanSeek; }
            }

            public override bool CanWrite
            {
                get { return stream.CanWrite; }
            }

            public override long Length
            {
                get { return stream.Length; }
            }

            public override long Position
            {
                get
                {
                    return stream.Position;
                }
                set
                {
                    stream.Position = value;
                }
            }
        }
	}
}
