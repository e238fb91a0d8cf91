/*
 * Declares static P/Invoke bindings to the native SSHBProc library, which work on short sample
 * buffers and float value arrays. It also adds one managed helper that averages the squared
 * samples of a buffer.
 */
using Android.Content;
using Android.Media;
using Android.Runtime;
using System;
using System.Runtime.InteropServices;

namespace SKeeperMama.Droid
{
	public class BTSoundProc
	{
		/// <summary>
		/// Evaluates to 300 × log10(2), about 90.31.
		/// </summary>
		readonly float f90db = (float)(300.0 * Math.Log10(2.0));

		#region PreSet Settings
		public const int N = 128;
		#endregion

		#region Static Class Members
		[DllImport("SSHBProc")]
		public static extern float getHR(int nKind);

		[DllImport("SSHBProc")]
		public static extern float getRMSPower();

		[DllImport("SSHBProc")]
		public static extern int getBeatCount();

		[DllImport("SSHBProc")]
		public static extern int getBeatMin(int nCurrTimeInMs);

		[DllImport("SSHBProc")]
		public static extern int ApplyBiquadGetHB(short[] sBuf, float[] afValues, bool bHeadsetPluged);

		[DllImport("SSHBProc")]
		public static extern void ApplyBiquadPost(float[] afValues, short[] sOutput);

		[DllImport("SSHBProc")]
		public static extern void InitBiquadOtherParam();

		[DllImport("SSHBProc")]
		public static extern void ApplyBiquadRawAudioMode(short[] sInput, short[] sOutput, int cSamples);

		[DllImport("SSHBProc")]
		public static extern void ApplyBiquadOnly(short[] sBuf);

		[DllImport("SSHBProc")]
		public static extern void SetInputGain(float fGainHeart, float fGainFetal);

		[DllImport("SSHBProc")]
		public static extern void SetInputGainDefault(bool bUseDataComm);

		[DllImport("SSHBProc")]
		public static extern bool getAbnormalInput();

		[DllImport("SSHBProc")]
		public static extern void BTReset(int bBellMode, int nWindow);

		[DllImport("SSHBProc")]
		public static extern void ClearRegularity();

		[DllImport("SSHBProc")]
		public static extern void SetLowGainMode(bool bNeedLowGain);

		[DllImport("SSHBProc")]
		public static extern int getLatestHBPoint();
		#endregion

		#region Static Public Methods
		/// <summary>
		/// Reads the first nLen samples, so nLen must not exceed sData.Length or indexing throws.
		/// </summary>
		public static float getRMSValueNotdB(short[] sData, int nLen)
		{
			long llSum = 0;

			for (int i = 0; i < nLen; i++)
			{
				short sData1 = sData[i];

				// The product is computed as int, at most 32768² = 1,073,741,824, which fits;
				// summing into long keeps many such products from overflowing.
				llSum += sData1 * sData1;
			}

			// Returns the mean square with no square root or logarithm, e.g. {3, 4} gives (9 + 16)
			// / 2 = 12.5; an nLen of 0 gives 0/0f, which is NaN.
			return llSum / (float)nLen;
		}
		#endregion
	};
}
