using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Android.Views;
using Android.Widget;
using SKeeperMama;
using SKeeperMama.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

public class ViewsTests
{
	static List<string> Draw(string kind) => Platform.Current.Draw().Drawn.Where(d => d.StartsWith(kind + " ")).ToList();
	static Android.Views.View Native(Xamarin.Forms.View v) => ((ViewGroup)Platform.GetRenderer(v).View).GetChildAt(0);
	static SkiaSharp.SKColor Pixel(double x, double y) => Platform.Current.Screen.GetPixel((int)x, (int)y);

	static void ShowOnBlack(params Xamarin.Forms.View[] views)
	{
		App.Go(typeof(SettingView));
		var layout = new StackLayout();
		foreach (var v in views) layout.Children.Add(v);
		((MasterDetailPage)Application.Current.MainPage).Detail = new ContentPage { BackgroundColor = Xamarin.Forms.Color.Black, Content = layout };
	}

	[Fact]
	public void CircleTimerKeepsHeartbeatArcsAndRingGrowsFromTwelveOnMeasureView()
	{
		Host.Start();
		App.Go(typeof(MeasureView));
		var narrow = new CircleTimer { mnStarted = 15000, WidthRequest = 250, HeightRequest = 250, HorizontalOptions = LayoutOptions.Start };
		var wide = new CircleTimer { mnStarted = 30000, WidthRequest = 300, HeightRequest = 300, HorizontalOptions = LayoutOptions.Start };
		ShowOnBlack(narrow, wide);
		Assert.Equal(new[] { "DrawArc 270 90", "DrawArc 270 180" }, Draw("DrawArc"));
		Assert.Equal(0, narrow.mnStarted);
		// The ring's stroke at 12 o'clock lies at the heartbeat margin: 16 and 12 design units (12 and 9 pixels).
		foreach (var (c, margin) in new[] { (narrow, 12), (wide, 9) })
		{
			var rows = Enumerable.Range(0, 60).Where(y => Pixel(c.X * 3 + c.Width * 1.5 + 3, c.Y * 3 + y).Red > 200).ToList();
			Assert.InRange((rows.First() + rows.Last()) / 2.0, margin - 1.5, margin + 1.5);
		}

		// Shown again, the measuring page's ring is the one the timer drives.
		App.Go(typeof(MeasureView));
		var ct = App.mMeasureView.mCircleTimer;
		var ctv = (CircleTimerView)Native(ct);
		Assert.Equal(new Rectangle(55, 0, 250, 250), ct.Bounds);
		Assert.Equal((750, 750), (ctv.MeasuredWidth, ctv.MeasuredHeight));
		Assert.Equal(new[] { "DrawArc 270 0" }, Draw("DrawArc"));
		ct.mnStarted = 1;
		Assert.Equal(0, ct.mnStarted);
		Thread.Sleep(700);
		var sweep = float.Parse(Draw("DrawArc").Single().Substring(12), CultureInfo.InvariantCulture);
		Assert.InRange(sweep, 0.5f, 4.3f);	// 0.6 degrees a tick of 100 ms: at most 7 ticks in 700 ms
		Assert.InRange(Enumerable.Range(0, 60).Count(y => Pixel(541, y).Red > 200), 1, 20);	// the white ring shows on the page
		int ms = ctv.mnElapsedTimeInMs;	// the ring counts on; a heartbeat circle made meanwhile keeps its arc
		ShowOnBlack(new CircleTimer { mnStarted = 15000, WidthRequest = 250, HeightRequest = 250 });
		SpinWait.SpinUntil(() => ctv.mnElapsedTimeInMs > ms + 100, 3000);
		Assert.Equal(new[] { "DrawArc 270 90" }, Draw("DrawArc"));
		App.Go(typeof(MeasureView));
		ctv = (CircleTimerView)Native(ct);

		ct.mnStarted = 2;
		Thread.Sleep(300);
		var stopped = Draw("DrawArc").Single();
		Assert.Contains(stopped, new[] { "DrawArc 270 0", "DrawArc 270 0.6" });	// a tick under way at the stop may still land
		Thread.Sleep(300);
		Assert.Equal(stopped, Draw("DrawArc").Single());
		Assert.False(ctv.IsDirty);
		ct.mnStarted = 3;
		Assert.True(ctv.IsDirty);
		App.Go(typeof(IntroView));
	}

	[Fact]
	public void TriGuageFillsFromScoreBpmAndRegularityInStressColour()
	{
		Host.Start();
		var (profile, bpm) = (ProfileInfo.mPfCurr, MeasureView.mnCurrBPM);
		try
		{
			ProfileInfo.mPfCurr = new ProfileInfo();
			ProfileInfo.mPfCurr.medicalqna[0] = 58;
			MeasureView.mnCurrBPM = 75;
			App.Go(typeof(HomeScreenView));
			var tg = ((HomeScreenView)((MasterDetailPage)Application.Current.MainPage).Detail).mTriGuage;
			tg.mnCurrReg = 80;
			// Larger layout: Q&A 58 half way to the left vertex, BPM step 3 at 0.56 to the top, regularity 0.8 to the
			// right; the outline from Q&A 69, 72 BPM and 0.795.
			Assert.Equal(new[] { "DrawPath 138,391.9 270,145.2 481.2,437.6 138,391.9", "DrawPath 167,375.1 270,145.2 479.9,436.8 167,375.1" }, Draw("DrawPath"));
			Assert.Equal(new Rectangle(90, 70, 180, 160), tg.Bounds);
			var c = Pixel(270 + 296, 210 + 325);
			Assert.Equal((170, 215, 176), (c.Red, c.Green, c.Blue));	// level 0 at alpha 178 over white

			// A given score takes the smaller layout; 8 reaches the left vertex, a BPM out of range the lowest step.
			tg = new TriGuage { mnQnAScore = 8, mnCurrBPM = 130, mnCurrReg = 100, mnCurrStressIndex = 3, HorizontalOptions = LayoutOptions.Start, HeightRequest = 150 };
			ShowOnBlack(tg);
			Assert.Equal("DrawPath 4.4,341.7 197.3,199.4 390.1,341.7 4.4,341.7", Draw("DrawPath")[0]);
			c = Pixel(197, 300);
			Assert.Equal((160, 127, 76), (c.Red, c.Green, c.Blue));	// level 3 at alpha 178 over black
		}
		finally
		{
			(ProfileInfo.mPfCurr, MeasureView.mnCurrBPM) = (profile, bpm);
			App.Go(typeof(IntroView));
		}
	}

	[Fact]
	public void HistoryGraphDrawsSlotsTodayAndScrollsThenSpreadsMonths()
	{
		Host.Start();
		var (latest, mode) = (SettingInfo.mCurrSettings.historylatest, HistoryView.mnHistoryMode);
		SettingInfo.mCurrSettings.historylatest = true;
		try
		{
			App.Go(typeof(HistoryView));
			var graph = ((HistoryView)((MasterDetailPage)Application.Current.MainPage).Detail).mGraph;
			var gv = (HVGraphView)((HorizontalScrollView)Native(graph)).GetChildAt(0);
			Assert.Equal(new Rectangle(0, 0, 360, 200), graph.Bounds);
			// Newest first: today, then 40, 80, 120 and 160 days before.
			var list = Enumerable.Range(0, 5).Select(i => new ResultInfo { bpm = 127 - i * 10, regul1 = 100, leveldb = -90, condition = (i * 25) << 8,
				logdate = DateTime.Now.AddDays(-40 * i).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) }).ToList();
			var given = list.ToList();
			graph.SetResults(list, false);
			var texts = Draw("DrawText");
			var scroll = (HorizontalScrollView)gv.Parent;
			Assert.True(scroll.IsDirty);	// scrolled to the newest while drawn: drawn again, as once scrolled it stays
			Draw("DrawText");
			Assert.False(scroll.IsDirty);
			Assert.Equal((1080 + 4 * 150, 600), (gv.MeasuredWidth, gv.MeasuredHeight));
			Assert.Equal(600, scroll.ScrollX);
			Assert.Equal(given, list);
			Assert.Equal(Enumerable.Range(1, 4).Select(i => given[5 - i].logdate.Substring(5, 5).TrimStart('0')).Append("Today"), texts.Select(t => t.Split(' ')[1]));
			Assert.Equal(new[] { 525f, 675, 825, 975, 1125 }, texts.Select(t => float.Parse(t.Split(' ')[2], CultureInfo.InvariantCulture)));
			var bars = Platform.Current.Canvas.Drawn.Where(d => d.StartsWith("DrawRect ")).ToList();
			Assert.Equal(5, bars.Count);
			Assert.Equal("DrawRect 1096.5 0 1153.5 501", bars[4]);	// 127 BPM reaches the top; the labels take 99 pixels
			Assert.Single(Platform.Current.Canvas.Drawn, "DrawLines 4");

			// PSI: points only, each within the graph.
			HistoryView.mnHistoryMode = 20;
			var points = Draw("DrawCircle");
			Assert.Empty(Draw("DrawRect"));
			Assert.Equal(new[] { 19.3f, 139.7f, 260.1f, 380.6f, 501f }, points.Select(p => float.Parse(p.Split(' ')[2], CultureInfo.InvariantCulture)));

			// Month mode spreads the points over the width with month labels, in PSI mode too, where a month's condition is its PSI.
			list.ForEach(r => r.condition >>= 8);
			graph.SetResults(list, true);
			points = Draw("DrawCircle");
			Assert.Equal((1080, 0), (gv.MeasuredWidth, scroll.ScrollX));
			Assert.Equal(new[] { "174.8 501", "349.5 380.6", "524.3 260.1", "699 139.7", "873.8 19.3" }, points.Select(p => string.Join(" ", p.Split(' ')[1..3])));
			// PSI 0, 25, 50, 75 and 100 take levels 0 to 4 (a dot's upper left, off the line over it)
			Assert.Equal(Enumerable.Range(0, 5).Select(k => (TriGuageView.manColorR[k], TriGuageView.manColorG[k], TriGuageView.manColorB[k])),
				points.Select(p => p.Split(' ')).Select(p => Pixel(float.Parse(p[1], CultureInfo.InvariantCulture) - 4, float.Parse(p[2], CultureInfo.InvariantCulture) - 4)).Select(c => ((int)c.Red, (int)c.Green, (int)c.Blue)));
			Assert.Equal(given.Select(r => r.logdate.Substring(5, 2).TrimStart('0')), Draw("DrawText").Select(t => t.Split(' ')[1]));
			HistoryView.mnHistoryMode = 0;
			Assert.Equal(10, Draw("DrawCircle").Count);
			var png = System.IO.Path.Combine(Host.Root, "screen.png");
			Platform.Current.SaveScreen(png);
			Assert.Equal(Platform.Current.Screen.GetPixel(500, 300), SkiaSharp.SKBitmap.Decode(png).GetPixel(500, 300));
		}
		finally
		{
			(SettingInfo.mCurrSettings.historylatest, HistoryView.mnHistoryMode) = (latest, mode);
			App.Go(typeof(IntroView));
		}
	}
}
