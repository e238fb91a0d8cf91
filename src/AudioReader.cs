/*
 * Records mono 16-bit PCM from the configured source and, on a background thread, hands each block
 * of nSamples to the listener. The loop runs until stopReader or a read error ends it; stopReader
 * then joins the thread and releases the recorder.
 */
using System;
using Android.Media;

namespace SKeeperMama.Droid
{
	public abstract class IAudioListener
	{
		public abstract void onReadComplete(short[] buffer);
		public abstract void onReadError(int error);
	}

	/// <summary>
	/// Reads blocks from the input on its own thread and hands each to the listener.
	/// </summary>
	public class AudioReader
	{
		public const int ERROR_INIT = 1;
		public const int ERROR_READ = 2;

		public static AudioSource mnAudioSource = AudioSource.VoiceRecognition;

		private AudioRecord mRecord = null;
		private System.Threading.Thread mThread = null;
		private volatile bool mbRunning = false;

		public void startReader(int nRate, int nSamples, IAudioListener listener)
		{
			// The buffer holds at least four blocks at two bytes per sample: 128 samples ask for
			// 1024 bytes unless the platform minimum is larger.
			int nBufSize = Math.Max(AudioRecord.GetMinBufferSize(nRate, ChannelIn.Mono, Encoding.Pcm16bit), nSamples * 2 * 4);
			mRecord = new AudioRecord(mnAudioSource, nRate, ChannelIn.Mono, Encoding.Pcm16bit, nBufSize);
			if (mRecord.State != State.Initialized)
			{
				mRecord.Release();
				mRecord = null;
				listener.onReadError(ERROR_INIT);
				return;
			}
			mRecord.StartRecording();
			mbRunning = true;
			mThread = new System.Threading.Thread(() =>
			{
				while (mbRunning)
				{
					short[] buffer = new short[nSamples];
					int nRead = mRecord.Read(buffer, 0, nSamples);
					// A block read while stopping is dropped.
					if (!mbRunning)
					{
						break;
					}
					if (nRead < 0)
					{
						mbRunning = false;
						listener.onReadError(ERROR_READ);
						break;
					}
					listener.onReadComplete(buffer);
				}
			});
			mThread.IsBackground = true;
			mThread.Start();
		}

		public void stopReader()
		{
			mbRunning = false;
			// When called from the reader thread, as from a listener, Join is skipped, since the
			// thread would wait on itself.
			if (mThread != null && mThread != System.Threading.Thread.CurrentThread)
			{
				mThread.Join();
			}
			mThread = null;
			if (mRecord != null)
			{
				mRecord.Stop();
				mRecord.Release();
				mRecord = null;
			}
		}
	}
}
