namespace SKeeperMama
{
	/// <summary>
	/// The user's settings; mCurrSettings is the one in use.
	/// </summary>
	public class SettingInfo
	{
		public static SettingInfo mCurrSettings = new SettingInfo();

		public bool audiomodeforced = false;	// true : no data link, audio over SCO
		public bool historylatest = false;	// history drawn newest first
		public int autogain = 1;		// 0 : preamp table only, 1 : level-derived gain, 2 and up : also during recording
		public int measuretime = 30;		// seconds
		public bool vibration = true;
		public int baseampfact = 3;		// 0-8, index of the preamp table
	}
}
