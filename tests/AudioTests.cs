// AudioUtils (ISKMZAudio) as MeasureView drives it; each test puts back the static state it changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Android.Bluetooth;
using Android.Media;
using Android.Media.Audiofx;
using SKeeperMama;
using SKeeperMama.Droid;
using SKMZ;
using Xamarin.Forms;
using Xunit;
using static SKeeperMama.Droid.AudioUtils;
using static SKeeperMama.CSKMZAudio;

/// <summary>
/// xUnit makes one instance per test, so the constructor prepares the audio and settings before
/// each test and Dispose restores them after it.
/// </summary>
public class AudioTests : IDisposable
{
	// Hands every callback on to MeasureView, keeping what came, in order.
	class Spy : IRecordCallback, IPlayCallback
	{
		/// <summary>
		/// Callbacks arrive on the audio threads while the test polls, so Add and Has take the
		/// lock; the asserts read the list once the run is over.
		/// </summary>
		public readonly List<string> Calls = new List<string>();
		public readonly List<int> Bpm = new List<int>(), Pos = new List<int>();
		public float MaxLevel;
		static MeasureView MV => App.mMeasureView;
		void Add(string s) { lock (Calls) Calls.Add(s); }
		public bool Has(string s) { lock (Calls) return Calls.Contains(s); }
		/// <summary>
		/// Command and parameter are joined as digits, so onCommand(4, 1) is recorded as cmd41.
		/// </summary>
		public void onCommand(int c, int p) { Add("cmd" + c + p); MV.onCommand(c, p); }
		public void onRMSLevel(float f) { Add("rms"); MaxLevel = Math.Max(MaxLevel, f); MV.onRMSLevel(f); }
		/// <summary>
		/// Calls keeps only the block index, so data0 to data124 are the 125 blocks of a 2 s
		/// measure.
		/// </summary>
		public void onData(int g, int hb, int bpm) { Add("data" + g); Bpm.Add(bpm); MV.onData(g, hb, bpm); }
		public void onStop() { Add("stop"); MV.onStop(); }
		public void onReadError(int e) { }
		public void onAudioStop() { Add("astop"); MV.onAudioStop(); }
		public void onUpdatePos(int p) { Pos.Add(p); MV.onUpdatePos(p); }
	}

	// Feeds level readings as the countdown does.
	class Levels : AudioUtils
	{
		/// <summary>
		/// Each call passes a block of 128 samples alternating v and -v, whose RMS is exactly |v|,
		/// giving 95 equal readings.
		/// </summary>
		public static void Feed(short v) { for (int i = 0; i < 95; i++) GetLastxSecRMS(Enumerable.Range(0, 128).Select(k => (short)(k % 2 == 0 ? v : -v)).ToArray(), 128); }
	}

	readonly ISKMZAudio mAudio;
	readonly Spy mSpy = new Spy();
	readonly MZBluetooth mBT = MZBluetooth.Inst();
	static SettingInfo S => SettingInfo.mCurrSettings;
	readonly int mTime = S.measuretime, mAutoGain = S.autogain, mAmp = S.baseampfact;
	readonly ProfileInfo mProfile = ProfileInfo.mPfCurr;
	readonly bool mDataComm = MZBluetooth.Inst().mbUseDataComm;
	readonly string mStorage;
	BluetoothDevice mDev;

	public AudioTests()
	{
		Host.Start();
		mStorage = Android.OS.Environment.ExternalStorageDirectory.Path;
		mAudio = DependencyService.Get<ISKMZAudio>();
		mAudio.InitAudio(mSpy, mSpy);
		AudioTrack.TimeScale = 8;
		// A 2 s measure: the tests expect 16000 samples from it, 125 blocks of 128.
		S.measuretime = 2;
		ProfileInfo.mPfCurr = new ProfileInfo { mode = ProfileInfo.MODE_MAN };
		mnAudioSource = AUDIO_SOURCE_BLUETOOTH_AD;
	}

	public void Dispose()
	{
		if (mbIsRecording)
			mAudio.StopRecord();
		if (mDev != null)
		{
			BluetoothAdapter.DefaultAdapter.Disconnect(mDev);
			App.HideDialog(App.DIALOG_DISCONNECTED);
		}
		mAudio.InitAudio(App.mMeasureView, App.mMeasureView);
		AudioTrack.TimeScale = 1;
		AudioRecord.InputFile = null;
		S.measuretime = mTime; S.autogain = mAutoGain; S.baseampfact = mAmp;
		ProfileInfo.mPfCurr = mProfile;
		mBT.mbUseDataComm = mDataComm;
		mbRecordWaveAll = false;
		// Runs after mbUseDataComm is restored, because the default gain depends on the link mode,
		// x2 for input as the reprocessing test shows.
		SetInputGainDefault();
	}

	/// <summary>
	/// Polls every 10 ms; the assert is reached only while done is false, so it fails once the
	/// deadline has passed.
	/// </summary>
	static void Until(Func<bool> done, int ms = 10000)
	{
		for (var t = DateTime.Now.AddMilliseconds(ms); !done(); Thread.Sleep(10))
			Assert.True(DateTime.Now < t, "timed out");
	}

	// The new WAV file, once it has the header WaveFile writes for the samples it holds; its name.
	byte[] SavedWave(string[] before, string tail, int samples = -1)
	{
		string f = null;
		byte[] b = null;
		// Waits for exactly one new file whose first 44 bytes match the header for (length - 44) /
		// 2 samples and, when samples is given, whose length is 44 + 2 * samples, so 16000 samples
		// need 32044 bytes.
		Until(() => (f = Directory.GetFiles(mStorage).Except(before).SingleOrDefault()) != null && (b = File.ReadAllBytes(f)).Length >= 44
			&& b.Take(44).SequenceEqual(WaveFile.GetFileHeader((b.Length - 44) / 2)) && (samples < 0 || b.Length == 44 + 2 * samples));
		// The name holds the date and time, the device model in brackets, the tail, then _Man.wav.
		Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d_\d\d_\d\d_\[" + Regex.Escape(Android.OS.Build.Model) + @"\]_" + tail + "_Man.wav$", Path.GetFileName(f));
		return b;
	}

	/// <summary>
	/// The bytes the fake stethoscope received, read as characters.
	/// </summary>
	string Sent() => new string(mDev.Received.Select(b => (char)b).ToArray());

	BluetoothDevice Connect(string wav)
	{
		mDev = new BluetoothDevice("Stethoscope-1", "00:11:22:33:44:55") { SoundFile = wav };
		BluetoothAdapter.DefaultAdapter.AddBondedDevice(mDev);
		BluetoothAdapter.DefaultAdapter.Connect(mDev);
		mBT.mbUseDataComm = true;
		return mDev;
	}

	[Fact]
	public void DataLinkRecordsMeasureTimeWithHandshakesAndPlaysConvertedAudio()
	{
		mBT.mbUseDataComm = true;	// refused with no stethoscope: the measure ends, the next one runs
		Assert.Equal(0, App.mMeasureView.StartMeasure(300));
		// The refusal reports command 4 with parameter 1, then stop, and the record callback is
		// cleared.
		Until(() => mSpy.Has("cmd41") && mRecordCallback == null);
		Assert.Equal(new[] { "cmd41", "stop" }, mSpy.Calls);
		// The refused measure leaves the waiting dialog up until a stethoscope connects.
		Assert.True(Host.Dialog("Waiting"));
		mSpy.Calls.Clear();
		var src = Host.Beats(75, 20);
		Connect(Host.Wav("link.wav", src));
		Assert.False(Host.Dialog("Waiting"));
		var before = Directory.GetFiles(mStorage);
		mbRecordWaveAll = true;
		var ring = new System.Collections.Generic.List<int>();	// commands to the ring, which its renderer may reset to 0
		var ct = App.mMeasureView.mCircleTimer;
		ct.PropertyChanged += (s, e) => { if (e.PropertyName == "mnStarted" && ct.mnStarted > 0) ring.Add(ct.mnStarted); };
		Assert.Equal(0, App.mMeasureView.StartMeasure(300));
		Assert.Equal(3, mAudio.StartRecord());
		Until(() => mSpy.Has("cmd10"));
		Assert.Equal(STATE_RECORD, getState());
		Until(() => mSpy.Has("cmd20") && mRecordCallback == null);	// StopRecord done

		// The 125 data blocks of 128 samples make the 16000 samples of 2 s, with cmd10 before them
		// and stop and cmd20 after, rms readings left out.
		Assert.Equal(Enumerable.Range(0, 125).Select(i => "data" + i).Prepend("cmd10").Concat(new[] { "stop", "cmd20" }), mSpy.Calls.Where(c => c != "rms"));
		int start = mSpy.Calls.IndexOf("data0");
		// Level readings come only before the first data block, more than ten of them, and the
		// beats push the highest above 1000.
		Assert.True(start > 10 && !mSpy.Calls.Skip(start).Contains("rms") && mSpy.MaxLevel > 1000);
		Assert.Equal(mSpy.Bpm.Last(), MeasureView.mnCurrBPM);
		Assert.InRange(MeasureView.mnCurrBPM, 73, 77);
		Assert.Equal(MeasureView.mnCurrBPM.ToString(), App.mMeasureView.mLblBPM.Text);
		Assert.Equal(new[] { 1, 2 }, ring);
		Assert.Equal(16000, mWaveIndex);

		Assert.Matches("^SA+E$", Sent());
		Assert.Equal(Android.Media.Stream.Music, AudioTrack.Last.StreamType);
		var played = AudioTrack.Last.Written();	// the loudest block went out whole
		// Among the first 116 blocks of 128 converted samples, the one with the lowest minimum,
		// the deepest swing, is sought as an unbroken run anywhere in what AudioTrack got.
		var loud = Enumerable.Range(0, 116).Select(i => mConvertedBuffer.Skip(i * 128).Take(128).ToArray()).OrderBy(k => k.Min()).First();
		Assert.Contains(Enumerable.Range(0, played.Length - 127), i => played.Skip(i).Take(128).SequenceEqual(loud));
		var bd = SavedWave(before, "BD");
		Assert.InRange(bd.Length, 44 + 2 * 16000, 44 + 2 * 40000);
		var got = new short[(bd.Length - 44) / 2];	// the stethoscope's stream, little-endian
		Buffer.BlockCopy(bd, 44, got, 0, got.Length * 2);
		// The saved samples must be one unbroken stretch of the source, starting at any of its
		// first 100000 offsets.
		Assert.Contains(Enumerable.Range(0, 100000), i => src.Skip(i).Take(got.Length).SequenceEqual(got));
		Assert.Equal(STATE_NONE, getState());
	}

	[Fact]
	public void DataLinkStethoscopeNotAnsweringIsRetriedOnceThenStopped()
	{
		Connect(null).AnswersStart = false;
		Assert.Equal(0, mAudio.StartRecord());
		Until(() => mbRecordTerminated && mRecordCallback == null);
		// Two start commands sent and two cmd30 reports mean one retry before stopping.
		Assert.Equal(new[] { "cmd30", "cmd30", "stop" }, mSpy.Calls);
		Assert.Equal("SS", Sent());
		mRecordCallback = mPrevRecordCallback = null;	// and with no callback
		Assert.Equal(0, mAudio.StartRecord());
		Until(() => mbRecordTerminated && !mbIsRecording);
		// The retry happens without a callback too, adding two more S.
		Assert.Equal("SSSS", Sent());
	}

	[Fact]
	public void InputRecordsMeasureTimeSwitchingScoPlaysLiveAndSavesAllInput()
	{
		mBT.mbUseDataComm = false;
		var rnd = new Random(5);	// noise: no two stretches alike
		var mic = Host.Beats(75, 20).Select(s => (short)(s + rnd.Next(-20, 21))).ToArray();
		AudioRecord.InputFile = Host.Wav("mic.wav", mic);
		var before = Directory.GetFiles(mStorage);
		mbRecordWaveAll = true;
		Assert.Equal(0, App.mMeasureView.StartMeasure(300));
		Assert.Equal(STATE_RECORD, getState());
		Assert.True(mBT.mbScoConnected);
		Until(() => mRecordCallback == null);	// StopRecord done
		Assert.Equal(STATE_NONE, getState());
		Assert.False(mBT.mbScoConnected);

		Assert.Equal(16000, mWaveIndex);
		Assert.Equal(Enumerable.Range(0, 125).Select(i => "data" + i).Append("stop"), mSpy.Calls.Where(c => c != "rms"));
		Assert.InRange(mSpy.Bpm.Last(), 73, 77);
		var raw = mRawBuffer.Take(16000).ToArray();
		// Finds the block-aligned offset in the microphone data where the measured 16000 samples
		// begin.
		int at = Enumerable.Range(0, mic.Length / 128 - 125).Select(i => i * 128).First(i => mic.Skip(i).Take(16000).SequenceEqual(raw));
		// The RMS graph has 125 positive entries followed by zeros, and the waveform graph has
		// data in its first 125.
		Assert.True(mRMSGraphBuffer.Take(125).All(v => v > 0) && mRMSGraphBuffer.Skip(125).Take(500).All(v => v == 0) && mWaveFormGraphBuffer.Take(125).Any(v => v != 0));
		Assert.Equal(Android.Media.Stream.VoiceCall, AudioTrack.Last.StreamType);	// played live, x8
		// The first 8000 played samples are the raw ones times 8, clamped to the short range, so
		// 5000 plays as 32767.
		Assert.Equal(raw.Take(8000).Select(s => (short)Math.Clamp(s * 8, -32768, 32767)), AudioTrack.Last.Written().Take(8000));

		// All input up to the end of the measure is saved: if the measure began at offset 2560,
		// mWIForWave is 18560.
		Assert.Equal(at + 16000, mWIForWave);
		var b = SavedWave(before, "1.000", mWIForWave);
		Assert.Equal(mic.Take(mWIForWave).SelectMany(BitConverter.GetBytes), b.Skip(44));
	}

	[Fact]
	public void PlaybackPausesResumesStopsAndReportsState()
	{
		mBT.mbUseDataComm = true;
		mAudio.SetRawBuffer(Host.Beats(75, 4), 0, false);
		Assert.True(mAudio.StartPlay());
		Until(() => mSpy.Pos.Count > 3);
		Assert.Equal(STATE_PLAY, getState());
		// With the data link on, this toggle turns mbMuteDataMode off; the end of the test turns
		// it on and off again.
		SetMuteOnOff();
		Assert.False(mbMuteDataMode);
		Assert.True(mAudio.PauseAudio());
		Assert.Equal(STATE_PAUSE, getState());
		// No samples are written during the pause: the count is the same 100 ms apart.
		Thread.Sleep(100);
		int n = AudioTrack.Last.Written().Length;
		Thread.Sleep(100);
		Assert.Equal(n, AudioTrack.Last.Written().Length);
		mAudio.ResumeAudio();
		Until(() => mSpy.Has("astop"));
		Assert.Equal(STATE_NONE, getState());
		Assert.Equal(mConvertedBuffer.Take(32000), AudioTrack.Last.Written().Take(32000));
		var pos = mSpy.Pos.ToArray();
		// Positions come in steps of 256, never past 32000 and never going back.
		Assert.True(pos.Length > 100 && pos.All(p => p % 256 == 0 && p <= 32000) && pos.Zip(pos.Skip(1)).All(p => p.First <= p.Second));

		mSpy.Calls.Clear();
		Equalizer.Unsupported = true;	// a device without the effect plays all the same
		mAudio.StartPlay();
		Equalizer.Unsupported = false;
		Until(() => AudioTrack.Last.Written().Length > 0);
		mAudio.StopPlay();
		// StopPlay ends play within 1 s, before 16000 samples are written.
		Until(() => mSpy.Has("astop"), 1000);
		Assert.True(AudioTrack.Last.Written().Length < 16000);

		SetMuteOnOff();
		Assert.True(mbMuteDataMode);
		SetMuteOnOff();
		mBT.mbUseDataComm = false;
		SetMuteOnOff();
		Assert.False(mbMuteDataMode);
	}

	[Fact]
	public void ReprocessingRebuildsGraphsBeatMarksRatesAndFetalBpm()
	{
		var heart = Host.Beats(75, 10);
		mBT.mbUseDataComm = true;
		SetInputGainDefault();
		// Loading the raw buffer again reprocesses it, so the peak follows the current input gain.
		int Peak() { mAudio.SetRawBuffer(heart, 0, false); return mConvertedBuffer.Take(80000).Max(s => Math.Abs((int)s)); }
		int peak = Peak();
		Assert.Equal(80000, mWaveIndex);
		Assert.False(MainActivity.mbHeadsetPluged);
		var marks = mabHeartBeatOn.Where(v => v != 0).ToArray();
		// The low 16 bits of each mark count the beats 1, 2, 3 in order; the bits above them hold
		// the rate, checked from the third mark on.
		Assert.Equal(Enumerable.Range(1, marks.Length), marks.Select(v => v & 0xFFFF));
		Assert.InRange(marks.Length, 11, 13);
		Assert.All(marks.Skip(2), v => Assert.InRange(v >> 16, 73, 77));
		// Kinds 2 and 1 give the adult rate; 3 and 4 give 0 outside fetal mode.
		Assert.InRange(mAudio.GetHBValues(2, 0), 73, 77);
		Assert.InRange(mAudio.GetHBValues(1, 9000), 73, 77);
		Assert.Equal(0, mAudio.GetHBValues(3, 0));
		Assert.Equal(0, mAudio.GetHBValues(4, 0));
		var rms = mRMSGraphBuffer;	// a burst every 50 blocks
		// At 75 a minute a beat comes every 0.8 s; at the 8000 samples a second that 16000 in 2 s
		// implies, that is 6400 samples, 50 blocks of 128.
		Assert.All(Enumerable.Range(0, 13), k => Assert.True(rms[50 * k] > 0 && rms[50 * k + 25] == 0));
		Assert.All(Enumerable.Range(0, 625).Where(i => mWaveFormGraphBuffer[i] != 0), i => Assert.Equal(0, i % 50));

		SetInputGain(2f, 4f);
		Assert.InRange(Peak() - 2 * peak, -2, 2);
		SetInputGainDefault();
		Assert.Equal(peak, Peak());
		mBT.mbUseDataComm = false;	// input default: x2
		SetInputGainDefault();
		Assert.InRange(Peak() - 2 * peak, -2, 2);

		ProfileInfo.mPfCurr = new ProfileInfo { mode = ProfileInfo.MODE_FETAL };
		MeasureView.mnCurrBPM = 0;
		var rnd = new Random(3);	// beats every 25 blocks over low noise
		// At 150 a minute the beats come every 25 blocks; setData takes the samples through a
		// ShortBuffer.
		setData(Java.Nio.ShortBuffer.Wrap(Host.Beats(150, 8).Select(s => (short)(s + rnd.Next(-20, 21))).ToArray()), 2, false);
		marks = mabHeartBeatOn.Where(v => v != 0).ToArray();
		// In fetal mode the rate moves to the top 8 bits and bits 16 to 23 stay 0.
		Assert.All(marks.Skip(2), v => Assert.InRange((uint)v >> 24, 148u, 152u));
		Assert.All(marks, v => Assert.Equal(0, (v >> 16) & 0xFF));
		Assert.InRange(MeasureView.mnCurrBPM, 148, 152);
		Assert.InRange(mAudio.GetHBValues(3, 0), 148, 152);
		// Each of 20 beats leaves a swing above 20 in its first 5 waveform entries and a 0 halfway
		// to the next.
		Assert.All(Enumerable.Range(0, 20), k => Assert.True(mWaveFormGraphBuffer.Skip(25 * k).Take(5).Max(v => Math.Abs(v)) > 20 && mWaveFormGraphBuffer[25 * k + 12] == 0));
		Assert.Equal(0, mAudio.GetHBValues(2, 0));
	}

	[Fact]
	public void CompLevelFollowsPreampLevelClampsAndRetry()
	{
		mBT.mbUseDataComm = true;
		S.baseampfact = 5;	// preamp 1.45
		S.autogain = 0;
		Assert.Equal(1.45f, mAudio.SetCompLevel());
		S.autogain = 1;
		ProfileInfo.mPfCurr.mcGetGain = 50;
		ProfileInfo.mPfCurr.mfGainComp = 1.7f;
		Assert.Equal(1.7f, mAudio.SetCompLevel());
		ProfileInfo.mPfCurr.mcGetGain = 1;
		mcRMS = 0;
		Assert.Equal(1.45f, mAudio.SetCompLevel());	// too few readings

		S.baseampfact = 3;	// preamp 1.0
		Levels.Feed(50);
		// Level 50 gives 50.2 / 50 = 1.004, the target over the level.
		Assert.Equal(50.2f / 50, mAudio.SetCompLevel(), 4);
		Levels.Feed(200);
		// 50.2 / 200 would be about 0.25; the result stops at 0.45.
		Assert.Equal(0.45f, mAudio.SetCompLevel());
		Assert.False(mbSaveCandLevel);
		Levels.Feed(15);
		// 50.2 / 15 is about 3.35; the result stops at 3.0.
		Assert.Equal(3.0f, mAudio.SetCompLevel());
		Levels.Feed(10);	// ratio 5: retry
		Assert.Equal(-1f, mAudio.SetCompLevel());
		// A retry resets the profile's count to 0 and its compensation to 1.
		Assert.True(ProfileInfo.mPfCurr.mcGetGain == 0 && ProfileInfo.mPfCurr.mfGainComp == 1f);
		ProfileInfo.mPfCurr = new ProfileInfo { mode = ProfileInfo.MODE_FETAL, mcGetGain = 5, mfGainComp = 2f };
		Levels.Feed(1000);	// ratio 0.05, fetal
		// In fetal mode the same low ratio gives 0.9 and takes the count from 5 to 4.
		Assert.Equal(0.9f, mAudio.SetCompLevel(), 4);
		Assert.Equal(4, ProfileInfo.mPfCurr.mcGetGain);
		Levels.Feed(0);
		Assert.Equal(-1f, mAudio.SetCompLevel());

		mBT.mbUseDataComm = false;	// input: 2200 / level
		Levels.Feed(1000);
		// 2200 / 1000 = 2.2.
		Assert.Equal(2.2f, mAudio.SetCompLevel(), 4);
		S.autogain = 2;	// silence in seconds 2 to 5 leaves the gain as it is
		mAudio.SetRawBuffer(new short[48000], 0, false);
		// 48000 silent samples, 6 s at that rate, leave mfLevelComp at 2.2.
		Assert.Equal(2.2f, mfLevelComp, 4);
	}
}
