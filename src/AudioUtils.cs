/*
 * Captures, processes and plays heart-sound audio for the shared audio interface, and is
 * registered with the Xamarin.Forms dependency service. Recording takes one of two paths. In
 * Bluetooth data mode, writeBTData runs on its own thread, handshakes with the device and appends
 * its big-endian byte stream to mBTDataRevBuf; BTDataPlayTask plays the converted output, and each
 * 128-frame position notification calls ProcessingBTData to filter the next block. Otherwise an
 * AudioReader delivers blocks to SKMZAListener, and PlayingInputToOutput echoes the raw input to
 * the speaker. Both paths fill mRawBuffer, mConvertedBuffer and the graph buffers through
 * ApplyFAndGraphBTData. PlayTask later plays mConvertedBuffer, convertData reprocesses a stored
 * raw buffer offline, and all state is static and shared between the threads.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.Media.Audiofx;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.IO;
using Java.Nio;
using Java.Nio.Channels;
using SKMZ;
using System;
using Xamarin.Forms;

[assembly: Dependency(typeof(SKeeperMama.Droid.AudioUtils))]

namespace SKeeperMama.Droid
{
	/// <summary>
	/// The instance members implement the interface but read and write only static fields, so every
	/// instance drives the same recorder and player.
	/// </summary>
	public class AudioUtils : CSKMZAudio, ISKMZAudio
	{
		public AudioUtils ()
		{
		}

		/// <summary>
		/// Values returned by getState.
		/// </summary>
		public const int STATE_NONE = 0;
		public const int STATE_RECORD = 1;
		public const int STATE_PLAY = 2;
		public const int STATE_PAUSE = 3;

		public const int NOISE_CANCELLER_NORMAL = 0;
		public const int NOISE_CANCELLER_SILENT = 1;
		/// <summary>
		/// Block size for every processing step; in the Bluetooth byte stream one block is 256
		/// bytes.
		/// </summary>
		public const int FFT_SAMPLES = 128;
		/// <summary>
		/// 94 blocks of 128 samples span about 1.5 s at 8000 Hz; this is the length of the
		/// afLastValues ring.
		/// </summary>
		private const int COUNT_FOR_RMS_X_SEC = 94;

		public const int AUDIO_SOURCE_BLUETOOTH_AD = 0;
		public const int AUDIO_SOURCE_LINE_IN = 1;
		public const int AUDIO_SOURCE_INNER_MIC = 2;

		private static AudioReader audio = null;
		private static AudioTrack player = null;
		/// <summary>
		/// Computed once, in bytes, by createPlayer; a nonzero value also means the music volume
		/// has already been set.
		/// </summary>
		private static int mnMinSizeToPlay = 0;
		/// <summary>
		/// All zeros; written to the player whenever no converted audio is ready.
		/// </summary>
		private static short[] mMuteBuffer = null;
		/// <summary>
		/// Holds one block copied out of mConvertedBuffer before it is written to the player.
		/// </summary>
		public static short[] msSoundBuf = new short[FFT_SAMPLES];

		public static PlayTask playTask;
		public static BTDataPlayTask mBTDataPlayTask;

		/// <summary>
		/// Read position in mRawBuffer for the microphone monitor thread.
		/// </summary>
		private static int mnPlayedIndex = 0;
		private static System.Threading.Thread mPlayingThread = null;
		private static System.Threading.Thread mRecordingThread = null;

		/// <summary>
		/// Ring of the most recent block RMS values; SetCompLevel sorts it in place before picking
		/// a high value.
		/// </summary>
		private static readonly float[] afLastValues = new float[COUNT_FOR_RMS_X_SEC];
		public static int mnAudioSource = AUDIO_SOURCE_BLUETOOTH_AD;                // 0: BD(Broad Data) 1:Line-In 2:inner MIC

		private static int mnTailBTDRBuf = 0;       // Tail index of buffer with data received from mozart
		private static int mnHeadBTDRBuf = 0;       // Index of buffer with analyzed data received from mozart
		private static int mnRecordBTDRBuf = 0;       // Index of buffer with analyzing data received from mozart
		private static int mnTailWI = 0;          // Index of buffer with data converted
		/// <summary>
		/// 1120000 bytes hold 560000 16-bit samples, 70 s at 8000 Hz; the indexes below only grow
		/// during a session and are reset by StartRecord.
		/// </summary>
		private const int mnSizeOfBTDRBuf = 1120000;
		private static byte[] mBTDataRevBuf = new byte[mnSizeOfBTDRBuf];      // store data from mozart
		public static bool mbRecordTerminated = true;

		private static short[] mInBufBTD = new short[FFT_SAMPLES];
		private static float[] mfTempBTD = new float[FFT_SAMPLES];

		/// <summary>
		/// Indexed by mnModeInBQ: 0 gives 28000 for non-fetal and 1 gives 2500 for fetal speaker
		/// output.
		/// </summary>
		private static readonly float[] mfMidGain = { 28000f, 2500f };
		public static float mfRMSScreenRatio = 100.0f;
		/// <summary>
		/// 1 for fetal, 0 otherwise; set only by SetBiquadMode.
		/// </summary>
		private static int mnModeInBQ = 0;
		/// <summary>
		/// Toggled by SetMuteOnOff; while true, the data-mode monitor writes silence in place of
		/// converted audio.
		/// </summary>
		public static bool mbMuteDataMode = false;
		/// <summary>
		/// When true, SetCompLevel takes the preamp table value and skips measurement.
		/// </summary>
		public static bool mbGainFixOne = false;

		private static SKMZAListener mListener = new SKMZAListener ();
		/// <summary>
		/// One block of 16-bit output, filled by ApplyFAndGraphBTData and then copied into
		/// mConvertedBuffer.
		/// </summary>
		private static short[] outData = new short[FFT_SAMPLES];

		private static void SetInputGain ()
		{
		}

		public static void EndCountdown ()
		{
			// Setting mbRecStart ends the countdown loops in writeBTData, ProcessingBTData,
			// onReadComplete and PlayingInputToOutputConverted.
			SKMZAudio.mbRecStart = true;
			// In data mode writeBTData resets the filter state itself once its countdown loop
			// exits.
			if (!MZBluetooth.Inst ().mbUseDataComm) {
				BTSoundProc.InitBiquadOtherParam ();
			}
		}

		/// <summary>
		/// Copies up to MAX_SAMPLES samples from the buffer's limit into mRawBuffer; a null buffer
		/// reconverts whatever mRawBuffer already holds.
		/// </summary>
		public static void setData (ShortBuffer buffer, int nMode, bool bPlay)
		{
			if (buffer != null) {
				int nLen = buffer.Limit ();
				if (nLen > MAX_SAMPLES) {
					nLen = MAX_SAMPLES;
				}
				buffer.Get (mRawBuffer, 0, nLen);
				mWaveIndex = nLen;
			}
			convertData (nMode, bPlay);
		}

		/// <summary>
		/// Reruns the whole stored raw recording through the filters block by block, rebuilding
		/// mConvertedBuffer, both graphs and the packed beat markers in mabHeartBeatOn.
		/// </summary>
		public static void convertData (int nMode, bool bPlay)
		{ // post process after read complete
			mGraphIndex = 0;                        // Graph index reset
			int prevHB = 0;                         // previous Hart beat value 
			SetBiquadMode (nMode);
			bool bHeadsetPluged = MainActivity.mbHeadsetPluged;
			BTSoundProc.BTReset (nMode == ProfileInfo.MODE_FETAL ? 0 : 1, 0); // default BP 0:IFBP 1:HRBP

			BTSoundProc.InitBiquadOtherParam ();
			SetInputGain ();
			// For an offline conversion the headset flag is forced true, so ApplyFAndGraphBTData
			// takes the ApplyBiquadPost branch instead of speaker compression; the saved value is
			// restored after the loop.
			if (bPlay) {
			} else {
				MainActivity.mbHeadsetPluged = true;            // for EQ
			}
			mnTailWI = 0;
			Array.Clear (mabHeartBeatOn, 0, mabHeartBeatOn.Length);
			int nGI = 0;
			// Only the first 250 graph entries are cleared.
			for (nGI = 0; nGI < 250; nGI++) {
				mWaveFormGraphBuffer [nGI] = 0;
				mRMSGraphBuffer [nGI] = 0;
			}
			// i is both the read offset in mRawBuffer and the write offset in mConvertedBuffer,
			// since ApplyFAndGraphBTData stores its block at that index.
			for (int i = 0; i < mWaveIndex; i += FFT_SAMPLES) {
				Array.Copy (mRawBuffer, i, mInBufBTD, 0, FFT_SAMPLES);
				int nHB = ApplyFAndGraphBTData (i);
				// A marker is stored only when the beat value changes, at the slot after the
				// filter's latest beat point.
				if (prevHB != nHB) {
					prevHB = nHB;
					int nLastBPPoint = BTSoundProc.getLatestHBPoint ();
					if (nLastBPPoint >= 0) {
						mabHeartBeatOn [nLastBPPoint + 1] = nHB;
						float fHR = BTSoundProc.getHR (0);
						int nHR = (int)(fHR + 0.5f);
						float fFHR = BTSoundProc.getHR (1);
						// The fetal rate is capped at 255 so it fits in the 8 bits above bit
						// 24.
						fFHR = Math.Min (fFHR, 255f);
						int nFHR = (int)(fFHR + 0.5f);
						// Packs the beat value in the low bits, the rounded heart rate from bit 16
						// and the fetal rate from bit 24; for example beat 1, 72.4 and 120.4 give
						// 1 | 72 << 16 | 120 << 24.
						mabHeartBeatOn [nLastBPPoint + 1] |= nHR << 16;
						mabHeartBeatOn [nLastBPPoint + 1] |= nFHR << 24;
					}
				}
				// One graph entry per 128-sample block.
				mGraphIndex++;
			}
			mnTailWI = 0;
			MainActivity.mbHeadsetPluged = bHeadsetPluged;
			if (nMode == ProfileInfo.MODE_FETAL) {       // fetal 
				ClearFBValues (true);
				// GetFetalBPMReg is called as many times as the last beat value, and the last
				// result stays in MeasureView.mnCurrBPM.
				for (nGI = 0; nGI < prevHB; nGI++) {
					MeasureView.mnCurrBPM = GetFetalBPMReg ();
				}
			}
		}

		private static void SetBiquadMode (int nMode)
		{
			if (nMode == ProfileInfo.MODE_FETAL) {
				mnModeInBQ = 1;
			} else {
				mnModeInBQ = 0;
			}
		}

		/// <summary>
		/// While recording, the record state is reported before the play state is checked, even
		/// though the player also exists during recording; in data mode the record state holds only
		/// while the socket is connected.
		/// </summary>
		public static int getState ()
		{
			if (MZBluetooth.Inst ().mbUseDataComm) {
				if ((MZBluetooth.Inst ().GetBTSock () != null) && (MZBluetooth.Inst ().GetBTSock ().IsConnected))
					return STATE_RECORD;
			} else {
				if (audio != null)
					return STATE_RECORD;
			}
			if (player != null) {
				if (mbIsPausing)
					return STATE_PAUSE;
				return STATE_PLAY;
			}
			return STATE_NONE;
		}

		/// <summary>
		/// Keeps mfRMSxSecSum equal to the sum of the last 94 values by adding the new value and
		/// subtracting the one it overwrites; mcRMS counts every call, so SetCompLevel can tell
		/// when the ring has been filled.
		/// </summary>
		protected static float GetLastxSecRMS (short[] buffer, int count)
		{
			float fRMS = (float)Math.Sqrt (BTSoundProc.getRMSValueNotdB (buffer, count));
			mcRMS++;
			mfRMSxSecSum += fRMS;
			mfRMSxSecSum -= afLastValues [miRMSxSec];
			afLastValues [miRMSxSec++] = fRMS;
			if (miRMSxSec >= COUNT_FOR_RMS_X_SEC) {
				miRMSxSec = 0;
			}

			return fRMS;
		}

		/// <summary>
		/// Resets the RMS ring and the running sum, and sets the level minimum high and the maximum
		/// to zero, so the next measurement starts fresh.
		/// </summary>
		private static void ClearLvValues ()
		{
			mfRMSxSecSum = 0;
			mcRMS = 0;
			miRMSxSec = 0;
			m_fLevelMin = 1073741824f;
			m_fLevelMax = 0f;

			Array.Clear (afLastValues, 0, afLastValues.Length);
		}

		/// <summary>
		/// Receive thread for data mode: it handshakes, stores the countdown and the recording
		/// bytes in mBTDataRevBuf, optionally writes them to a WAV file, and ends the stream before
		/// setting mbRecordTerminated.
		/// </summary>
		private static void writeBTData ()
		{
			FileOutputStream fos = null;
			try {
				System.IO.Stream bis = null, bos = null;
				int i, nCount = 0, nRetry = 100, nCurrent = 0, nSaved = 0;
				// At most two start attempts; each sends 'S' and expects 'T' back.
				for (i = 0; i < 2; i++) {
					MZBluetooth.Inst ().StartBluetoothRecord ();
					if (!MZBluetooth.Inst ().isMbMozartConnected () || !MZBluetooth.Inst ().isBTSockConnected ()) {
						if (mRecordCallback != null) {
							mRecordCallback.onCommand (4, 1);                    // unknown reason
						}
						MZBluetooth.Inst ().StopBluetoothRecord ();
						SetIsRecordingAsFalse ();
						mbRecordTerminated = true;
						return;
					}
					bis = MZBluetooth.Inst ().GetBTSock ().InputStream;
					bos = MZBluetooth.Inst ().GetBTSock ().OutputStream;
					mBTDataRevBuf [0] = (byte)'S';
					bis.Flush ();
					bos.Flush ();
					bos.Write (mBTDataRevBuf, 0, 1);
					nCount = 0;
					// Up to 100 reads are tried for the one reply byte.
					for (nCount = 0; nCount < nRetry; nCount++) {
						nCurrent = bis.Read (mBTDataRevBuf, 0, 1);
						if (nCurrent >= 1)
							break;
					}
					if (mBTDataRevBuf [0] == (byte)'T') {
						if (mRecordCallback != null) {
							mRecordCallback.onCommand (1, 0);              // "ACK" received
						}
						break;
					}
					if (mRecordCallback != null) {
						mRecordCallback.onCommand (3, 0);               // notify to retry
					}
					bis.Close ();
					bos.Close ();
					MZBluetooth.Inst ().StopBluetoothRecord ();
					// After the first failure it waits 500 ms and tries again; a second failure
					// stops the recording.
					if (i == 0) {
						System.Threading.Thread.Sleep (500);
						continue;
					}
					SKMZAudio.StopRecord ();
					mbRecordTerminated = true;
					return;
				}
				if (mbRecordWaveAll) {
					string szFileName = string.Format ("{0}/{1}_[{2}]_BD", Android.OS.Environment.ExternalStorageDirectory.Path, getCurrentTimeStamp (), Build.Model);
					szFileName += ProfileInfo.mPfCurr.mode == ProfileInfo.MODE_MAN ? "_Man.wav" : (ProfileInfo.mPfCurr.mode == ProfileInfo.MODE_WOMAN ? "_Woman.wav" : (ProfileInfo.mPfCurr.mode == ProfileInfo.MODE_ANIMAL ? "_Animal.wav" : "_Fetal.wav"));
					fos = new FileOutputStream (szFileName);
					// Writes 44 placeholder bytes; the real header, with the final sample count,
					// is written over them once the stream ends.
					fos.Write (mBTDataRevBuf, 0, 44);
				}

				// Runs once, unless the input check ends mid-recording, in which case the
				// recording is rebased on the newest data and the loop runs again.
				while (true) {
					bool bNoInputCheck = mbNoRecInputCheck;
					int nStartPos = 0;
					// An 'A' acknowledgement is sent each time the tail passes another 16000
					// bytes.
					int nBackUp = 16 * 1000;
					nCount = 0;
					while (mbIsRecording && (!mbRecStart)) {          // countdown
						// After 100 empty reads the recording ends.
						if (nCount == nRetry) {
							SetIsRecordingAsFalse();
							break;
						}
						// Stops once fewer than 256 bytes of room would remain, because the buffer
						// never wraps.
						if ((mnTailBTDRBuf + FFT_SAMPLES * 2) >= mnSizeOfBTDRBuf) {   // left buffer for short time.
							SKMZAudio.mbRecStart = true;
							SetIsRecordingAsFalse();
							break;
						}
						nCurrent = bis.Read (mBTDataRevBuf, mnTailBTDRBuf, 240);
						if (nCurrent <= 0) {
							nCount++;
						} else {
							mnTailBTDRBuf += nCurrent;
							if (mnTailBTDRBuf > nBackUp) {
								mBTDataRevBuf [0] = (byte)'A';
								bos.Write (mBTDataRevBuf, 0, 1);             // send "ACK" to indicate stream reads
								nBackUp += 16000;
							}
							// While the profile has fewer than 50 gain readings, each further 256
							// bytes from nStartPos is decoded for the level meter, filling the
							// ring that SetCompLevel reads.
							if ((ProfileInfo.mPfCurr.mcGetGain < 50)
								&& ((mnTailBTDRBuf - nStartPos) >= (FFT_SAMPLES * 2))) {     // for recalculate RMS value
								int i2; short[] sRMSIn = new short[FFT_SAMPLES];
								for (i2 = 0; i2 < FFT_SAMPLES; i2++) {
									// Big-endian decode; masking with 0xFF stops the low byte from
									// sign-extending, so bytes 0x01 and 0x80 give 384.
									sRMSIn[i2] = (short)((mBTDataRevBuf[nStartPos] << 8) | ((mBTDataRevBuf[nStartPos + 1]) & 0xFF));
									nStartPos += 2;
								}
								if (mRecordCallback != null)
									mRecordCallback.onRMSLevel(GetLastxSecRMS(sRMSIn, FFT_SAMPLES));
							}
						}
					}
					BTSoundProc.InitBiquadOtherParam ();
					// Keeps 2048 bytes, or 1024 samples, from before the countdown's end; for
					// example a tail of 5000 gives 2952 for both indexes, which also replaces the
					// countdown mark held in the head.
					if (mnTailBTDRBuf > (FFT_SAMPLES * 2 * 2 * 4)) {
						mnHeadBTDRBuf = mnTailBTDRBuf - FFT_SAMPLES * 2 * 2 * 4;
						mnRecordBTDRBuf = mnTailBTDRBuf - FFT_SAMPLES * 2 * 2 * 4;
					} else {
						mnRecordBTDRBuf = mnTailBTDRBuf;
						mnHeadBTDRBuf = mnTailBTDRBuf;
					}
					nSaved = WriteBTDataToWave (fos, mnRecordBTDRBuf);
					// From here on mWaveIndex is the play position of the converted monitor,
					// starting at 0.
					mWaveIndex = 0;
					mnTailWI = 0;
					while (mbIsRecording) {
						nCurrent = bis.Read (mBTDataRevBuf, mnTailBTDRBuf, 240);
						mnTailBTDRBuf += nCurrent;
						// Each pass appends the next read at the tail and saves every whole sample
						// received so far to the file.
						nSaved = WriteBTDataToWave (fos, nSaved);
						if (mnTailBTDRBuf > nBackUp) {
							bos.Write (mBTDataRevBuf, 0, 1);                 // send "ACK" to indicate stream reads
							nBackUp += 16000;
						}
						// Leaves when the input check is switched off during recording; the check
						// at the outer loop's end then restarts from the newest data.
						if (bNoInputCheck && !mbNoRecInputCheck) {
							break;
						}
					}
					if ((mbIsRecording && bNoInputCheck) && !(mbNoRecInputCheck)) {
						continue;
					}
					break;
				}
				if (MZBluetooth.Inst().isMbMozartConnected()
					&& MZBluetooth.Inst().isBTSockConnected()) {
					// End handshake: sends 'E' and waits for a reply whose last byte is 'F'.
					mBTDataRevBuf[0] = (byte)'E';
					if (bis.CanSeek) {
						bis.Seek(1000, System.IO.SeekOrigin.Current);
					}
					bis.Flush();
					bos.Flush();
					bos.Write(mBTDataRevBuf, 0, 1);
					nCount = 0;
					nCurrent = 0;
					try
					{
						System.Threading.Thread.Sleep(100);
					}
					catch (Java.Lang.InterruptedException e)
					{
						e.PrintStackTrace();
					}
					for (i = 0; i < 2; i++)
					{
						// Each of the two rounds makes up to 100 reads of up to 10000 bytes.
						while (nCurrent == 0 && (nCount < nRetry))
						{
							nCurrent = bis.Read(mBTDataRevBuf, 0, 10000);
							nCount++;
							if (nCurrent > 0)
								break;
						}
						if (nCurrent > 0 && mBTDataRevBuf[nCurrent - 1] == 'F')
						{
							if (mRecordCallback != null)
							{
								mRecordCallback.onCommand(2, 0);              // "ACK" received
							}
							break;
						}
						nCurrent = 0;
					}


					bis.Flush();
					bis.Close();
					bos.Close();
				}
				MZBluetooth.Inst().StopBluetoothRecord();
			} catch (IOException e) {
				e.PrintStackTrace ();
			} catch (System.IO.IOException e) {
				// The socket's streams report a dropped link as System.IO.IOException; closing the socket closes them.
				Log.Error ("DalteVan", "writeBTData() " + e.ToString ());
				MZBluetooth.Inst ().StopBluetoothRecord ();
			} catch (Java.Lang.InterruptedException e) {
				e.PrintStackTrace ();
			}
			// StopRecord polls this flag before it releases the player.
			mbRecordTerminated = true;
			if (fos != null) {
				try {
					fos.Flush();
					FileChannel fc = fos.Channel;
					fc.Position(0);
					// The header counts samples from the record start to the tail; for example
					// 480000 bytes give 240000 samples.
					fc.Write(ByteBuffer.Wrap(WaveFile.GetFileHeader((mnTailBTDRBuf - mnRecordBTDRBuf) / 2)));
					fc.Close();
					fos.Close();
				} catch (IOException e) { e.PrintStackTrace(); }
			}
		}

		/// <summary>
		/// Writes the received samples from nFrom up to the tail to the WAV file, if there is one, little-endian as WAV
		/// requires (they arrive big-endian). Only whole samples are written; returns where the next write starts.
		/// </summary>
		private static int WriteBTDataToWave (FileOutputStream fos, int nFrom)
		{
			// Masking with ~1 drops an odd trailing byte: with 241 bytes pending, 240 are written
			// and the returned position leaves the last byte for the next call. The position
			// advances even when there is no file.
			int nLen = (mnTailBTDRBuf - nFrom) & ~1;
			if (fos != null) {
				byte[] bytes = new byte[nLen];
				for (int i = 0; i < nLen; i += 2) {
					bytes [i] = mBTDataRevBuf [nFrom + i + 1];
					bytes [i + 1] = mBTDataRevBuf [nFrom + i];
				}
				fos.Write (bytes, 0, nLen);
			}
			return nFrom + nLen;
		}

		/// <summary>
		/// Converts one 256-byte block per call into mRawBuffer and mConvertedBuffer; it is called
		/// on each 128-frame notification from BTDataPlayTask, so processing keeps pace with
		/// playback.
		/// </summary>
		private static void ProcessingBTData ()
		{
			if (!mbIsRecording)
				return;
			if (!mbRecStart)
				return;                                                 // countdown
			int nHead = mnHeadBTDRBuf, nCurrent = (mnTailBTDRBuf - mnHeadBTDRBuf);
			// Fewer than 256 bytes are waiting; the difference is negative while the head still
			// holds the countdown mark set by StartRecord.
			if (nCurrent < (FFT_SAMPLES * 2)) {
				return;
			}

			// Sample index within the recording; for example a head 2560 bytes past the record
			// start gives 1280.
			int nRecBufIndex = (mnHeadBTDRBuf - mnRecordBTDRBuf) / 2;

			// Ends the recording once the measure time in samples is reached.
			if (nRecBufIndex >= mnRecTimeSample) {
				SetIsRecordingAsFalse ();
				SKMZAudio.StopRecord ();
				return;
			}
			int j;
			for (j = 0; j < FFT_SAMPLES; j++) {  // change byte array to short array. I:Q:I:Q:I:Q
				mInBufBTD[j] = (short)((mBTDataRevBuf[nHead] << 8) | ((mBTDataRevBuf[nHead + 1]) & 0xFF));
				nHead += 2;
			}

			// Applies the level gain with clamping; for example a gain of 2.0 turns 20000 into
			// 40000, clamped to 32760.
			if (mfLevelComp != 1.0f) {
				for (j = 0; j < FFT_SAMPLES; j++) {
					float fLat = mInBufBTD[j] * mfLevelComp;
					if (fLat > 32760) {
						fLat = 32760;
					} else if (fLat < -32760) {
						fLat = -32760;
					}
					mInBufBTD[j] = (short)fLat;
				}
			}
			// While the input check runs, the raw samples are not kept.
			if (!mbNoRecInputCheck) {
				Array.Copy (mInBufBTD, 0, mRawBuffer, nRecBufIndex, FFT_SAMPLES);  // for recording
			}
			{
				int nHB = ApplyFAndGraphBTData (nRecBufIndex);
				mnHeadBTDRBuf += FFT_SAMPLES * 2;                          // for next

				if (mRecordCallback != null) {
					mRecordCallback.onData(mGraphIndex, nHB, BTSoundProc.getBeatMin(mGraphIndex * 16));
				}
				mGraphIndex++;
			}
		} 

		/// <summary>
		/// With an index of 0 or more, filters mInBufBTD, stores the output block at that index and
		/// counts it in mnTailWI. With -1, the caller has already filled mfTempBTD and the output
		/// goes at mWaveIndex. Either way it draws one graph column and returns the filter's beat
		/// value.
		/// </summary>
		private static int ApplyFAndGraphBTData (int iWIinHere)
		{
			int nHB;
			bool bRec = (iWIinHere >= 0);
			if (bRec) {
				nHB = BTSoundProc.ApplyBiquadGetHB (mInBufBTD, mfTempBTD, MainActivity.mbHeadsetPluged);
			} else {
				nHB = 0;
			}
			// Finds the signed sample of largest magnitude; for -0.8 and 0.3 the peak becomes 0.3,
			// the minimum -0.8, and then -0.8 wins.
			float fMin = 1.0f, fPeak = 0.0f;
			for (int i = 0; i < mfTempBTD.Length; i++) {
				if (mfTempBTD [i] > fPeak) {
					fPeak = mfTempBTD [i];
				} else if (mfTempBTD [i] < fMin) {
					fMin = mfTempBTD [i];
				}
			}
			if (-fMin > fPeak) {
				fPeak = fMin;
			}

			// Small peaks are damped tenfold before scaling; for example a non-fetal 0.05 draws 0,
			// while 0.5 draws 50.
			if (ProfileInfo.IsFetalMode ()) {
				if (-2 <= fPeak && fPeak <= 2) {
					fPeak *= 0.1f;
				}
				mWaveFormGraphBuffer [mGraphIndex] = (short)(fPeak * 20);
			} else {
				if (-0.1f <= fPeak && fPeak <= 0.1f) {
					fPeak *= 0.1f;
				}
				mWaveFormGraphBuffer [mGraphIndex] = (short)(fPeak * 100);
			}

			if (MainActivity.mbHeadsetPluged) {
				BTSoundProc.ApplyBiquadPost (mfTempBTD, outData);
			} else {                    // Speaker mode
				// Speaker gain is 2500 × 0.48 = 1200 for fetal and 28000 × 0.10 = 2800 otherwise;
				// the result is compressed, amplified 12 times and compressed again.
				int nCurrMode = mnModeInBQ;
				float fMask;
				if (nCurrMode == 1)
					fMask = 0.48f;          // fetal mode is diff
				else
					fMask = 0.10f;
				for (int i = 0; i < FFT_SAMPLES; i++) {
					mfTempBTD [i] *= mfMidGain [nCurrMode] * fMask;
					outData [i] = (short)compressor (mfTempBTD [i]);
					outData [i] = (short)compressor (outData [i] * 12);
				}
			}

			if (bRec) {
				Array.Copy (outData, 0, mConvertedBuffer, iWIinHere, FFT_SAMPLES);
				mnTailWI += FFT_SAMPLES;
			} else {
				Array.Copy (outData, 0, mConvertedBuffer, mWaveIndex, FFT_SAMPLES);
			}

			float fRMS;
			fRMS = BTSoundProc.getRMSPower ();                             // 20150513
			// Adaptive gain runs only for autogain settings above 1.
			if (SettingInfo.mCurrSettings.autogain > 1) {
				AutoGainProcess (fRMS);
			}
			// For example a fetal RMS of 2.0 becomes 1.05 and, with a ratio of 100, is drawn as
			// 1.05 × 100 × 0.24 = 25.
			if (ProfileInfo.IsFetalMode ()) {
				if (fRMS < 1.4)
					fRMS *= 0.325f;
				else
					fRMS *= 0.525f;
			}
			mRMSGraphBuffer [mGraphIndex] = (short)(fRMS * mfRMSScreenRatio * 0.24f);

			return nHB;
		}

		private static float mfMaxRMS = 0.0f;

		/// <summary>
		/// Between blocks 125 and 312, about 2 s to 5 s at 128 samples per block and 8000 Hz, it
		/// tracks the peak RMS and cuts the gain by 10% on each loud block. At block 312 it scales
		/// the gain so that the peak would land between 2.0 and 3.8; for example a peak of 1.0
		/// doubles it and a peak of 5.0 multiplies it by 0.76. The new gain applies to the blocks
		/// processed after it.
		/// </summary>
		private static void AutoGainProcess (float fRMS)
		{
			if (125 <= mGraphIndex
			   && mGraphIndex <= 312) {
				if (fRMS > mfMaxRMS)
					mfMaxRMS = fRMS;
				if (fRMS > 3.5f) {
					mfLevelComp = mfLevelComp * 0.9f;
					mfMaxRMS *= 0.9f;
				}
				if (mGraphIndex == 312) {
					if (0 < mfMaxRMS && mfMaxRMS < 2.0) {
						float f = 2.0f / mfMaxRMS;
						mfLevelComp *= f;
					} else if (mfMaxRMS > 3.8) {
						float f = 3.8f / mfMaxRMS;
						mfLevelComp *= f;
					}

				}
			}
		}


		public static string getCurrentTimeStamp ()
		{   // 20141223
			// A new DateTimeFormatInfo is culture-independent, so the name's format does not
			// follow the device locale; underscores separate the time fields.
			string format = "yyyy-MM-dd HH_mm_ss";
			System.Globalization.DateTimeFormatInfo info = new System.Globalization.DateTimeFormatInfo ();
			return DateTime.Now.ToString (format, info);
		}


		// Interface members =========================================================

		public void InitAudio (IRecordCallback cbRecord, IPlayCallback cbPlay)
		{
			mRecordCallback = cbRecord;
			mPlayCallback = cbPlay;
		}

		/// <summary>
		/// Returns 3 if a recording is already running and 0 once one has started.
		/// </summary>
		public int StartRecord ()
		{
			if (mbIsRecording) {
				return 3;
			}
			mWaveIndex = mGraphIndex = 0;
			mbIsRecording = true;
			// For example a 30 s measure time gives 240000 samples.
			mnRecTimeSample = SettingInfo.mCurrSettings.measuretime * 8000;
			// Reuses the callback that StopRecord saved.
			if (mRecordCallback == null) {
				if (mPrevRecordCallback != null) {
					mRecordCallback = mPrevRecordCallback;
				}
			}
			BTSoundProc.BTReset(ProfileInfo.IsFetalMode() ? 0 : 1, 0); // default BP 0:IFBP 1:HBP
			SetInputGain();
			mfLevelComp = 1.0f;
			ClearLvValues();
			mfRMSAvg = 0;
			mfMaxRMS = 0.0f;

			Array.Clear(mabHeartBeatOn, 0, mabHeartBeatOn.Length);
			Array.Clear(mWaveFormGraphBuffer, 0, mWaveFormGraphBuffer.Length);
			Array.Clear(mRMSGraphBuffer, 0, mRMSGraphBuffer.Length);
			Array.Clear(mBTDataRevBuf, 0, mBTDataRevBuf.Length);
			if ((mnAudioSource == AUDIO_SOURCE_BLUETOOTH_AD) && MZBluetooth.Inst().mbUseDataComm)
			{
				mnTailBTDRBuf = 0;
				// The head is set past the end as the countdown mark, so ProcessingBTData does
				// nothing until writeBTData sets real positions.
				mnHeadBTDRBuf = mnSizeOfBTDRBuf;            // max size
				mnRecordBTDRBuf = 0;
				mnTailWI = 0;
				mbRecordTerminated = false;
				// A new receive thread is created only when none is held; StopRecord drops the
				// reference.
				if (mRecordingThread == null)
				{
					mRecordingThread = new System.Threading.Thread(writeBTData);
					mRecordingThread.Start();
				}
				createPlayer(true);
			}
			else
			{
				// Other sources use an AudioReader delivering 128-sample blocks at 8000 Hz to
				// mListener.
				audio = new AudioReader();
				mnPlayedIndex = 0;
				if (mnAudioSource == AUDIO_SOURCE_BLUETOOTH_AD)
				{
					MZBluetooth.Inst().StartBluetoothRecord();
				}
				else if (SettingInfo.mCurrSettings.vibration)
				{
					// Vibration is switched off for the non-Bluetooth sources.
					SettingInfo.mCurrSettings.vibration = false;
				}
				if (mbRecordWaveAll)
					mWIForWave = 0;

				audio.startReader(8000, FFT_SAMPLES, mListener);
				createPlayer(true);
			}
			MainActivity.mActivity.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
			return 0;
		}

		public void StopRecord()
		{
			if (mRecordCallback != null)
			{
				mRecordCallback.onStop();
			}

			// Clearing this flag ends the receive, processing and monitor loops.
			mbIsRecording = false;
			Xamarin.Forms.Device.BeginInvokeOnMainThread (() =>
			{ MainActivity.mActivity.Window.ClearFlags(WindowManagerFlags.KeepScreenOn); });

			if ((mnAudioSource == AUDIO_SOURCE_BLUETOOTH_AD) && MZBluetooth.Inst().mbUseDataComm)
			{       // bt data mode
				if (!mbRecordTerminated)
				{
					// Waits up to 15 × 200 ms, 3 s, for writeBTData to finish its end handshake.
					for (int i = 0; i < 15; i++)
					{
						if (mbRecordTerminated)
							break;
						try
						{
							System.Threading.Thread.Sleep(200);
						}
						catch (Java.Lang.InterruptedException e)
						{
							e.PrintStackTrace();
						}
					}
				}
				destroyPlayer();
				// The recorded length in samples is the processed byte span divided by 2; none while the head
				// still marks the countdown.
				mWaveIndex = mnHeadBTDRBuf == mnSizeOfBTDRBuf ? 0 : (mnHeadBTDRBuf - mnRecordBTDRBuf) / 2;
				if (mRecordingThread != null)
				{
					mRecordingThread = null;
				}
			}
			else
			{
				if (audio != null)
				{
					audio.stopReader();
					audio = null;
				}
				if (mnAudioSource == AUDIO_SOURCE_BLUETOOTH_AD)
					MZBluetooth.Inst().StopBluetoothRecord();
				// The playing thread ends on its own now that recording is off and releases the player itself; it is
				// waited for so the player is not released under its write.
				if (mPlayingThread != null)
				{
					mPlayingThread.Join();
					mPlayingThread = null;
				}
				destroyPlayer();

				// Filters the first mWIForWave converted samples in place.
				BTSoundProc.ApplyBiquadRawAudioMode(mConvertedBuffer, mConvertedBuffer, mWIForWave);
				if (mbRecordWaveAll)
				{
					FileOutputStream fos = null;      // for debug.
					string szFileName = string.Format("{0}/{1}_[{2}]_{3:0.000}", Android.OS.Environment.ExternalStorageDirectory.Path, getCurrentTimeStamp(), Build.Model, mfLevelComp);
					szFileName += ProfileInfo.mPfCurr.mode == ProfileInfo.MODE_MAN ? "_Man.wav" : (ProfileInfo.mPfCurr.mode == ProfileInfo.MODE_WOMAN ? "_Woman.wav" : (ProfileInfo.mPfCurr.mode == ProfileInfo.MODE_ANIMAL ? "_Animal.wav" : "_Fetal.wav"));
					try
					{
						fos = new FileOutputStream(szFileName);
						fos.Write(WaveFile.GetFileHeader(mWIForWave), 0, 44);
						byte[] bytes = new byte[2];
						for (int i = 0; i < mWIForWave; i++)
						{
							// Writes each sample low byte first, as WAV requires.
							bytes[0] = (byte)(mRBForWave[i] & 0x00ff);
							bytes[1] = (byte)((mRBForWave[i] & 0xff00) >> 8);
							fos.Write(bytes, 0, 2);
						}
					}
					catch (FileNotFoundException e)
					{
						e.PrintStackTrace();
					}
					catch (IOException e)
					{
						e.PrintStackTrace();
					}
					finally
					{
						if (fos != null)
							fos.Close();
					}
				}
			}
			// Kept until the receive thread has ended, so its end acknowledgement still reaches the callback.
			mPrevRecordCallback = mRecordCallback;
			mRecordCallback = null;
		}

		/// <summary>
		/// PlayTask creates the music-stream player in OnPreExecute and then plays
		/// mConvertedBuffer.
		/// </summary>
		public bool StartPlay()
		{
			playTask = new PlayTask();                  // 20150428 
			playTask.Execute();

			MainActivity.mActivity.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
			return true;
		}

		public bool PauseAudio()
		{
			// PlayTask's loop and getState both read this flag.
			mbIsPausing = true;
			return true;
		}

		public void ResumeAudio()
		{
			mbIsPausing = false;
		}

		public void StopPlay()
		{
			PlayStop();
		}

		public void SetRawBuffer(short[] buf, int nMode, bool bPlay)
		{
			if (buf != null)
			{
				int nLen = buf.Length;
				if (nLen > MAX_SAMPLES)
				{
					nLen = MAX_SAMPLES;
				}
				mWaveIndex = nLen;
				Array.Copy(buf, mRawBuffer, nLen);
			}
			convertData(nMode, bPlay);
		}

		/// <summary>
		/// Heart rates are rounded to the nearest whole beat; unknown kinds return 0.
		/// </summary>
		public int GetHBValues(int nKind, int nParam)
		{
			switch (nKind)
			{
				case 1:     //"RHR (bps)": // ABS
					return BTSoundProc.getBeatMin(nParam); // nParam = 0 means Buffer data index
				case 2:     //"RHR (bpm)":    
					return (int)(BTSoundProc.getHR(0) + 0.5f);
				case 3:     //"FHR (bpm)":                          // fetal BPM mode = 1 
					return (int)(BTSoundProc.getHR(1) + 0.5f);
				case 4:
				default:
					return 0;
			}
		}

		/// <summary>
		/// Chooses the input level gain and stores it in mfLevelComp. It is either the preamp
		/// value, the profile's stored gain, or a gain measured from the RMS ring; it returns that
		/// gain, or -1 when the measured level is unusable.
		/// </summary>
		public float SetCompLevel() {
			// Index baseampfact selects from the nine preamp values; index 0 gives zero gain.
			float fPreamp = mafPreamp[SettingInfo.mCurrSettings.baseampfact];
			if (mbGainFixOne || SettingInfo.mCurrSettings.autogain == 0) {
				mfLevelComp = fPreamp;
				return mfLevelComp;
			} else {
				mfLevelComp = ProfileInfo.mPfCurr.mfGainComp;
                // With 50 or more gain readings, the profile's stored gain is used as it is.
                if (GetUSBDataComm() && ProfileInfo.mPfCurr.mcGetGain >= 50)
                    return mfLevelComp;

				// After sorting, index 88 of 94 is a high but not maximal level, and the headset
				// branch uses index 91.
				Array.Sort(afLastValues);
				mbSaveCandLevel = false;
				// Measurement is used only after more than 94 blocks, once the ring has been
				// filled.
				if (mcRMS > COUNT_FOR_RMS_X_SEC) {
					if (afLastValues[88] > 0) {
						if (GetUSBDataComm()) {
							// For example a preamp of 1.0 and a level of 25.1 give 2.0; a value
							// between 0.45 and 3.0 is kept, and is flagged for saving when it is
							// within 25% of the stored profile gain.
							mfLevelComp = 50.2f * fPreamp / afLastValues[88];
							float ratio = mfLevelComp;
							// Values between 0.075 and 0.45 are raised to 0.45, and values between
							// 3.0 and 4.0 are lowered to 3.0.
							if (0.075f < ratio && ratio < 4f) {                  // extremely loud or extremely silent
								if (ratio < 0.45f) {
									mfLevelComp = 0.45f;        
								} else if (ratio > 3.0f) {
									mfLevelComp = 3.00f;        
								} else {
									ratio = mfLevelComp / ProfileInfo.mPfCurr.mfGainComp;
									if (0.75f < ratio && ratio < 1.25f)
										mbSaveCandLevel = true;
								}
							} else {                                // retry wave process
								// Outside 0.075 to 4, one reading is taken off the profile count,
								// and the stored gain resets to 1.0 when the count reaches 0;
								// non-adult profiles then get a scaled stored gain, while adults
								// get -1.
								if (ProfileInfo.mPfCurr.mcGetGain > 0) {
									ProfileInfo.mPfCurr.mcGetGain--;       
									if (ProfileInfo.mPfCurr.mcGetGain == 0) {                                    // for reset
										ProfileInfo.mPfCurr.mfGainComp = 1.0f;                                    
									}
								}
								if (!ProfileInfo.IsAdultMode()) {       // Fetal profiling -> calm
									if (ratio < 0.075f) {
										mfLevelComp = ProfileInfo.mPfCurr.mfGainComp * 0.45f;      // almost 0
									} else if (ratio > 4.0f) {
										mfLevelComp = ProfileInfo.mPfCurr.mfGainComp * 3.00f;      // not so loud
									}
									return mfLevelComp;
								}
								return -1;
							}
						} else {        // headset. Not Mozart
							mfLevelComp = 2200.0f * fPreamp / afLastValues[91];
							BTSoundProc.InitBiquadOtherParam();
						}
					} else {        // for USB-Mic volume zero
						// A zero level, as from a muted input, gives -1.
						return -1;
					}
				} else {
					// Before the ring has been filled, the preamp value is used.
					mfLevelComp = fPreamp;
				}
			}
			return mfLevelComp;
		}

		public bool GetUSBDataComm() {
			return MZBluetooth.Inst().mbUseDataComm;
		}

		/// <summary>
		/// The screen-on flag is cleared only if playback was running; the pause flag is always
		/// cleared.
		/// </summary>
		private static void PlayStop()
		{
			if (mbIsPlaying)
			{
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
				{
					MainActivity.mActivity.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
				});
				mbIsPlaying = false;
			}
			mbIsPausing = false;
		}

		private static Equalizer mEqualizer = null;
		public static BassBoost mBassBoost = null;

		/// <summary>
		/// Holds the session of whichever effect was created last; both effect getters compare
		/// against it.
		/// </summary>
		private static int mSession;

		/// <summary>
		/// Creates the equalizer again only when none exists or the session has changed, releasing
		/// the old one first; on failure it stays null.
		/// </summary>
		static void getEqualizer (int session)
		{
			if (mEqualizer == null || session != mSession) {
				if (session != mSession && mEqualizer != null) {
					mEqualizer.Release();
					mEqualizer = null;
				}
				try
				{
					mEqualizer = new Equalizer(0, session);

					mSession = session;
				}
				catch (Java.Lang.IllegalArgumentException e)
				{
					Log.Error("DalteVan", "getEqualizer() Equalizer not found exception: " + e.ToString());
				}
				catch (Java.Lang.UnsupportedOperationException e)
				{
					Log.Error("DalteVan", "getEqualizer() Effect library not loaded exception: " + e.ToString());
				}
			} 
		}

		static void getBassBoost (int session)
		{
			if (mBassBoost == null || session != mSession) {
				if (session != mSession && mBassBoost != null) {
					mBassBoost.Release ();
					mBassBoost = null;
				}
				try {
					mBassBoost = new BassBoost (0, session);
					mSession = session;
				} catch (Java.Lang.IllegalArgumentException e) {
					Log.Error ("DalteVan", "getBassBoost() BassBoost not found exception: " + e.ToString ());
				} catch (Java.Lang.UnsupportedOperationException e) {
					Log.Error ("DalteVan", "getBassBoost() Effect library not loaded exception: " + e.ToString ());
				}
			} 
		}


		/// <summary>
		/// Creates the 8000 Hz mono 16-bit player and, when recording, starts what feeds it. It
		/// returns the minimum buffer size in bytes, and returns at once if a player already
		/// exists.
		/// </summary>
		private static int createPlayer (bool bRecord)
		{
			if ((player != null) && (mnMinSizeToPlay > 0))
				return mnMinSizeToPlay;
			if (mnMinSizeToPlay == 0) {
				mnMinSizeToPlay = AudioTrack.GetMinBufferSize (8000, ChannelOut.Mono, Android.Media.Encoding.Pcm16bit);
				mMuteBuffer = new short[mnMinSizeToPlay / 2 + 10];
				AudioManager am = (AudioManager)MainActivity.mActivity.GetSystemService(Context.AudioService);
				int nMax = am.GetStreamMaxVolume(Stream.Music);
				// Sets music volume to three quarters of its maximum; for example a maximum of 15
				// gives 11.
				am.SetStreamVolume(Stream.Music, nMax * 3 / 4, 0);
			}
			// Non-data recording monitors on the voice-call stream; the other cases use music.
			if (bRecord && !MZBluetooth.Inst().mbUseDataComm)
				player = new AudioTrack(Stream.VoiceCall, 8000, ChannelOut.Mono, Android.Media.Encoding.Pcm16bit, mnMinSizeToPlay, AudioTrackMode.Stream);
			else
				player = new AudioTrack(Stream.Music, 8000, ChannelOut.Mono, Android.Media.Encoding.Pcm16bit, mnMinSizeToPlay, AudioTrackMode.Stream);


			// For playback and data mode, bands 0 and 1 are set to the top of the equalizer's
			// range and band 2 to 0.
			if (!bRecord || MZBluetooth.Inst().mbUseDataComm) {
			    getEqualizer (player.AudioSessionId);
				if (mEqualizer != null) {		// none on a device without the effect: played as it is
					short[] bands = mEqualizer.GetBandLevelRange ();
					mEqualizer.SetBandLevel ((short)0, bands [bands.Length - 1]);
					mEqualizer.SetBandLevel ((short)1, bands [bands.Length - 1]);
					mEqualizer.SetBandLevel ((short)2, (short)0);
					mEqualizer.SetEnabled (true);
				}
			}

			// Data mode plays through BTDataPlayTask, whose notifications drive ProcessingBTData;
			// other recordings start the raw monitor thread.
			if (bRecord) {
				if (MZBluetooth.Inst ().mbUseDataComm) {
					mBTDataPlayTask = new BTDataPlayTask ();
					mBTDataPlayTask.Execute ();
				} else {
					mPlayingThread = new System.Threading.Thread (PlayingInputToOutput);
					mPlayingThread.Start ();
				}
			}
			return mnMinSizeToPlay;
		}

		/// <summary>
		/// Plays the raw input eight times louder, clamped; for example 5000 becomes 32767. It
		/// stops when recording ends or the player is gone, then clears the playback flags and
		/// releases the player.
		/// </summary>
		private static void PlayingInputToOutput ()
		{
			if (player != null) {
				player.Play ();
			}
			while (player != null && mbIsRecording) {
				// Samples captured but not yet played.
				int offInput = mWaveIndex - mnPlayedIndex;

				if (offInput >= FFT_SAMPLES) {
					if (player != null) {
						short[] sTemp = new short[FFT_SAMPLES];
						for (int i = 0; i < FFT_SAMPLES; i++) {
							sTemp [i] = (short)Math.Clamp (mRawBuffer [mnPlayedIndex + i] * 8, short.MinValue, short.MaxValue); // speaker volume
						}
						player.Write (sTemp, 0, FFT_SAMPLES);
					}
					mnPlayedIndex += FFT_SAMPLES;
				} else {
					try {
						System.Threading.Thread.Sleep (10);
					} catch (Java.Lang.InterruptedException e) {
						e.PrintStackTrace ();
                    }
                }
            }
			PlayStop();
			destroyPlayer ();
		}

		/// <summary>
		/// Feeds the data-mode player. Silence is written during the countdown and until 512
		/// converted samples are ready; after that, converted blocks are played up to the measure
		/// time, with silence whenever none is ready. Every write moves the playback head, which
		/// keeps the periodic notifications, and so the processing, going.
		/// </summary>
		private static void PlayingInputToOutputConverted ()
		{
			int nGap = FFT_SAMPLES;
			while (mbIsRecording && !mbRecStart) {
				if (player != null) {
					player.Write (mMuteBuffer, 0, nGap);
				} else
					break;
			}
			while (mbIsRecording && mWaveIndex < MAX_SAMPLES) {       // BufferLimit waiting .
				int offInput = mnTailWI - mWaveIndex;
				if (offInput >= (nGap * 4))
					break;
				if (player != null) {
					player.Write (mMuteBuffer, 0, nGap);
				} else
					break;
			}

			while (mbIsRecording && (mWaveIndex < mnRecTimeSample)) {
				int offInput = mnTailWI - mWaveIndex;

				if (offInput >= nGap) {
					if (player != null) {
						if (mbMuteDataMode)
							player.Write (mMuteBuffer, 0, nGap);
						else {
							Array.Copy (mConvertedBuffer, mWaveIndex, msSoundBuf, 0, nGap);
							player.Write (msSoundBuf, 0, nGap);
						}
					} else
						break;
					mWaveIndex += nGap;
				} else {
					if (player != null) {
						player.Write (mMuteBuffer, 0, nGap);
						Log.Debug ("DalteVan", "!P:mute");
					} else
						break;
				}
			}
		}

		/// <summary>
		/// Does nothing once the player is gone, so the several callers can each call it.
		/// </summary>
		public static void destroyPlayer ()
		{
			if (player != null) {
				player.Flush ();
				player.Stop ();
				player.Release ();
				player = null;
			}
		}

		public static void SetInputGain (float fGainHeart, float fGainFetal)
		{
			BTSoundProc.SetInputGain (fGainHeart, fGainFetal);
		}

		public static void SetInputGainDefault ()
		{
			BTSoundProc.SetInputGainDefault (MZBluetooth.Inst ().mbUseDataComm);
		}

		public static void SetMuteOnOff ()
		{
			// Mute toggles only in data mode and while no playback runs.
			if (!mbIsPlaying && MZBluetooth.Inst().mbUseDataComm) {
				mbMuteDataMode = !mbMuteDataMode;
			}
		}
		private static readonly float[] mafPreamp = {0.0f, 0.2f, 0.5f, 1.0f, 1.2f, 1.45f, 1.7f, 2.05f, 2.5f};

		/// <summary>
		/// Receives AudioReader blocks during non-data recordings.
		/// </summary>
		public class SKMZAListener : IAudioListener
		{
			public SKMZAListener ()
			{
			}

			public override void onReadComplete (short[] buffer)
			{
				if (!mbIsRecording) {
					return;
				}
				// At the measure time, recording is marked off and StopRecord is run on a new
				// thread.
				if (mWaveIndex >= mnRecTimeSample) {
					mbIsRecording = false;
					new Java.Lang.Thread (new Java.Lang.Runnable (() =>
					{
						SKMZAudio.StopRecord();
					})).Start();
					return;
				}
				int i;
				int len = buffer.Length;
				if (mbRecordWaveAll) {
					System.Array.Copy (buffer, 0, mRBForWave, mWIForWave, len);
					mWIForWave += len;
				}
				// During the countdown, blocks only feed the level meter.
				if (!mbRecStart) {
					if (mRecordCallback != null)
						mRecordCallback.onRMSLevel (GetLastxSecRMS (buffer, len));
					return;
				}
				if (mfLevelComp != 1.0f) {
					for (i = 0; i < len; i++) {
						float fLat = buffer [i] * mfLevelComp;
						if (fLat > 32760) {
							fLat = 32760;
						} else if (fLat < -32760) {
							fLat = -32760;
						}
						buffer [i] = (short)fLat;
					}
				}
				Array.Copy (buffer, 0, mRawBuffer, mWaveIndex, len);
				// Filters into mfTempBTD, then ApplyFAndGraphBTData(-1) uses that result and
				// writes the block at mWaveIndex, so mWaveIndex advances only afterwards.
				int nHB = BTSoundProc.ApplyBiquadGetHB (buffer, mfTempBTD, MainActivity.mbHeadsetPluged);
				AudioUtils.ApplyFAndGraphBTData (-1);
				mWaveIndex += len;

				if (mRecordCallback != null) {
					mRecordCallback.onData(mGraphIndex, nHB, BTSoundProc.getBeatMin(mGraphIndex * 16));
				}
				mGraphIndex++;
			}

			public override void onReadError(int error)
			{
				if (mRecordCallback != null) {
					mRecordCallback.onReadError(error);
				}
			}
		}

		/// <summary>
		/// Plays the converted recording in the background and reports the playback head to the
		/// play callback.
		/// </summary>
		public class PlayTask : AsyncTask, AudioTrack.IOnPlaybackPositionUpdateListener
		{
			private int minBufferSize;

			public PlayTask()
			{

			}
			protected override void OnPreExecute()
			{
				// Runs before the background work, so the player exists when DoInBackground
				// starts.
				minBufferSize = AudioUtils.createPlayer(false);                        // sample rate as wave
				base.OnPreExecute();
			}
			protected override Java.Lang.Object DoInBackground(params Java.Lang.Object[] @params)
			{
				mbIsPlaying = true;
				mbIsPausing = false;
				// This count is used both as the size of each write and as the notification
				// period, replacing the size from createPlayer.
				minBufferSize = 256;            // 32ms
				AudioUtils.player.SetPlaybackPositionUpdateListener(this);
				AudioUtils.player.SetPositionNotificationPeriod(minBufferSize);

				try
				{
					System.Threading.Thread.Sleep(50);
				}
				catch (Java.Lang.InterruptedException e)
				{
					e.PrintStackTrace();
				}
				AudioUtils.player.Play();
				int nStartPos = 0;
				short[] buffer = mConvertedBuffer;
				// Plays the converted samples from 0 up to mWaveIndex.
				int scnt = mWaveIndex;

				while (mbIsPlaying && nStartPos < scnt && (AudioUtils.player != null))
				{
					if (mbIsPausing)
					{
						try
						{
							System.Threading.Thread.Sleep(50);
						}
						catch (Java.Lang.InterruptedException e)
						{
							e.PrintStackTrace();
						}
						continue;
					}
					AudioUtils.player.Write(buffer, nStartPos, minBufferSize);
					nStartPos += minBufferSize;
				}
				// Playback ends at the buffer's end, on PlayStop, or when the player is released.
				mbIsPlaying = false;
				AudioUtils.destroyPlayer();

				return null;
			}

			protected override void OnPostExecute(Java.Lang.Object result)
			{
				SKMZAudio.mPlayCallback.onAudioStop(); // it's same with PlayStop()
			}

			public void OnMarkerReached(AudioTrack track)
			{
			}

			/// <summary>
			/// Reports position only while playback is running.
			/// </summary>
			public void OnPeriodicNotification(AudioTrack track)
			{
				if (!mbIsPlaying)
				{
					return;
				}
				SKMZAudio.mPlayCallback.onUpdatePos(track.PlaybackHeadPosition);
			}
		}

		/// <summary>
		/// Plays during data-mode recording; its 128-frame notifications call ProcessingBTData, so
		/// each played block leads to one more block being processed.
		/// </summary>
		public class BTDataPlayTask : AsyncTask, AudioTrack.IOnPlaybackPositionUpdateListener
		{
			protected override Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms)
			{
				AudioUtils.player.SetPlaybackPositionUpdateListener(this);
				AudioUtils.player.SetPositionNotificationPeriod(FFT_SAMPLES);
				try
				{
					System.Threading.Thread.Sleep(50);
				}
				catch (Java.Lang.InterruptedException e)
				{
					e.PrintStackTrace();
				}
				AudioUtils.player.Play();
				AudioUtils.PlayingInputToOutputConverted();
				return null;
			}

			protected override void OnPostExecute(Java.Lang.Object result)
			{
				// Releases the player once the feeding loop returns.
				AudioUtils.destroyPlayer();
			}

			public void OnMarkerReached(AudioTrack track)
			{
			}

			public void OnPeriodicNotification(AudioTrack track)
			{
				AudioUtils.ProcessingBTData();
			}
		}


		public static float mfRMSAvg = 0;
	}
}
