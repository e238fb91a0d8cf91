using System;
using SKMZ;
using Xamarin.Forms;

namespace SKeeperMama
{
	/// <summary>
	/// Recording state shared by the platform audio back end and the pages: the buffers of one recording (at most 60
	/// seconds at 8000 Hz), the graph buffers (one entry per 128-sample block), the indices, flags and callbacks.
	/// </summary>
	public class CSKMZAudio
	{
		public const int MAX_SAMPLES = 480000;
		public const int BLOCK_SAMPLES = 128;
		public const int MAX_BLOCKS = MAX_SAMPLES / BLOCK_SAMPLES + 8;

		public static short[] mRawBuffer = new short[MAX_SAMPLES + BLOCK_SAMPLES * 8];
		public static short[] mConvertedBuffer = new short[MAX_SAMPLES + BLOCK_SAMPLES * 8];
		public static short[] mWaveFormGraphBuffer = new short[MAX_BLOCKS];
		public static short[] mRMSGraphBuffer = new short[MAX_BLOCKS];
		/// <summary>
		/// Per block: beat | HR &lt;&lt; 16 | FHR &lt;&lt; 24, 0 where no beat.
		/// </summary>
		public static int[] mabHeartBeatOn = new int[MAX_BLOCKS];
		/// <summary>
		/// The whole input, countdown included, for mbRecordWaveAll.
		/// </summary>
		public static short[] mRBForWave = new short[MAX_SAMPLES * 2];

		public static int mWaveIndex = 0;
		public static int mGraphIndex = 0;
		public static int mnRecTimeSample = 0;
		public static int mWIForWave = 0;

		public static volatile bool mbIsRecording = false;
		public static volatile bool mbRecStart = false;
		public static volatile bool mbIsPlaying = false;
		public static volatile bool mbIsPausing = false;
		public static bool mbRecordWaveAll = false;
		public static bool mbNoRecInputCheck = false;
		public static bool mbSaveCandLevel = false;

		public static IRecordCallback mRecordCallback = null;
		public static IRecordCallback mPrevRecordCallback = null;
		public static IPlayCallback mPlayCallback = null;

		public static float mfLevelComp = 1.0f;

		// level statistics
		public static int mcRMS = 0;
		public static float mfRMSxSecSum = 0;
		public static int miRMSxSec = 0;
		public static float m_fLevelMin = 0;
		public static float m_fLevelMax = 0;

		private const float COMP_KNEE = 16384f;

		// fetal BPM estimate walked over mabHeartBeatOn
		private static int mnFBPos = 0;
		private static int mcFB = 0;
		private static float mfFBSum = 0;

		/// <summary>
		/// Soft limiter: values within the knee pass, louder ones are bent toward 32767 and never reach it.
		/// </summary>
		public static float compressor(float fIn)
		{
			float fAbs = Math.Abs(fIn);
			if (fAbs <= COMP_KNEE)
			{
				return fIn;
			}
			float fOver = fAbs - COMP_KNEE;
			float fOut = COMP_KNEE + fOver / (1f + fOver / (32767f - COMP_KNEE));
			return fIn < 0 ? -fOut : fOut;
		}

		/// <summary>
		/// Starts the fetal BPM walk again from the first block; bAll also forgets the estimate.
		/// </summary>
		public static void ClearFBValues(bool bAll)
		{
			mnFBPos = 0;
			if (bAll)
			{
				mcFB = 0;
				mfFBSum = 0;
			}
		}

		/// <summary>
		/// Moves to the next beat in mabHeartBeatOn and takes its fetal rate into the estimate when it is within 20%
		/// of the estimate so far (any rate from 100 to 199 starts it). Returns the estimate, 0 while there is none.
		/// </summary>
		public static int GetFetalBPMReg()
		{
			while (mnFBPos < mabHeartBeatOn.Length && mabHeartBeatOn[mnFBPos] == 0)
			{
				mnFBPos++;
			}
			if (mnFBPos < mabHeartBeatOn.Length)
			{
				int nFHR = (int)((uint)mabHeartBeatOn[mnFBPos] >> 24);
				mnFBPos++;
				if (mcFB == 0)
				{
					if (100 <= nFHR && nFHR < 200)
					{
						mfFBSum = nFHR;
						mcFB = 1;
					}
				}
				else
				{
					float fAvg = mfFBSum / mcFB;
					if (Math.Abs(nFHR - fAvg) <= fAvg * 0.2f)
					{
						mfFBSum += nFHR;
						mcFB++;
					}
				}
			}
			return mcFB == 0 ? 0 : (int)(mfFBSum / mcFB + 0.5f);
		}

		public static void SetIsRecordingAsFalse()
		{
			mbIsRecording = false;
		}
	}

	/// <summary>
	/// The shared code's entry to the audio back end that DependencyService gives.
	/// </summary>
	public class SKMZAudio : CSKMZAudio
	{
		public static void StopRecord()
		{
			DependencyService.Get<ISKMZAudio>().StopRecord();
		}
	}
}
