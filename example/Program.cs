// The Android host's part of a start: launches MainActivity (theme, then OnCreate with no saved state), shows what
// the screen shows, presses Back twice within 2 seconds, and ends with the process as OnDestroy asks.
using System;
using Android.App;
using SKeeperMama.Droid;

class Program
{
	static void Main(string[] args)
	{
		Android.OS.Environment.Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "app-example");
		Android.OS.Process.Kill = pid =>
		{
			Console.WriteLine("[process ended]");
			Environment.Exit(0);
		};

		var activity = AndroidHost.Launch<MainActivity>();
		Console.WriteLine("[started] version " + SKeeperMama.App.msVersionString);

		AndroidHost.PressBack(activity);
		System.Threading.Thread.Sleep(500);
		AndroidHost.PressBack(activity);
		Console.WriteLine("[still running]");
	}
}
