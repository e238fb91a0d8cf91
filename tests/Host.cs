// Test helpers: one MainActivity started by the host for the whole run, as the app runs once per process,
// and WAV files made from sound the test describes.
using System;
using System.IO;
using System.Linq;
using Android.App;
using SKeeperMama.Droid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
	public static readonly string Root = Path.Combine(Path.GetTempPath(), "app-tests-" + Environment.ProcessId);
	private static MainActivity mActivity;
	public static int Kills;

	public static MainActivity Start()
	{
		if (mActivity == null)
		{
			Android.OS.Environment.Root = Root;
			Android.OS.Process.Kill = pid => Kills++;
			mActivity = AndroidHost.Launch<MainActivity>();
		}
		return mActivity;
	}

	/// <summary>A dialog whose title starts with s is shown.</summary>
	public static bool Dialog(string s) => Xamarin.Forms.Platform.Android.Platform.Current.ModalStack.Any(p => p.Title.StartsWith(s));

	/// <summary>Heart-like beats: short decaying 50 Hz bursts at bpm, amplitude peak, for seconds, 8000 Hz mono.</summary>
	public static short[] Beats(int bpm, double seconds, double peak = 8000)
	{
		var s = new short[(int)(seconds * 8000)];
		int period = (int)(8000 * 60.0 / bpm);
		for (int i = 0; i < s.Length; i++)
		{
			int t = i % period;
			if (t < 480)
				s[i] = (short)(peak * Math.Exp(-t / 120.0) * Math.Sin(2 * Math.PI * 50 * t / 8000));
		}
		return s;
	}

	public static string Wav(string name, short[] samples)
	{
		Directory.CreateDirectory(Root);
		var path = Path.Combine(Root, name);
		SKeeperMama.WaveFile.SaveToFile(samples, samples.Length, path);
		return path;
	}
}
