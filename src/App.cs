/*
 * Holds the app's shared state in static fields and steers its pages. The constructor scales the
 * 1440 x 2560 design to the device and makes IntroView the main page. Go then swaps pages, placing
 * every other page beside the menu. ShowDialog and HideDialog keep at most one modal dialog up,
 * tracked by its id in mnShownDialog.
 */
using System;
using Xamarin.Forms;
using XLabs.Ioc;
using XLabs.Platform.Device;

namespace SKeeperMama
{
	public class App : Application
	{
		public enum enumLZ { KOR, ENG, CHN, JPN }

		public static enumLZ mCurrLZ = enumLZ.ENG;
		public static int mnOSVer = 0;
		public static bool mbIOS = false;
		public static string msVersionString = "";
		public static MeasureView mMeasureView = null;
		public static bool mbBTConnected = false;

		// display in pixels, and in Forms units over the 1440 x 2560 design screen
		public static double mdDisplayWidth = 1440;
		public static double mdDisplayHeight = 2560;
		public static double mfWRatio1440 = 1.0;
		public static double mfHRatio2560 = 1.0;

		public const int DIALOG_WAIT_MOZART = 4;
		public const int DIALOG_DISCONNECTED = 5;
		private static int mnShownDialog = -1;

		public App()
		{
			var device = Resolver.Resolve<IDevice>();
			// Without a resolved device the defaults stay: 1440 x 2560 pixels and both ratios 1.0.
			if (device != null)
			{
				mdDisplayWidth = device.Display.Width;
				mdDisplayHeight = device.Display.Height;
				// Pixels over Scale give Forms units: a 1080-pixel-wide display at Scale 3 gives
				// 1080 / 3 / 1440 = 0.25.
				mfWRatio1440 = mdDisplayWidth / device.Display.Scale / 1440.0;
				mfHRatio2560 = mdDisplayHeight / device.Display.Scale / 2560.0;
			}
			mMeasureView = new MeasureView();
			MainPage = new IntroView();
		}

		/// <summary>
		/// IntroView becomes the main page; any other page is shown as the Detail beside the menu.
		/// </summary>
		public static void Go(Type tPage)
		{
			var app = Current;
			if (tPage == typeof(IntroView))
			{
				app.MainPage = new IntroView();
				return;
			}
			// MeasureView is the one instance built in the constructor, which passed itself to the
			// audio back end as its callbacks. Every other page is built anew on each call.
			Page page = tPage == typeof(MeasureView) ? mMeasureView : (Page)Activator.CreateInstance(tPage);
			if (app.MainPage is MasterDetailPage main)
			{
				main.Detail = page;
				main.IsPresented = false;
			}
			else
			{
				app.MainPage = new MasterDetailPage { Master = new MenuPage(), Detail = page };
			}
		}

		public static bool IsMenuShown()
		{
			// False while IntroView is the main page, since only Go builds the MasterDetailPage.
			return Current.MainPage is MasterDetailPage main && main.IsPresented;
		}

		public static void ShowMasterPage(bool bShow)
		{
			if (Current.MainPage is MasterDetailPage main)
			{
				main.IsPresented = bShow;
			}
		}

		/// <summary>
		/// Shows the dialog over the current page, in place of any other dialog that is up.
		/// </summary>
		public static void ShowDialog(int nDialog)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				// This runs on the main thread, as does HideDialog's work, so mnShownDialog is
				// read and changed there only. Asking for the dialog already shown leaves it up.
				if (mnShownDialog == nDialog)
				{
					return;
				}
				var nav = Current.MainPage.Navigation;
				if (mnShownDialog >= 0)
				{
					nav.PopModalAsync();
				}
				mnShownDialog = nDialog;
				string sText = nDialog == DIALOG_DISCONNECTED ? "The stethoscope was disconnected." : "Waiting for the stethoscope to connect.";
				nav.PushModalAsync(new ContentPage { Title = sText, Content = new Label { Text = sText } });
			});
		}

		public static void HideDialog(int nDialog)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				// Hiding a dialog that was replaced or already hidden leaves the current one up.
				if (mnShownDialog != nDialog)
				{
					return;
				}
				mnShownDialog = -1;
				Current.MainPage.Navigation.PopModalAsync();
			});
		}

		public static void updateBTState(bool bConnected)
		{
			mbBTConnected = bConnected;
		}
	}
}
