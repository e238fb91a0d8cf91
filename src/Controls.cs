using System.Collections.Generic;
using Xamarin.Forms;

namespace SKeeperMama
{
	/// <summary>
	/// Ring timer. mnStarted carries commands to the renderer: 1 start, 2 stop, above 2 stop and redraw; a value above
	/// 3 when the renderer is made is a fixed elapsed time in ms.
	/// </summary>
	public class CircleTimer : View
	{
		public static readonly BindableProperty mnStartedProperty = BindableProperty.Create(nameof(mnStarted), typeof(int), typeof(CircleTimer), 0);

		public int mnStarted
		{
			get { return (int)GetValue(mnStartedProperty); }
			set { SetValue(mnStartedProperty, value); }
		}
	}

	/// <summary>
	/// Triangle gauge of the Q&amp;A score, BPM and regularity; mnQnAScore -1 takes the current profile's score.
	/// </summary>
	public class TriGuage : View
	{
		public int mnCurrStressIndex = 0;	// 0-4
		public int mnQnAScore = -1;
		public int mnCurrBPM = 0;
		public int mnCurrReg = 0;		// 0-100
	}

	/// <summary>
	/// One stored measurement as the history graph reads it.
	/// </summary>
	public class ResultInfo
	{
		public int bpm;
		public int regul1;		// regularity
		public float leveldb;
		public int condition;		// PSI << 8 for a day's result, PSI (below 256) for a month's
		public string logdate;		// "yyyy/MM/dd"

		/// <summary>
		/// 0-4 by PSI, in steps of 20, from a day's or a month's condition.
		/// </summary>
		public int GetPSIIndex()
		{
			int nPSI = condition < 256 ? condition : condition / 256;
			if (nPSI < 0)
			{
				return 0;
			}
			return nPSI >= 80 ? 4 : nPSI / 20;
		}
	}

	/// <summary>
	/// History graph: a slot per result by day, or all results over the width by month.
	/// </summary>
	public class HVGraph : View
	{
		public List<ResultInfo> mListResult = new List<ResultInfo>();
		public bool mbMonthMode = false;
		/// <summary>
		/// Offset added to BPM and regularity before plotting on the 0-127 scale.
		/// </summary>
		public int mnBPMAdded = 0;

		/// <summary>
		/// Shows a new result list.
		/// </summary>
		public void SetResults(List<ResultInfo> listResult, bool bMonthMode)
		{
			mListResult = listResult;
			mbMonthMode = bMonthMode;
			OnPropertyChanged(nameof(mListResult));
		}
	}
}
