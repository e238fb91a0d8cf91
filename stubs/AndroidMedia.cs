// Stand-in for the device's audio (Android.Media, Android.Media.Audiofx): AudioRecord is the microphone, reading
// 16-bit PCM from a WAV file the host names; AudioTrack is the speaker, keeping what is written at the pace it plays;
// AudioManager keeps volumes and the Bluetooth SCO switch; MediaCodec is a pass-through codec; MediaExtractor reads WAV.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Java.Nio;

namespace Android.Media
{
	public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3 }
	public enum AudioSource { Default = 0, Mic = 1, VoiceCall = 4, VoiceRecognition = 6, VoiceCommunication = 7 }
	public enum ChannelOut { Mono = 4, Stereo = 12 }
	public enum ChannelIn { Mono = 16, Stereo = 12 }
	public enum Encoding { Pcm16bit = 2 }
	public enum AudioTrackMode { Static = 0, Stream = 1 }
	public enum State { Uninitialized = 0, Initialized = 1 }
	public enum Mode { Normal = 0, InCall = 2, InCommunication = 3 }

	/// <summary>Reads 16-bit PCM WAV files: the data chunk, its rate and channel count.</summary>
	public static class Wav
	{
		public static short[] Read(string path, out int sampleRate, out int channels)
		{
			var b = File.ReadAllBytes(path);
			if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
				throw new Java.IO.IOException("not a WAV file: " + path);
			sampleRate = 8000; channels = 1;
			for (int p = 12; p + 8 <= b.Length;)
			{
				string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
				int len = BitConverter.ToInt32(b, p + 4);
				if (id == "fmt ")
				{
					channels = BitConverter.ToInt16(b, p + 10);
					sampleRate = BitConverter.ToInt32(b, p + 12);
				}
				else if (id == "data")
				{
					len = Math.Min(len, b.Length - p - 8);
					var s = new short[len / 2];
					System.Buffer.BlockCopy(b, p + 8, s, 0, s.Length * 2);
					return s;
				}
				p += 8 + len + (len & 1);
			}
			throw new Java.IO.IOException("no data chunk: " + path);
		}
	}

	public class AudioManager : Java.Lang.Object
	{
		public const string ActionHeadsetPlug = "android.intent.action.HEADSET_PLUG";
		public const string ActionScoAudioStateUpdated = "android.media.ACTION_SCO_AUDIO_STATE_UPDATED";
		public const string ExtraScoAudioState = "android.media.extra.SCO_AUDIO_STATE";
		internal static readonly AudioManager Instance = new AudioManager();
		private readonly Dictionary<Stream, int> mVolumes = new Dictionary<Stream, int>();

		public int GetStreamMaxVolume(Stream stream) => 15;
		public void SetStreamVolume(Stream stream, int index, int flags) { lock (mVolumes) mVolumes[stream] = Math.Max(0, Math.Min(15, index)); }
		public Mode Mode { get; set; }
		public bool BluetoothScoOn { get; set; }

		/// <summary>The SCO link comes up and the system says so to the app's receivers, as Android's sticky broadcast does.</summary>
		public void StartBluetoothSco() => ScoState(1);
		public void StopBluetoothSco() => ScoState(0);
		private static void ScoState(int state)
		{
			var intent = new Android.Content.Intent(ActionScoAudioStateUpdated);
			intent.PutExtra(ExtraScoAudioState, state);
			Android.App.Application.Context.SendBroadcast(intent);
		}
	}

	/// <summary>The microphone: 16-bit PCM from the WAV file the host names (mono; silence after it ends), at the pace it is spoken.</summary>
	public class AudioRecord : Java.Lang.Object
	{
		/// <summary>The WAV file the microphone hears; with none, or none readable, the recorder does not initialise.</summary>
		public static string InputFile;
		private readonly short[] mSamples;
		private int mPos;
		private DateTime mStart;

		public AudioRecord(AudioSource source, int sampleRate, ChannelIn channel, Encoding format, int bufferSize)
		{
			try { mSamples = InputFile == null ? null : Wav.Read(InputFile, out _, out _); } catch (System.Exception) { mSamples = null; }
			State = mSamples == null ? State.Uninitialized : State.Initialized;
			SampleRate = sampleRate;
		}
		public State State { get; }
		public int SampleRate { get; }
		public bool IsRecording { get; private set; }
		public static int GetMinBufferSize(int sampleRate, ChannelIn channel, Encoding format) => 1024;
		public void StartRecording()
		{
			if (State != State.Initialized) throw new InvalidOperationException("startRecording() called on an uninitialized AudioRecord.");
			IsRecording = true; mStart = DateTime.UtcNow; mPos = 0;
		}
		/// <summary>Blocks until the samples asked for have been heard; -3 (invalid operation) when not recording.</summary>
		public int Read(short[] audioData, int offset, int size)
		{
			if (!IsRecording) return -3;
			AudioTrack.WaitUntil(mStart, mPos + size, SampleRate);
			for (int i = 0; i < size; i++, mPos++)
				audioData[offset + i] = mPos < mSamples.Length ? mSamples[mPos] : (short)0;
			return size;
		}
		public void Stop() => IsRecording = false;
		public void Release() => IsRecording = false;
	}

	/// <summary>The speaker: keeps what is written, at the pace it plays, and fires OnPeriodicNotification each time the written frames pass the period,
	/// on the track's own event thread (Android posts it to a looper, never runs it on the writer's thread); release drops what is not yet delivered.</summary>
	public class AudioTrack : Java.Lang.Object
	{
		public interface IOnPlaybackPositionUpdateListener
		{
			void OnMarkerReached(AudioTrack track);
			void OnPeriodicNotification(AudioTrack track);
		}

		/// <summary>How much faster than real time the audio devices run; the host can raise it.</summary>
		public static double TimeScale = 1.0;
		public static AudioTrack Last { get; private set; }
		private static int mNextSession = 1;

		private readonly List<short> mWritten = new List<short>();
		private readonly int mBufferFrames;
		private IOnPlaybackPositionUpdateListener mListener;
		private int mPeriod, mNextNotify, mPending;
		private System.Threading.Thread mEventThread;
		private DateTime mStart;

		public AudioTrack(Stream streamType, int sampleRate, ChannelOut channel, Encoding format, int bufferSizeInBytes, AudioTrackMode mode)
		{
			StreamType = streamType; SampleRate = sampleRate; mBufferFrames = bufferSizeInBytes / 2;
			AudioSessionId = mNextSession++;
			Last = this;
		}
		public Stream StreamType { get; }
		public int SampleRate { get; }
		public int AudioSessionId { get; }
		public bool IsPlaying { get; private set; }
		public bool IsReleased { get; private set; }
		public int PlaybackHeadPosition { get { lock (mWritten) return mWritten.Count; } }
		public short[] Written() { lock (mWritten) return mWritten.ToArray(); }

		public static int GetMinBufferSize(int sampleRate, ChannelOut channel, Encoding format) => 1024;
		public void SetPlaybackPositionUpdateListener(IOnPlaybackPositionUpdateListener listener)
		{
			mListener = listener;
			if (mEventThread == null) { mEventThread = new System.Threading.Thread(DeliverEvents) { IsBackground = true }; mEventThread.Start(); }
		}
		private void DeliverEvents()
		{
			while (true)
			{
				lock (mWritten)
				{
					while (mPending == 0 && !IsReleased) System.Threading.Monitor.Wait(mWritten);
					if (IsReleased) return;
					mPending--;
				}
				mListener.OnPeriodicNotification(this);
			}
		}
		public void SetPositionNotificationPeriod(int periodInFrames) { mPeriod = periodInFrames; mNextNotify = PlaybackHeadPosition + periodInFrames; }
		public void Play() { if (!IsPlaying) { IsPlaying = true; mStart = DateTime.UtcNow.AddSeconds(-mWritten.Count / (double)SampleRate / TimeScale); } }

		internal static void WaitUntil(DateTime start, int frames, int rate)
		{
			var due = start.AddSeconds(frames / (double)rate / TimeScale);
			var wait = due - DateTime.UtcNow;
			if (wait > TimeSpan.Zero) System.Threading.Thread.Sleep(wait);
		}

		/// <summary>Blocks while the track's buffer is full, as a streaming track does once it plays.</summary>
		public int Write(short[] audioData, int offsetInShorts, int sizeInShorts)
		{
			if (IsReleased) return -3;
			if (IsPlaying) WaitUntil(mStart, mWritten.Count + sizeInShorts - mBufferFrames, SampleRate);
			int n = Math.Max(0, Math.Min(sizeInShorts, audioData.Length - offsetInShorts));
			lock (mWritten)
			{
				mWritten.AddRange(new ArraySegment<short>(audioData, offsetInShorts, n));
				for (; mListener != null && mPeriod > 0 && mWritten.Count >= mNextNotify; mNextNotify += mPeriod) mPending++;
				System.Threading.Monitor.Pulse(mWritten);
			}
			return n;
		}
		public void Flush() { }
		public void Stop() => IsPlaying = false;
		public void Release() { IsPlaying = false; lock (mWritten) { IsReleased = true; System.Threading.Monitor.Pulse(mWritten); } }
	}

	public class MediaPlayer : Java.Lang.Object
	{
		public string DataSource { get; private set; }
		public bool IsPrepared { get; private set; }
		public bool IsPlaying { get; private set; }
		public void SetDataSource(string path)
		{
			if (!File.Exists(path)) throw new Java.IO.IOException("no such file: " + path);
			DataSource = path;
		}
		public void Prepare()
		{
			if (DataSource == null) throw new InvalidOperationException("prepare called in state Idle");
			IsPrepared = true;
		}
		public void Start()
		{
			if (!IsPrepared) throw new InvalidOperationException("start called in an unprepared state");
			IsPlaying = true;
		}
		public void Stop() => IsPlaying = false;
		public void Release() => IsPlaying = IsPrepared = false;
	}

	public class MediaFormat : Java.Lang.Object
	{
		public const string KeyMime = "mime", KeyChannelCount = "channel-count", KeySampleRate = "sample-rate", KeyBitRate = "bitrate", KeyAacProfile = "aac-profile";
		private readonly Dictionary<string, object> mValues = new Dictionary<string, object>();
		public void SetString(string name, string value) => mValues[name] = value;
		public void SetInteger(string name, int value) => mValues[name] = value;
		public string GetString(string name) => mValues.TryGetValue(name, out var v) ? v as string : null;
		public int GetInteger(string name) => mValues.TryGetValue(name, out var v) && v is int n ? n : throw new Java.Lang.IllegalArgumentException("no key " + name);
	}

	[Flags] public enum MediaCodecConfigFlags { None = 0, Encode = 1 }
	[Flags] public enum MediaCodecBufferFlags { None = 0, KeyFrame = 1, CodecConfig = 2, EndOfStream = 4 }

	/// <summary>A pass-through codec: each queued input comes out as one output frame of the same bytes; an encoder
	/// first gives a 2-byte codec-config buffer, as Android's AAC encoder does. A frame takes time, as on a device: a
	/// poll that does not wait gets only the frames of inputs queued before the latest one.</summary>
	public class MediaCodec : Java.Lang.Object
	{
		public const int InfoTryAgainLater = -1;
		public const int InputCapacity = 4096;
		private const int BufferCount = 4;

		public class BufferInfo : Java.Lang.Object
		{
			public int Offset, Size;
			public long PresentationTimeUs;
			public MediaCodecBufferFlags Flags;
		}

		private readonly bool mEncoder;
		private readonly ByteBuffer[] mInput = Enumerable.Range(0, BufferCount).Select(_ => ByteBuffer.Allocate(InputCapacity)).ToArray();
		private readonly ByteBuffer[] mOutput = Enumerable.Range(0, BufferCount).Select(_ => ByteBuffer.Allocate(InputCapacity)).ToArray();
		private readonly bool[] mOutputBusy = new bool[BufferCount];
		private readonly Queue<(byte[] Data, long Time, MediaCodecBufferFlags Flags)> mPending = new Queue<(byte[], long, MediaCodecBufferFlags)>();
		private int mNextInput, mReady;
		private bool mStarted;
		private MediaFormat mFormat;

		private MediaCodec(bool encoder) { mEncoder = encoder; }
		public static MediaCodec CreateEncoderByType(string mime) => new MediaCodec(true);
		public static MediaCodec CreateDecoderByType(string mime) => new MediaCodec(false);
		public void Configure(MediaFormat format, object surface, object crypto, MediaCodecConfigFlags flags) => mFormat = format;
		public void Start()
		{
			mStarted = true;
			if (mEncoder)
			{
				// AudioSpecificConfig: object type, rate index and channels, as an AAC encoder first reports it.
				int[] rates = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };
				int idx = Math.Max(0, Array.IndexOf(rates, mFormat.GetInteger(MediaFormat.KeySampleRate)));
				int ch = mFormat.GetInteger(MediaFormat.KeyChannelCount);
				mPending.Enqueue((new[] { (byte)((2 << 3) | (idx >> 1)), (byte)(((idx & 1) << 7) | (ch << 3)) }, 0, MediaCodecBufferFlags.CodecConfig));
			}
		}
		public ByteBuffer[] GetInputBuffers() => mInput;
		public ByteBuffer[] GetOutputBuffers() => mOutput;
		public int DequeueInputBuffer(long timeoutUs)
		{
			if (!mStarted) throw new InvalidOperationException("codec not started");
			int i = mNextInput;
			mNextInput = (mNextInput + 1) % BufferCount;
			mInput[i].Clear();
			return i;
		}
		public void QueueInputBuffer(int index, int offset, int size, long presentationTimeUs, MediaCodecBufferFlags flags)
		{
			var data = new byte[size];
			mReady = mPending.Count;
			mInput[index].Position(offset);
			mInput[index].Get(data, 0, size);
			mPending.Enqueue((data, presentationTimeUs, flags));
		}
		public int DequeueOutputBuffer(BufferInfo info, long timeoutUs)
		{
			int slot = Array.IndexOf(mOutputBusy, false);
			if (mPending.Count == 0 || slot < 0 || (timeoutUs == 0 && mReady == 0)) return InfoTryAgainLater;
			mReady = Math.Max(0, mReady - 1);
			var (data, time, flags) = mPending.Dequeue();
			mOutputBusy[slot] = true;
			mOutput[slot].Clear();
			mOutput[slot].Put(data, 0, data.Length);
			mOutput[slot].Position(0);
			mOutput[slot].Limit(data.Length);
			info.Offset = 0; info.Size = data.Length; info.PresentationTimeUs = time; info.Flags = flags;
			return slot;
		}
		public void ReleaseOutputBuffer(int index, bool render) => mOutputBusy[index] = false;
		public void Stop() => mStarted = false;
		public void Release() => mStarted = false;
	}

	/// <summary>Reads a WAV file as one "audio/raw" track of PCM samples, a chunk at a time.</summary>
	public class MediaExtractor : Java.Lang.Object
	{
		private byte[] mData;
		private int mPos, mRate, mChannels;
		private const int ChunkBytes = 2048;

		public void SetDataSource(string path)
		{
			if (!File.Exists(path)) throw new Java.IO.IOException("no such file: " + path);
			var s = Wav.Read(path, out mRate, out mChannels);
			mData = new byte[s.Length * 2];
			System.Buffer.BlockCopy(s, 0, mData, 0, mData.Length);
		}
		public void SetDataSource(Android.Content.Context context, Android.Net.Uri uri, IDictionary<string, string> headers)
		{
			if (uri.Scheme != "file") throw new Java.IO.IOException("no provider for " + uri);
			SetDataSource(uri.Path);
		}
		public int TrackCount => mData == null ? 0 : 1;
		public MediaFormat GetTrackFormat(int index)
		{
			var f = new MediaFormat();
			f.SetString(MediaFormat.KeyMime, "audio/raw");
			f.SetInteger(MediaFormat.KeySampleRate, mRate);
			f.SetInteger(MediaFormat.KeyChannelCount, mChannels);
			return f;
		}
		public void SelectTrack(int index) { }
		public int ReadSampleData(ByteBuffer byteBuf, int offset)
		{
			if (mPos >= mData.Length) return -1;
			int n = Math.Min(ChunkBytes, Math.Min(mData.Length - mPos, byteBuf.Capacity() - offset));
			byteBuf.Position(offset);
			byteBuf.Put(mData, mPos, n);
			return n;
		}
		public bool Advance() { mPos += ChunkBytes; return mPos < mData.Length; }
		public void Release() => mData = null;
	}
}

namespace Android.Media.Audiofx
{
	public class Equalizer : Java.Lang.Object
	{
		private readonly short[] mLevels = new short[5];
		/// <summary>Set by the host for a device without the effect: making one throws, as there.</summary>
		public static bool Unsupported;
		public Equalizer(int priority, int audioSession) { if (Unsupported) throw new Java.Lang.UnsupportedOperationException("effect library not loaded"); }
		public short[] GetBandLevelRange() => new short[] { -1500, 1500 };
		public void SetBandLevel(short band, short level) => mLevels[band] = level;
		public bool Enabled { get; private set; }
		public int SetEnabled(bool enabled) { Enabled = enabled; return 0; }
		public void Release() => Enabled = false;
	}

	public class BassBoost : Java.Lang.Object
	{
		public BassBoost(int priority, int audioSession) { }
		public void Release() { }
	}
}
