using System;
using Xamarin.Forms;

namespace SKeeperMama
{
	public class IntroView : ContentPage
	{
		public IntroView()
		{
			Content = new Label { Text = "Heartbeat" };
		}
	}

	public class MenuPage : ContentPage
	{
		/// <summary>
		/// Menu item chosen, -1 for none.
		/// </summary>
		public static int miCurrSelMenu = -1;

		public MenuPage()
		{
			Title = "Menu";
		}
	}

	public class SettingView : ContentPage
	{
	}

	public class ProfileAMView : ContentPage
	{
	}

	public class LullabyPlayView : ContentPage
	{
		public static string mCurrLultitle = "";
	}

	public class ShareView : ContentPage
	{
		/// <summary>
		/// Lullaby sound to share in place of the recording, null for the recording.
		/// </summary>
		public static byte[] msLullabyBuf = null;
	}

	public class HomeScreenView : ContentPage
	{
		public TriGuage mTriGuage;

		public HomeScreenView()
		{
			mTriGuage = new TriGuage
			{
				mnQnAScore = -1,
				mnCurrBPM = MeasureView.mnCurrBPM,
				HorizontalOptions = LayoutOptions.Center,
				WidthRequest = 720 * App.mfWRatio1440,
				HeightRequest = 640 * App.mfHRatio2560,
			};
			Content = new StackLayout { Padding = new Thickness(0, SKMZGeneral.LayoutParam.PADDING_TOP, 0, 0), Children = { mTriGuage } };
		}
	}

	public class HistoryView : ContentPage
	{
		/// <summary>
		/// 0 : BPM and regularity, 20 : PSI, others : BPM and level.
		/// </summary>
		public static int mnHistoryMode = 0;

		public HVGraph mGraph;

		public HistoryView()
		{
			mGraph = new HVGraph { HeightRequest = 800 * App.mfHRatio2560 };
			Content = new StackLayout { Children = { mGraph } };
		}
	}
}
