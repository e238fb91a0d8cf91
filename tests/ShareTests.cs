/*
 * Tests the platform share service over email, SMS, LINE, Instagram and Kakao, checking the
 * intents it starts, the codes its callbacks report and the files it uploads to an FTP server.
 * Start and Restore bracket every test: Start boots the host, saves the current profile and the
 * installed package set, loads generated beats as the recording and swaps in a profile of the
 * given mode. Restore, called from each finally block, puts those static values back. Run turns a
 * callback-style send into a return value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using SKeeperMama;
using SKeeperMama.Droid;
using Xamarin.Forms;
using Xunit;

public class ShareTests
{
	/// <summary>
	/// Captured once when the class loads, so Restore can undo tests that point the FTP host
	/// elsewhere.
	/// </summary>
	static readonly string msHost = Setting.msFTPHost;
	static ProfileInfo mPf;
	static string[] masApps;

	/// <summary>
	/// Each call overwrites the saved profile and package list, so every Start must be followed by
	/// Restore before the next Start.
	/// </summary>
	static IShareSNS Start(int nMode)
	{
		Host.Start();
		mPf = ProfileInfo.mPfCurr;
		masApps = PackageManager.InstalledPackages.ToArray();
		// The recording is exactly these beat samples, with the wave index set to their count.
		var s = Host.Beats(120, 4);
		s.CopyTo(CSKMZAudio.mRawBuffer, 0);
		CSKMZAudio.mWaveIndex = s.Length;
		ProfileInfo.mPfCurr = new ProfileInfo { mode = nMode };
		return DependencyService.Get<IShareSNS>();
	}

	static void Restore()
	{
		ProfileInfo.mPfCurr = mPf;
		Setting.msFTPHost = msHost;
		ShareView.msLullabyBuf = null;
		// Clear then UnionWith restores the contents inside the same set object instead of
		// replacing it.
		PackageManager.InstalledPackages.Clear();
		PackageManager.InstalledPackages.UnionWith(masApps);
	}

	/// <summary>
	/// Reports -1 if send returns without invoking the callback.
	/// </summary>
	static int Run(Action<Action<int>> send)
	{
		int n = -1;
		send(r => n = r);
		return n;
	}

	[Fact]
	public void EmailAttachesConvertedRecordingAsWavAndSmsSendsText()
	{
		var share = Start(ProfileInfo.MODE_FETAL);
		try
		{
			// Zeroing the converted buffer first means the nonzero check below proves SendEmail
			// converted the recording itself.
			Array.Clear(CSKMZAudio.mConvertedBuffer);
			Assert.Equal(0, Run(share.SendEmail));
			var chooser = AndroidHost.LastStarted;
			Assert.Equal(Intent.ActionChooser, chooser.Action);
			var mail = (Intent)chooser.Extras.Get(Intent.ExtraIntent);
			Assert.Equal(Intent.ActionSendMultiple, mail.Action);
			Assert.Equal(Util.GetShareTitle(), mail.Extras.GetString(Intent.ExtraSubject));
			Assert.Equal(Util.GetShareText(0), mail.Extras.GetString(Intent.ExtraText));
			var uri = (Android.Net.Uri)((Java.Util.ArrayList)mail.Extras.Get(Intent.ExtraStream)).Get(0);
			Assert.EndsWith(".wav", uri.Path);
			var wav = File.ReadAllBytes(uri.Path);
			int n = CSKMZAudio.mWaveIndex;
			// A 44-byte header is followed by 16-bit samples, so 1000 samples would take 2000
			// bytes starting at offset 44.
			Assert.Equal(WaveFile.GetFileHeader(n), wav.Take(44));
			var data = new short[n];
			Buffer.BlockCopy(wav, 44, data, 0, n * 2);
			Assert.Equal(CSKMZAudio.mConvertedBuffer.Take(n), data);
			Assert.Contains(data, v => v != 0);

			Assert.Equal(0, Run(share.SendSMS));
			Assert.Equal(Intent.ActionSend, AndroidHost.LastStarted.Action);
			Assert.Equal(Util.GetShareText(0), AndroidHost.LastStarted.Extras.GetString("sms_body"));
		}
		finally { Restore(); }
	}

	[Fact]
	public void MissingAppGives2AndRefusedUploadGives3()
	{
		var share = Start(ProfileInfo.MODE_FETAL);
		try
		{
			int nStarted = AndroidHost.Started.Count;
			// Code 2 means the target app is not installed; code 3 means the upload failed.
			Assert.Equal(2, Run(share.SendLine));
			Assert.Equal(2, Run(share.SendInstagram));
			PackageManager.InstalledPackages.Add("com.kakao.talk");
			Setting.msFTPHost = "127.0.0.1";	// nothing listens on its port 21
			Assert.Equal(3, Run(share.SendKakao));
			// None of the failing sends may start an activity.
			Assert.Equal(nStarted, AndroidHost.Started.Count);
		}
		finally { Restore(); }
	}

	[Fact]
	public void AppShareUploadsSoundAndPageAndSendsLink()
	{
		var dir = Directory.CreateTempSubdirectory("ftp").FullName;
		Directory.CreateDirectory(Path.Combine(dir, "hbsounds"));
		// Serves the temporary directory over FTP on port 21 of the local machine.
		var ftpd = Process.Start("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 21 -w -u FTP_USER -P FTP_PASSWORD -d " + dir);
		var share = Start(ProfileInfo.MODE_FETAL);
		try
		{
			// Polls up to 50 times at 100 ms; the exception filter lets the 51st failure through,
			// so the test fails after about five seconds if the server never comes up.
			for (int i = 0; ; i++)
			{
				try { new System.Net.Sockets.TcpClient("127.0.0.1", 21).Dispose(); break; }
				catch (Exception) when (i < 50) { System.Threading.Thread.Sleep(100); }
			}
			Setting.msFTPHost = "127.0.0.1";
			AudioUtils.convertData(ProfileInfo.MODE_FETAL, false);
			PackageManager.InstalledPackages.Add("com.linecorp.linelite");
			PackageManager.InstalledPackages.Add("com.kakao.talk");
			PackageManager.InstalledPackages.Add("com.instagram.android");

			// fetal recording through LINE Lite (LINE missing): the link stands in for <!Z#>
			share.SendLine(null);
			var line = AndroidHost.LastStarted;
			Assert.Equal("com.linecorp.linelite", line.Package);
			var text = line.Extras.GetString(Intent.ExtraText);
			// Exactly one line of the shared text must be the uploaded page's link.
			var link = text.Split('\n').Single(l => l.StartsWith("http://127.0.0.1/hbsounds/HB_"));
			Assert.Equal(Util.GetShareText(1).Replace("<!Z#>", link), text);
			var html = File.ReadAllText(Path.Combine(dir, "hbsounds", Path.GetFileName(link)));
			Assert.Equal(Util.GetHTMLText(), html);
			Assert.Contains(Util.GetShareSoundLink(0), html);
			var aac = File.ReadAllBytes(Path.Combine(dir, "hbsounds", Util.GetShareSoundLink(0)));
			// An AAC ADTS frame starts with the sync bits 0xFFF.
			Assert.True(aac.Length > 100 && aac[0] == 0xFF && (aac[1] & 0xF0) == 0xF0);

			// Instagram: the text drawn into the PNG, the link on the clipboard
			File.Delete(Setting.msGraphFileName);
			share.SendInstagram(null);
			var insta = AndroidHost.LastStarted;
			Assert.Equal("image/*", insta.Type);
			Assert.Equal("file://" + Setting.msGraphFileName, insta.Extras.Get(Intent.ExtraStream).ToString());
			var png = SkiaSharp.SKBitmap.Decode(Setting.msGraphFileName);
			Assert.Equal(1200, png.Width);
			// A dark pixel shows that text was drawn into the image.
			Assert.Contains(png.Pixels, c => c.Red < 128);
			link = ((ClipboardManager)MainActivity.mActivity.GetSystemService(Context.ClipboardService)).PrimaryClip.Text;
			Assert.StartsWith("http://127.0.0.1/hbsounds/HB_", link);
			Assert.True(File.Exists(Path.Combine(dir, "hbsounds", Path.GetFileName(link))));

			// lullaby of an adult through Kakao: the lullaby uploaded, the link appended, read grant
			ProfileInfo.mPfCurr.mode = ProfileInfo.MODE_WOMAN;
			ShareView.msLullabyBuf = new byte[] { 1, 2, 3, 4, 5 };
			share.SendKakao(null);
			var kakao = AndroidHost.LastStarted;
			// Equality means the read grant is the only flag set.
			Assert.Equal(ActivityFlags.GrantReadUriPermission, kakao.Flags);
			text = kakao.Extras.GetString(Intent.ExtraText);
			// The appended sound link uses http in place of ftp.
			Assert.Equal(Util.GetShareText(1) + Util.GetShareSoundLink(1, true).Replace("ftp:", "http:") + "\n", text);
			Assert.DoesNotContain("<!Z#>", text);
			Assert.Equal(ShareView.msLullabyBuf, File.ReadAllBytes(Path.Combine(dir, "hbsounds", Util.GetShareSoundLink(0))));
		}
		finally
		{
			// Waiting for exit frees port 21 before another test starts a server.
			ftpd.Kill();
			ftpd.WaitForExit();
			Restore();
		}
	}
}
