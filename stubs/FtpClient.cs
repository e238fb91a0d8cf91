// Stand-in for System.Net.FtpClient (not served): the same client, handed on to FluentFTP's FtpClient.
// Closing the stream of OpenWrite reads the server's reply to the transfer, as System.Net.FtpClient's does;
// FluentFTP 33 reads it only in FtpDataStream's own Close, so the stream closes through that.
using System.IO;

namespace System.Net.FtpClient
{
	public class FtpClient : FluentFTP.FtpClient
	{
		public new Stream OpenWrite(string path) => new WriteStream((FluentFTP.FtpDataStream)base.OpenWrite(path));

		private class WriteStream : Stream
		{
			private FluentFTP.FtpDataStream mStream;
			public WriteStream(FluentFTP.FtpDataStream stream) { mStream = stream; }
			public override bool CanRead => false;
			public override bool CanSeek => false;
			public override bool CanWrite => true;
			public override long Length => mStream.Length;
			public override long Position { get => mStream.Position; set => throw new NotSupportedException(); }
			public override void Flush() => mStream.Flush();
			public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
			public override void SetLength(long value) => throw new NotSupportedException();
			public override void Write(byte[] buffer, int offset, int count) => mStream.Write(buffer, offset, count);

			protected override void Dispose(bool disposing)
			{
				if (disposing && mStream != null)
				{
					mStream.Close();
					mStream = null;
				}
				base.Dispose(disposing);
			}
		}
	}
}
