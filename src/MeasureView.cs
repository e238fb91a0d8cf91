using System;
using SKMZ;
using Xamarin.Forms;

namespace SKeeperMama
{
	/// <summary>
	/// Measuring page: counts down, records, and shows the ring timer and the BPM. It is the audio back end's record
	/// and play callback.
	/// </summary>
	public class MeasureView : ContentPage, IRecordCallback, IPlayCallback
	{
		public static int mnCurrBPM = 0;

		public CircleTimer mCircleTimer;
		public Label mLblBPM;
		public Label mLblState;
		public float mfLastLevel = 0;
		public int mnPlayPos = 0;

		private ISKMZAudio mAudio;

		public MeasureView()
		{
			mCircleTimer = new CircleTimer
			{
				HorizontalOptions = LayoutOptions.Center,
				WidthRequest = 1000 * App.mfWRatio1440,
				HeightRequest = 1000 * App.mfWRatio1440,
			};
			mLblBPM = new Label { Text = "--" };
			mLblState = new Label { Text = "" };
			Content = new StackLayout { Children = { mCircleTimer, mLblBPM, mLblState } };
			BackgroundColor = Color.Black;	// the ring is white

			mAudio = DependencyService.Get<ISKMZAudio>();
			mAudio.InitAudio(this, this);
		}

		/// <summary>
		/// Starts a recording whose countdown lasts nCountdownMs, then starts the ring. Returns StartRecord's result.
		/// </summary>
		public int StartMeasure(int nCountdownMs)
		{
			CSKMZAudio.mbRecStart = false;
			int nRet = mAudio.StartRecord();
			if (nRet != 0)
			{
				return nRet;
			}
			Device.StartTimer(TimeSpan.FromMilliseconds(nCountdownMs), () =>
			{
				if (CSKMZAudio.mbIsRecording)
				{
					SKeeperMama.Droid.AudioUtils.EndCountdown();
					mCircleTimer.mnStarted = 1;
				}
				return false;
			});
			return 0;
		}

		public void OnBPMChange(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				mLblBPM.Text = mnCurrBPM > 0 ? mnCurrBPM.ToString() : "--";
			});
		}

		public void onCommand(int nCmd, int nParam)
		{
			if (nCmd == 4)
			{
				App.ShowDialog(App.DIALOG_WAIT_MOZART);
				// The refused start ends its thread without ending the measure: it is ended here, as the retry does.
				SKMZAudio.StopRecord();
			}
			Device.BeginInvokeOnMainThread(() => { mLblState.Text = "command " + nCmd; });
		}

		public void onRMSLevel(float fLevel)
		{
			mfLastLevel = fLevel;
		}

		public void onData(int nGraphIndex, int nHB, int nBPM)
		{
			mnCurrBPM = nBPM;
			OnBPMChange(this, EventArgs.Empty);
		}

		public void onStop()
		{
			Device.BeginInvokeOnMainThread(() => { mCircleTimer.mnStarted = 2; });
		}

		public void onReadError(int nError)
		{
			Device.BeginInvokeOnMainThread(() => { mLblState.Text = "read error " + nError; });
		}

		public void onAudioStop()
		{
			mnPlayPos = 0;
		}

		public void onUpdatePos(int nPos)
		{
			mnPlayPos = nPos;
		}
	}
}
