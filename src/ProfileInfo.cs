namespace SKeeperMama
{
	/// <summary>
	/// A measured person, or the fetus, or an animal. mPfCurr is the profile in use, null when none is chosen.
	/// </summary>
	public class ProfileInfo
	{
		public const int MODE_MAN = 0;
		public const int MODE_WOMAN = 1;
		public const int MODE_FETAL = 2;
		public const int MODE_ANIMAL = 3;

		public static ProfileInfo mPfCurr = null;

		/// <summary>
		/// Reference resting heart rates (BPM) by age band, youngest first.
		/// </summary>
		public static readonly int[] manBPMAgeBox = { 100, 90, 80, 72, 70, 68, 66 };

		public int mode = MODE_MAN;
		public int mcGetGain = 0;		// recordings left whose level still sets the gain
		public float mfGainComp = 1.0f;	// gain found for this profile
		public int[] medicalqna = new int[1];	// [0] : Q&A score

		public static bool IsFetalMode()
		{
			return mPfCurr != null && mPfCurr.mode == MODE_FETAL;
		}

		public static bool IsAdultMode()
		{
			return mPfCurr != null && (mPfCurr.mode == MODE_MAN || mPfCurr.mode == MODE_WOMAN);
		}
	}
}
