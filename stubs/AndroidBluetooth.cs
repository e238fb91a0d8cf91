// Stand-in for Android.Bluetooth: the adapter with the devices the host pairs and connects, the headset profile, and
// an RFCOMM socket whose far end is the stethoscope: it answers 'S' with 'T', then streams a WAV file the host names
// as big-endian 16-bit PCM at 8000 Hz (silence after the file ends), takes 'A' acks, and answers 'E' with bytes ending
// in 'F'. It keeps every byte it received.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.Bluetooth
{
	public enum ProfileType { Headset = 1 }

	public interface IBluetoothProfile
	{
		IList<BluetoothDevice> ConnectedDevices { get; }
	}

	public interface IBluetoothProfileServiceListener
	{
		void OnServiceConnected(ProfileType profile, IBluetoothProfile proxy);
		void OnServiceDisconnected(ProfileType profile);
	}

	public class BluetoothHeadset : Java.Lang.Object, IBluetoothProfile
	{
		public IList<BluetoothDevice> ConnectedDevices => BluetoothAdapter.DefaultAdapter.BondedDevices.Where(d => d.IsConnected).ToList();
	}

	public class BluetoothAdapter : Java.Lang.Object
	{
		public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
		public const string ActionAclConnected = "android.bluetooth.device.action.ACL_CONNECTED";
		public const string ActionAclDisconnected = "android.bluetooth.device.action.ACL_DISCONNECTED";

		/// <summary>The device's adapter; the host may set it to null for a device without Bluetooth.</summary>
		public static BluetoothAdapter DefaultAdapter { get; set; } = new BluetoothAdapter();

		private readonly List<BluetoothDevice> mBonded = new List<BluetoothDevice>();
		private readonly List<IBluetoothProfileServiceListener> mListeners = new List<IBluetoothProfileServiceListener>();
		private readonly BluetoothHeadset mHeadset = new BluetoothHeadset();

		public bool IsEnabled { get; private set; } = true;
		public ICollection<BluetoothDevice> BondedDevices { get { lock (mBonded) return mBonded.ToList(); } }

		/// <summary>The host pairs a device.</summary>
		public void AddBondedDevice(BluetoothDevice device) { lock (mBonded) mBonded.Add(device); }

		public bool Enable()
		{
			IsEnabled = true;
			foreach (var l in mListeners.ToList()) l.OnServiceConnected(ProfileType.Headset, mHeadset);
			return true;
		}

		public bool Disable()
		{
			IsEnabled = false;
			foreach (var d in BondedDevices.Where(d => d.IsConnected)) Disconnect(d);
			foreach (var l in mListeners.ToList()) l.OnServiceDisconnected(ProfileType.Headset);
			return true;
		}

		/// <summary>Connects the headset profile's proxy; the listener hears of it at once while the adapter is on.</summary>
		public bool GetProfileProxy(Context context, IBluetoothProfileServiceListener listener, ProfileType profile)
		{
			if (profile != ProfileType.Headset) return false;
			mListeners.Add(listener);
			if (IsEnabled) listener.OnServiceConnected(profile, mHeadset);
			return true;
		}

		public void CloseProfileProxy(ProfileType profile, IBluetoothProfile proxy) => mListeners.Clear();

		/// <summary>The host brings a paired device's link up or down; the system tells the app's receivers.</summary>
		public void Connect(BluetoothDevice device)
		{
			device.IsConnected = true;
			Android.App.Application.Context.SendBroadcast(new Intent(ActionAclConnected).PutExtra(BluetoothDevice.ExtraDevice, device));
		}

		public void Disconnect(BluetoothDevice device)
		{
			device.IsConnected = false;
			device.Far?.Close();
			Android.App.Application.Context.SendBroadcast(new Intent(ActionAclDisconnected).PutExtra(BluetoothDevice.ExtraDevice, device));
		}
	}

	public class BluetoothDevice : Java.Lang.Object
	{
		public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";

		public BluetoothDevice(string name, string address) { Name = name; Address = address; }
		public string Name { get; }
		public string Address { get; }
		public bool IsConnected { get; internal set; }
		/// <summary>For the stethoscope: the WAV file it streams, and whether it answers 'S' at all.</summary>
		public string SoundFile { get; set; }
		public bool AnswersStart { get; set; } = true;
		/// <summary>Every byte the device received over its sockets.</summary>
		public readonly List<byte> Received = new List<byte>();
		internal BluetoothSocket Far;

		public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this);
		public override string ToString() => Address;
	}

	public class BluetoothSocket : Java.Lang.Object
	{
		private readonly BluetoothDevice mDevice;
		private readonly object mLock = new object();
		private readonly Queue<byte> mReplies = new Queue<byte>();
		private short[] mSound;
		private DateTime mStreamStart;
		private long mStreamed = -1, mStreamEnd = long.MaxValue;

		internal BluetoothSocket(BluetoothDevice device)
		{
			mDevice = device;
			InputStream = new Pipe(this, true);
			OutputStream = new Pipe(this, false);
		}
		public bool IsConnected { get; private set; }
		public BluetoothDevice RemoteDevice => mDevice;
		public System.IO.Stream InputStream { get; }
		public System.IO.Stream OutputStream { get; }

		public void Connect()
		{
			if (!mDevice.IsConnected) throw new Java.IO.IOException("read failed, socket might closed or timeout");
			IsConnected = true;
			mDevice.Far = this;
		}

		public void Close() { lock (mLock) IsConnected = false; }

		private void Received(byte b)
		{
			lock (mDevice.Received) mDevice.Received.Add(b);
			lock (mLock)
			{
				if (b == 'S' && mDevice.AnswersStart)
				{
					mReplies.Enqueue((byte)'T');
					try { mSound = mDevice.SoundFile == null ? new short[0] : Android.Media.Wav.Read(mDevice.SoundFile, out _, out _); } catch (Java.IO.IOException) { mSound = new short[0]; }
					mStreamStart = DateTime.UtcNow; mStreamed = 0; mStreamEnd = long.MaxValue;
				}
				else if (b == 'E' && mStreamed >= 0)
				{
					mStreamEnd = Math.Max(mStreamed, Arrived());
					foreach (var c in "EOF") mReplies.Enqueue((byte)c);
				}
			}
		}

		/// <summary>Bytes of sound sent so far: 16000 a second, paced by the audio devices' time scale.</summary>
		private long Arrived() => Math.Min(mStreamEnd, (long)((DateTime.UtcNow - mStreamStart).TotalSeconds * 16000 * Android.Media.AudioTrack.TimeScale) & ~1L);

		/// <summary>Waits up to 20 ms for bytes; gives 0 when none came.</summary>
		private int Read(byte[] buffer, int offset, int count)
		{
			for (int tries = 0; tries < 20; tries++)
			{
				lock (mLock)
				{
					if (!IsConnected) throw new Java.IO.IOException("socket closed");
					int n = 0;
					bool ended = mStreamEnd != long.MaxValue;
					while (!ended && n < count && mReplies.Count > 0) buffer[offset + n++] = mReplies.Dequeue();
					if (mStreamed >= 0)
					{
						long avail = Arrived() - mStreamed;
						for (; n < count && avail > 0; n++, avail--, mStreamed++)
						{
							int i = (int)(mStreamed / 2);
							short s = i < mSound.Length ? mSound[i] : (short)0;
							buffer[offset + n] = (byte)((mStreamed & 1) == 0 ? s >> 8 : s);
						}
					}
					while (ended && mStreamed >= mStreamEnd && n < count && mReplies.Count > 0) buffer[offset + n++] = mReplies.Dequeue();
					if (n > 0) return n;
				}
				System.Threading.Thread.Sleep(1);
			}
			return 0;
		}

		private class Pipe : System.IO.Stream
		{
			private readonly BluetoothSocket mSocket;
			private readonly bool mIn;
			public Pipe(BluetoothSocket socket, bool input) { mSocket = socket; mIn = input; }
			public override bool CanRead => mIn;
			public override bool CanWrite => !mIn;
			public override bool CanSeek => false;
			public override long Length => throw new NotSupportedException();
			public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
			public override void Flush() { }
			// As Mono.Android's stream wrappers do, a failure of the Java stream comes out as System.IO.IOException.
			public override int Read(byte[] buffer, int offset, int count)
			{
				try { return mSocket.Read(buffer, offset, count); }
				catch (Java.IO.IOException e) { throw new System.IO.IOException(e.Message, e); }
			}
			public override void Write(byte[] buffer, int offset, int count)
			{
				if (!mSocket.IsConnected) throw new System.IO.IOException("socket closed");
				for (int i = 0; i < count; i++) mSocket.Received(buffer[offset + i]);
			}
			public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
			public override void SetLength(long value) => throw new NotSupportedException();
		}
	}
}
