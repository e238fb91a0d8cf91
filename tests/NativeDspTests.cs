/*
 * Tests BTSoundProc's static filter, beat-detection and gain calls with 8000 Hz test sound. Filter
 * and beat state persist between calls, so Feed resets only when given a mode, and one step
 * deliberately carries state across trains. Resets between steps put the filter back to a known
 * start, making output comparable. The last test checks IAudioPicker's upsampler.
 */
using System;
using System.Linq;
using SKeeperMama;
using SKeeperMama.Droid;
using Xamarin.Forms;
using Xunit;

public class NativeDspTests
{
	// Feeds s in 128-sample blocks as AudioUtils does (after BTReset when nMode >= 0); returns the beat count and the highest block RMS power.
	static (int, float) Feed(short[] s, int nMode = -1)
	{
		if (nMode >= 0)
		{
			BTSoundProc.BTReset(nMode, 0);
			BTSoundProc.InitBiquadOtherParam();
		}
		// One block buffer is reused throughout. A partial tail block is never fed: 24000 samples
		// give 187 blocks, and 64 samples are dropped.
		var blk = new short[128]; var af = new float[128];
		int nHB = 0; float fMax = 0;
		for (int i = 0; i + 128 <= s.Length; i += 128)
		{
			Array.Copy(s, i, blk, 0, 128);
			nHB = BTSoundProc.ApplyBiquadGetHB(blk, af, false);
			fMax = Math.Max(fMax, BTSoundProc.getRMSPower());
		}
		return (nHB, fMax);
	}

	static short[] Tone(double hz, int n, double amp = 8000) =>
		Enumerable.Range(0, n).Select(i => (short)(amp * Math.Sin(2 * Math.PI * hz * i / 8000))).ToArray();

	[Fact]
	public void BeatTrainsGiveRatesCountsAndBeatBlocks()
	{
		var (n1, fLoud) = Feed(Host.Beats(60, 8), 1);
		Assert.InRange(BTSoundProc.getHR(0), 57, 63);
		Assert.InRange(n1, 7, 8);
		// Without a reset the beat count carries on: 8 s at 100 bpm must add 14 beats to n1.
		var (n2, _) = Feed(Host.Beats(100, 8));       // rate changes without a reset
		Assert.InRange(BTSoundProc.getHR(0), 97, 103);
		Assert.Equal(n1 + 14, n2);
		Assert.InRange(BTSoundProc.getBeatMin(7900), 57, 63);
		Assert.InRange(BTSoundProc.getBeatMin(999 * 16), 97, 103);
		// The 64000 samples of the first train plus 13 periods of 4800 samples (100 bpm) give a
		// block index of 126400 / 128 = 987.
		Assert.InRange(BTSoundProc.getLatestHBPoint(), (64000 + 13 * 4800) / 128, (64000 + 13 * 4800) / 128 + 2);

		var hs = Host.Beats(60, 8); var h2 = Host.Beats(60, 8, 5000);   // S1 and a weaker S2 300 ms later: both counted, paired
		// The second, weaker train starts 2400 samples (300 ms) later.
		for (int i = 2400; i < hs.Length; i++) hs[i] += h2[i - 2400];
		Assert.InRange(Feed(hs, 1).Item1, 14, 16);
		Assert.InRange(BTSoundProc.getHR(0), 57, 63);

		// With mode 0 the rate is read from getHR(1) rather than getHR(0).
		Feed(Host.Beats(140, 8), 0);
		Assert.InRange(BTSoundProc.getHR(1), 137, 143);

		// Beats with a peak of 1000 must give a lower peak power than the loud train, by at least
		// 0.5.
		var (_, fQuiet) = Feed(Host.Beats(60, 4, 1000), 1);
		Assert.InRange(fQuiet, 2.0f, 3.8f);
		Assert.InRange(fLoud, fQuiet + 0.5f, 3.8f);

		// 24000 silent samples after a reset give no beats, a latest point of -1, a rate of 0 and
		// a power of 0.
		var (n0, fSilent) = Feed(new short[24000], 1);
		Assert.Equal(0, n0);
		Assert.Equal(-1, BTSoundProc.getLatestHBPoint());
		Assert.Equal(0f, BTSoundProc.getHR(0));
		Assert.Equal(0f, fSilent);
	}

	[Fact]
	public void FiltersGainsAndPost()
	{
		var x = Tone(50, 128); var af1 = new float[128]; var af = new float[128]; var s = new short[128];
		BTSoundProc.BTReset(1, 0);
		BTSoundProc.SetInputGain(1, 1);
		// af1 is the reference output just after the reset, with gains 1 and 1.
		BTSoundProc.ApplyBiquadGetHB(x, af1, false);
		Feed(Tone(50, 2048));
		Assert.InRange(BTSoundProc.getRMSPower(), 3.7f, 3.8f);   // log10(1 + 8000/sqrt 2)
		// Clearing the filter state makes the same input reproduce af1 exactly.
		BTSoundProc.InitBiquadOtherParam();
		BTSoundProc.ApplyBiquadGetHB(x, af, false);
		Assert.Equal(af1, af);
		BTSoundProc.SetInputGainDefault(false);                  // heart x2
		BTSoundProc.InitBiquadOtherParam();
		BTSoundProc.ApplyBiquadGetHB(x, af, false);
		Assert.Equal(af1.Select(f => 2 * f), af);
		BTSoundProc.SetInputGainDefault(true);
		af[0] = 1.5f; af[1] = -0.25f;
		// Post scales by 32768 and clamps: 1.5 becomes 32767 and -0.25 becomes -8192.
		BTSoundProc.ApplyBiquadPost(af, s);
		Assert.Equal(new short[] { 32767, -8192 }, s.Take(2));

		// Raw path: 50 Hz passes, 1 kHz and DC are cut, only n samples written, the same again after a clear.
		foreach (var (hz, lo, hi) in new[] { (50.0, 5000, 6000), (1000.0, 0, 600), (0.0, 0, 50) })
		{
			// Each case is a tone or a DC level of 8000, plus a trailing 7 at index 4000.
			// Filtering in place twice after a clear must match, only 4000 samples may be written,
			// and the RMS of the second half must fall in range.
			var r = hz == 0 ? Enumerable.Repeat((short)8000, 4000).ToArray() : Tone(hz, 4000);
			r = r.Append((short)7).ToArray();
			var r2 = r.ToArray();
			BTSoundProc.InitBiquadOtherParam();
			BTSoundProc.ApplyBiquadRawAudioMode(r, r, 4000);
			BTSoundProc.InitBiquadOtherParam();
			BTSoundProc.ApplyBiquadRawAudioMode(r2, r2, 4000);
			Assert.Equal(r, r2);
			Assert.InRange(Math.Sqrt(r.Skip(2000).Take(2000).Average(v => (double)v * v)), lo, hi);
			Assert.Equal(7, r[4000]);
		}
	}

	[Fact]
	public void UpsamplerInterpolatesAndStopsAtLength()
	{
		Host.Start();
		var picker = DependencyService.Get<IAudioPicker>();
		short[] src = { 0, 800, -800, 100 };
		var d = Enumerable.Repeat((short)12345, 23).ToArray();
		// Four samples at 16000 fill 8 outputs by interpolation, with the last one held. The ninth
		// output keeps 12345.
		picker.UpsampeRate(src, 4, d, 16000);
		Assert.Equal(new short[] { 0, 400, 800, 0, -800, -350, 100, 100, 12345 }, d.Take(9));
		picker.UpsampeRate(src, 4, d, 44100);                   // 22.05 -> 22 samples
		Assert.Equal(-793, d[11]);                               // 800 - 1600 * (88000 / 44100 - 1)
		Assert.Equal(12345, d[22]);
	}
}
