using System;

namespace SKeeperMama
{
	public static class Util
	{
		/// <summary>
		/// Lower bounds of the seven BPM steps; a rate below the first or from the last on is out of range.
		/// </summary>
		private static readonly int[] manBPMCreteria7 = { 40, 50, 60, 70, 80, 90, 100, 120 };

		private static long mlFileTimeTick = 0;

		/// <summary>
		/// 0-6 for the step the rate falls in, -1 when out of range.
		/// </summary>
		public static int GetBPMCreteriaIndex7(int nBPM)
		{
			for (int i = 0; i < 7; i++)
			{
				if (manBPMCreteria7[i] <= nBPM && nBPM < manBPMCreteria7[i + 1])
				{
					return i;
				}
			}
			return -1;
		}

		public static string GetShareTitle()
		{
			return "Heartbeat - the app";
		}

		/// <summary>
		/// 0 : text for e-mail and SMS. 1 : text for apps, ending with the line of the link to the sound page:
		/// &lt;!Z#&gt; stands for it, except for a lullaby or an adult, where the link is appended.
		/// </summary>
		public static string GetShareText(int nKind)
		{
			if (nKind == 0)
			{
				return "Listen to the heartbeat recorded with the stethoscope.\nBPM : " + MeasureView.mnCurrBPM + "\n";
			}
			string sText = "Listen to the heartbeat recorded with the stethoscope.\nBPM : " + MeasureView.mnCurrBPM + "\n\n#heartbeat #stethoscope\n";
			if (ShareView.msLullabyBuf != null || ProfileInfo.IsAdultMode())
			{
				return sText;
			}
			return sText + "<!Z#>\n";
		}

		/// <summary>
		/// Stamps the names of the next shared files.
		/// </summary>
		public static void SetFileTimeTick()
		{
			mlFileTimeTick = DateTime.Now.Ticks;
		}

		/// <summary>
		/// 0 : the sound file's name, 1 : the HTML page's name; with bFullPath, the page's ftp:// address on the share host.
		/// </summary>
		public static string GetShareSoundLink(int nKind, bool bFullPath = false)
		{
			string sName = "HB_" + mlFileTimeTick + (nKind == 0 ? ".aac" : ".html");
			if (bFullPath)
			{
				return "ftp://" + Setting.msFTPHost + "/hbsounds/" + sName;
			}
			return sName;
		}

		/// <summary>
		/// A page that plays the shared sound file, which lies beside it.
		/// </summary>
		public static string GetHTMLText()
		{
			return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + GetShareTitle() + "</title></head>\n"
				+ "<body><audio controls autoplay src=\"" + GetShareSoundLink(0) + "\"></audio></body></html>\n";
		}
	}
}
