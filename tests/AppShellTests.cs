/*
 * Runs the app on the stubbed Android host and checks the shell around its pages: navigation into
 * a master-detail page with the menu as master, what Back does in each place, how the numbered
 * dialogs replace each other as modal pages, the display figures taken from the device, and how
 * MainActivity handles results by request code. The tests share the app's static state, so they
 * reset the fields they set.
 */
using System;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using SKeeperMama;
using SKeeperMama.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

public class AppShellTests
{
	[Fact]
	public void GoShowsPagesBesideTheMenuAndBackFollowsItsBranches()
	{
		var activity = Host.Start();
		App.Go(typeof(HistoryView));
		var main = Assert.IsType<MasterDetailPage>(Xamarin.Forms.Application.Current.MainPage);
		Assert.IsType<MenuPage>(main.Master);
		Assert.IsType<HistoryView>(main.Detail);

		// menu out: Back only closes it
		App.ShowMasterPage(true);
		Assert.True(App.IsMenuShown());
		// Counted before Back so the later asserts can tell that no toast came here and exactly
		// two came later.
		int nToasts = Android.Widget.Toast.Shown.Count;
		activity.OnBackPressed();
		Assert.False(App.IsMenuShown());
		Assert.IsType<HistoryView>(main.Detail);
		Assert.Equal(nToasts, Android.Widget.Toast.Shown.Count);

		// settings: back to the profiles without a profile, else home
		ProfileInfo.mPfCurr = null;
		// Menu item 3 is selected so the test can see that going back to the profiles clears the
		// selection to -1.
		MenuPage.miCurrSelMenu = 3;
		App.Go(typeof(SettingView));
		activity.OnBackPressed();
		Assert.IsType<ProfileAMView>(main.Detail);
		Assert.Equal(-1, MenuPage.miCurrSelMenu);
		ProfileInfo.mPfCurr = new ProfileInfo();
		App.Go(typeof(SettingView));
		activity.OnBackPressed();
		Assert.IsType<HomeScreenView>(main.Detail);
		ProfileInfo.mPfCurr = null;
		// Without a profile, IntroView replaces the whole master-detail page rather than becoming
		// its detail.
		App.Go(typeof(IntroView));
		Assert.IsType<IntroView>(Xamarin.Forms.Application.Current.MainPage);

		// elsewhere: a toast, then a second Back within 2 s finishes; after 2 s the toast comes again
		var other = new MainActivity();
		other.OnBackPressed();
		Assert.Equal("Press 'Back' button again", Android.Widget.Toast.Last.Text);
		// The 2500 ms added to the stubbed clock puts the second press past the 2 s window, so it
		// shows another toast instead of finishing.
		Java.Lang.JavaSystem.OffsetMs += 2500;
		other.OnBackPressed();
		Assert.False(other.IsFinishing);
		Assert.Equal(nToasts + 2, Android.Widget.Toast.Shown.Count);
		// This press comes straight after the toast, inside the window, so the activity finishes
		// and cancels the last toast.
		other.OnBackPressed();
		Assert.True(other.IsFinishing);
		Assert.True(Android.Widget.Toast.Last.Cancelled);
	}

	[Fact]
	public void DialogIsShownOverThePageAndHiddenWhenUp()
	{
		Host.Start();
		var platform = Platform.Current;
		// Dialog 5 is the disconnected one; hiding code 4 leaves it up.
		App.ShowDialog(5);
		Assert.Equal("The stethoscope was disconnected.", platform.ModalStack.Single().Title);
		App.HideDialog(4);
		Assert.Single(platform.ModalStack);
		// Showing 4 replaces 5, as the one modal page now has the waiting title; hiding 4 then
		// empties the stack.
		App.ShowDialog(4);
		Assert.Equal("Waiting for the stethoscope to connect.", platform.ModalStack.Single().Title);
		App.HideDialog(4);
		Assert.Empty(platform.ModalStack);
	}

	[Fact]
	public void DisplayFiguresComeFromTheDevice()
	{
		Host.Start();
		var d = XLabs.Platform.Device.AndroidDevice.CurrentDevice.Display;
		Assert.Equal(d.Width, App.mdDisplayWidth);
		Assert.Equal(d.Height, App.mdDisplayHeight);
		// Each ratio is pixels over scale over the reference size: a screen 1080 wide at scale 3
		// gives 1080 / 3 / 1440 = 0.25.
		Assert.Equal(d.Width / d.Scale / 1440.0, App.mfWRatio1440, 6);
		Assert.Equal(d.Height / d.Scale / 2560.0, App.mfHRatio2560, 6);
	}

	[Fact]
	public void ActivityResultsReleaseWaitersAndFollowBluetooth()
	{
		var activity = Host.Start();
		try
		{
			// 0x0501: the crop waiter is released
			AndroidHost.AddActivity("crop", "other", "Crop", i => (Result.Ok, null));
			activity.StartActivityForResult(new Intent("crop"), 0x0501);
			Assert.True(MainActivity.mWaitCropEvent.WaitOne(5000));

			// 0x0502: the picked song, or null when cancelled
			var song = Android.Net.Uri.Parse("content://media/external/audio/media/7");
			AndroidHost.AddActivity("pick", "other", "Pick", i => (i.GetIntExtra("cancel", 0) == 1 ? Result.Canceled : Result.Ok, new Intent().SetData(song)));
			activity.StartActivityForResult(new Intent("pick"), 0x0502);
			Assert.True(MainActivity.mWaitCropEvent.WaitOne(5000));
			Assert.Equal(song, Dependencies.mUriSong);
			activity.StartActivityForResult(new Intent("pick").PutExtra("cancel", 1), 0x0502);
			Assert.True(MainActivity.mWaitCropEvent.WaitOne(5000));
			Assert.Null(Dependencies.mUriSong);

			// 0x100: the adapter on -> 2 and Bluetooth settings; off -> 1; cancelled -> unchanged
			var adapter = BluetoothAdapter.DefaultAdapter;
			AndroidHost.AddActivity("enable", "other", "Enable", i =>
			{
				if (i.GetIntExtra("on", 0) == 1) adapter.Enable(); else adapter.Disable();
				return (i.GetIntExtra("cancel", 0) == 1 ? Result.Canceled : Result.Ok, null);
			});
			// Cleared first so that the spin wait can only succeed once the result sets the value.
			MainActivity.mnBluetoothPowerOn = 0;
			activity.StartActivityForResult(new Intent("enable").PutExtra("on", 1), 0x100);
			Assert.True(SpinWait.SpinUntil(() => MainActivity.mnBluetoothPowerOn == 2, 5000));
			Assert.Equal("android.settings.BLUETOOTH_SETTINGS", AndroidHost.LastStarted.Action);
			MainActivity.mnBluetoothPowerOn = 0;
			activity.StartActivityForResult(new Intent("enable").PutExtra("cancel", 1), 0x100);
			// A cancelled result should change nothing, which cannot be awaited, so the test gives
			// it 300 ms.
			Thread.Sleep(300);
			Assert.Equal(0, MainActivity.mnBluetoothPowerOn);
			activity.StartActivityForResult(new Intent("enable"), 0x100);
			Assert.True(SpinWait.SpinUntil(() => MainActivity.mnBluetoothPowerOn == 1, 5000));
			adapter.Enable();
		}
		finally
		{
			AndroidHost.ClearActivities();
			MainActivity.mnBluetoothPowerOn = 0;
		}
	}
}
