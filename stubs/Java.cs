// Stand-in for the Java runtime types that Mono.Android binds (Java.Lang, Java.IO, Java.Nio, Java.Util),
// written over System and System.IO so the app's code runs off Android.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Java.Lang
{
	public class Object : IDisposable
	{
		public void Dispose() => Dispose(true);
		protected virtual void Dispose(bool disposing) { }
	}

	public class Throwable : System.Exception
	{
		public Throwable() { }
		public Throwable(string message) : base(message) { }
		public void PrintStackTrace() => Console.Error.WriteLine(this);
	}

	public class InterruptedException : Throwable { }
	public class IllegalArgumentException : Throwable { public IllegalArgumentException(string message) : base(message) { } }
	public class UnsupportedOperationException : Throwable { public UnsupportedOperationException(string message) : base(message) { } }

	public interface IRunnable
	{
		void Run();
	}

	public class Runnable : Object, IRunnable
	{
		private readonly Action mAction;
		public Runnable(Action action) { mAction = action; }
		public void Run() => mAction();
	}

	public class Thread : Object
	{
		private readonly System.Threading.Thread mThread;
		/// <summary>
		/// The thread is a background one, so it never keeps the process alive; in Java a thread
		/// made from a non-daemon thread is itself non-daemon.
		/// </summary>
		public Thread(IRunnable runnable) { mThread = new System.Threading.Thread(runnable.Run) { IsBackground = true }; }
		public void Start() => mThread.Start();
		public static void Sleep(long ms) => System.Threading.Thread.Sleep((int)ms);
	}

	public static class JavaSystem
	{
		/// <summary>The host can move the clock on, as time passing between two key presses.</summary>
		public static long OffsetMs;
		public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + OffsetMs;
	}
}

namespace Java.IO
{
	public class IOException : Java.Lang.Throwable
	{
		public IOException() { }
		public IOException(string message) : base(message) { }
	}

	public class FileNotFoundException : IOException
	{
		public FileNotFoundException(string message) : base(message) { }
	}

	public class File : Java.Lang.Object
	{
		public File(string path) { Path = path; }
		public File(File dir, string name) { Path = System.IO.Path.Combine(dir.Path, name); }
		public string Path { get; }
		public string AbsolutePath => System.IO.Path.GetFullPath(Path);
		public bool Exists() => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
		public long Length() => System.IO.File.Exists(Path) ? new System.IO.FileInfo(Path).Length : 0;
		/// <summary>
		/// Deletes only files and gives false for a folder, unlike Java, whose delete also removes
		/// an empty folder.
		/// </summary>
		public bool Delete() { bool b = System.IO.File.Exists(Path); if (b) System.IO.File.Delete(Path); return b; }
		/// <summary>
		/// Gives true even when the folder already exists, unlike Java, whose mkdirs gives false
		/// then.
		/// </summary>
		public bool Mkdirs() { System.IO.Directory.CreateDirectory(Path); return true; }
		public void DeleteOnExit() { var path = Path; AppDomain.CurrentDomain.ProcessExit += (s, e) => System.IO.File.Delete(path); }
		public override string ToString() => Path;
	}

	public class FileInputStream : Java.Lang.Object
	{
		public void Close() { }
	}

	public class FileOutputStream : Java.Lang.Object
	{
		private readonly System.IO.FileStream mStream;

		public FileOutputStream(string path)
		{
			try { mStream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite); }
			catch (System.Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { throw new FileNotFoundException(path + ": " + e.Message); }
		}
		public FileOutputStream(File file) : this(file.Path) { }
		public void Write(byte[] buffer) => Write(buffer, 0, buffer.Length);
		public void Write(byte[] buffer, int offset, int count) => mStream.Write(buffer, offset, count);
		public void Flush() => mStream.Flush();
		public void Close() => mStream.Dispose();
		protected override void Dispose(bool disposing) => mStream.Dispose();
		public Java.Nio.Channels.FileChannel Channel => new Java.Nio.Channels.FileChannel(mStream);
	}
}

namespace Java.Nio
{
	public class Buffer : Java.Lang.Object
	{
		protected int mPosition, mLimit, mCapacity;
		public int Capacity() => mCapacity;
		public int Limit() => mLimit;
		public Buffer Limit(int limit) { mLimit = limit; if (mPosition > limit) mPosition = limit; return this; }
		public int Position() => mPosition;
		/// <summary>
		/// Takes any position, without the range check Java makes against the limit.
		/// </summary>
		public Buffer Position(int position) { mPosition = position; return this; }
		public int Remaining() => mLimit - mPosition;
		public Buffer Clear() { mPosition = 0; mLimit = mCapacity; return this; }
		/// <summary>
		/// Throws InvalidOperationException, where Java throws BufferOverflowException or
		/// BufferUnderflowException.
		/// </summary>
		protected void Check(int count) { if (count > Remaining()) throw new InvalidOperationException("buffer overflow/underflow"); }
	}

	public class ByteBuffer : Buffer
	{
		internal readonly byte[] mData;
		private ByteBuffer(byte[] data) { mData = data; mCapacity = mLimit = data.Length; }
		public static ByteBuffer Allocate(int capacity) => new ByteBuffer(new byte[capacity]);
		public static ByteBuffer Wrap(byte[] data) => new ByteBuffer(data);
		public ByteBuffer Put(byte[] src, int offset, int length) { Check(length); Array.Copy(src, offset, mData, mPosition, length); mPosition += length; return this; }
		public ByteBuffer Get(byte[] dst, int offset, int length) { Check(length); Array.Copy(mData, mPosition, dst, offset, length); mPosition += length; return this; }
	}

	public class ShortBuffer : Buffer
	{
		private readonly short[] mData;
		private ShortBuffer(short[] data) { mData = data; mCapacity = mLimit = data.Length; }
		public static ShortBuffer Wrap(short[] data) => new ShortBuffer(data);
		public ShortBuffer Get(short[] dst, int offset, int length) { Check(length); Array.Copy(mData, mPosition, dst, offset, length); mPosition += length; return this; }
	}
}

namespace Java.Nio.Channels
{
	public class FileChannel : Java.Lang.Object
	{
		private readonly System.IO.FileStream mStream;
		internal FileChannel(System.IO.FileStream stream) { mStream = stream; }
		public FileChannel Position(long position) { mStream.Flush(); mStream.Position = position; return this; }
		public int Write(ByteBuffer src)
		{
			int n = src.Remaining();
			mStream.Write(src.mData, src.Position(), n);
			src.Position(src.Position() + n);
			return n;
		}
		/// <summary>
		/// Only flushes and leaves the file open, where Java's close shuts the channel.
		/// </summary>
		public void Close() => mStream.Flush();
	}
}

namespace Java.Util
{
	public class Locale : Java.Lang.Object
	{
		private readonly string mName;
		public Locale(string name) { mName = name; }
		/// <summary>The device's locale, "language_COUNTRY" as Android writes it; the host can set it.</summary>
		public static Locale Default { get; set; } = new Locale("en_US");
		public override string ToString() => mName;
	}

	public class UUID : Java.Lang.Object
	{
		private readonly System.Guid mGuid;
		private UUID(System.Guid guid) { mGuid = guid; }
		public static UUID FromString(string text) => new UUID(System.Guid.Parse(text));
		public override string ToString() => mGuid.ToString();
	}

	public class ArrayList : Java.Lang.Object, System.Collections.IEnumerable
	{
		private readonly List<object> mItems = new List<object>();
		public bool Add(object item) { mItems.Add(item); return true; }
		public int Size() => mItems.Count;
		public object Get(int index) => mItems[index];
		public System.Collections.IEnumerator GetEnumerator() => mItems.GetEnumerator();
	}
}
