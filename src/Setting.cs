namespace SKeeperMama
{
	/// <summary>
	/// App-wide settings that are not stored per user.
	/// </summary>
	public static class Setting
	{
		public static string strDebugTag = "AppTrace";
		/// <summary>
		/// PNG that shares draw into; MainActivity points it at the external cache folder.
		/// </summary>
		public static string msGraphFileName = "result.png";
		/// <summary>
		/// True on models whose audio mode is forced, so the audio mode check is skipped.
		/// </summary>
		public static bool mbDisableAMCheck = false;
		/// <summary>
		/// Host that takes the shared sound and its page under hbsounds/; tests point it at 127.0.0.1.
		/// </summary>
		public static string msFTPHost = "www.share-host.example";
		/// <summary>
		/// The share host's account.
		/// </summary>
		public static string msFTPUser = "FTP_USER";
		public static string msFTPPassword = "FTP_PASSWORD";
	}
}

namespace SKMZGeneral
{
	public static class LayoutParam
	{
		/// <summary>
		/// Top padding of the shared layouts, room for a translucent status bar.
		/// </summary>
		public static int PADDING_TOP = 0;
	}
}
