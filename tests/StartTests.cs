/*
 * Checks what starting the host sets up: the Forms application and its intro page, the activity
 * theme and volume stream, the version string, the graph file path, the top padding, the headset
 * receiver registration and the XLabs resolver.
 */
using SKeeperMama;
using SKeeperMama.Droid;
using Xamarin.Forms;
using Xunit;

public class StartTests
{
	[Fact]
	public void StartShowsIntroWithMainThemeVersionAndReceiver()
	{
		var activity = Host.Start();
		Assert.Same(MainActivity.mApp, Application.Current);
		Assert.IsType<IntroView>(Application.Current.MainPage);
		Assert.Equal(Resource.Style.MainTheme, activity.Theme.AppliedStyles[0]);
		Assert.Equal("1.0_1", App.msVersionString);
		Assert.EndsWith("/cache/result.png", Setting.msGraphFileName);
		Assert.Equal(70, SKMZGeneral.LayoutParam.PADDING_TOP);
		// The receiver is a private static field, so it is read through reflection.
		var receiver = typeof(MainActivity).GetField("mHeadsetPlugReceiver", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
		Assert.True(Android.Content.Context.IsRegistered((Android.Content.BroadcastReceiver)receiver));
		Assert.Equal(Android.Media.Stream.Music, activity.VolumeControlStream);
		Assert.IsType<XLabs.Forms.XFormsAppDroid>(XLabs.Ioc.Resolver.Resolve<XLabs.Platform.Mvvm.IXFormsApp>());
	}
}
