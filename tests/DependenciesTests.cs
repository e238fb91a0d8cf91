// Dependencies' device services through DependencyService after the host has started MainActivity.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using SKeeperMama;
using SKeeperMama.Droid;
using SKeperMamaDM.Modules;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;

public class DependenciesTests
{
	const string CROP = "com.android.camera.action.CROP";
	/// <summary>
	/// Host.Start only launches MainActivity on the first call, so every test can call it before
	/// resolving a service.
	/// </summary>
	static T Get<T>() where T : class { Host.Start(); return DependencyService.Get<T>(); }
	static string Sd => Android.OS.Environment.ExternalStorageDirectory.Path;
	static string Toast => Android.Widget.Toast.Last.Text;

	static byte[] Png(int w, int h)
	{
		using (var b = new SKBitmap(w, h))
		{
			b.Erase(SKColors.Red);
			// Encodes a solid red w×h bitmap as PNG.
			return SKImage.FromBitmap(b).Encode(SKEncodedImageFormat.Png, 100).ToArray();
		}
	}

	static void IsPng(byte[] data, int w, int h)
	{
		// Checks the first two bytes of the PNG signature, then decodes the image to compare its
		// size.
		Assert.Equal(new byte[] { 0x89, (byte)'P' }, data.Take(2));
		using (var b = SKBitmap.Decode(data)) Assert.Equal((w, h), (b.Width, b.Height));
	}

	[Fact]
	public void DatabasesOpenBackUpAndRestore()
	{
		var db = Get<ISQLite>();
		var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);	// the app's files folder
		var conn = db.GetConnection();
		conn.Execute("create table t (n int)");
		conn.Execute("insert into t values (1)");
		// The second connection is opened and disposed only so that its file gets created. Both
		// files must be in the personal folder under Host.Root.
		db.GetMAIConnection().Dispose();
		Assert.StartsWith(Host.Root, personal);
		Assert.True(File.Exists(Path.Combine(personal, "SKeeperMama.db")) && File.Exists(Path.Combine(personal, "SKeeperMAI.db")));

		// Before any backup, external storage has nothing to restore. The backup is then named
		// with an 8-digit and a 6-digit group.
		db.RestoreDatabase();
		Assert.Equal("No database file to restore", Toast);
		db.BackupDatabase();
		Assert.Equal("Backup OK", Toast);
		var backup = Assert.Single(Directory.GetFiles(Sd, "SKeeperMama*.db"));
		Assert.Matches(@"/SKeeperMama_\d{8}_\d{6}\.db$", backup);

		// This row, added after the backup, must vanish once the backup is renamed to the file
		// RestoreDatabase looks for and restored. The count goes back to 1.
		conn.Execute("insert into t values (2)");
		conn.Dispose();
		File.Move(backup, Path.Combine(Sd, "SKeeperMama.db"));
		db.RestoreDatabase();
		Assert.Equal("Restore OK, Restart app", Toast);
		using (var c = db.GetConnection())
			Assert.Equal(1, c.ExecuteScalar<int>("select count(*) from t"));
	}

	[Fact]
	public async Task PicturesToJpegResizedAndCropped()
	{
		var png = Png(40, 20);
		var file = Path.Combine(Directory.CreateDirectory(Host.Root).FullName, "p.png");
		File.WriteAllBytes(file, png);
		var pic = Get<IPicture>();
		// Stream and file sources must both give a JPEG (FF D8) of the same 40×20 size, with the
		// centre pixel still red.
		foreach (var src in new[] { ImageSource.FromStream(() => new MemoryStream(png)), ImageSource.FromFile(file) })
		{
			var jpg = await pic.PictureToBuffer(src);
			Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpg.Take(2));
			using (var b = SKBitmap.Decode(jpg))
				Assert.True(b.Width == 40 && b.Height == 20 && b.GetPixel(20, 10).Red > 200);
		}

		var rs = Get<IimageResizer>();
		// Aspect ratio is kept. 2000×1000 into 500×500 scales by 0.25 to 500×250. 300×900 into
		// 100×450 is bound by height, giving 150×450. 100×50 is not enlarged.
		IsPng(rs.ResizeImage(Png(2000, 1000), 500, 500), 500, 250);
		IsPng(rs.ResizeImage(Png(300, 900), 100, 450), 150, 450);	// only the longer side is held to its limit
		IsPng(rs.ResizeImage(Png(100, 50), 500, 500), 100, 50);

		// With no activity registered for the crop action, the result is null.
		Assert.Null(rs.RunCropDialog(file));	// no crop app
		Intent asked = null;
		AndroidHost.AddActivity(CROP, "com.crop", "com.crop.Crop", i =>
		{
			asked = i;
			// The fake crop app writes a 50×80 PNG to the output URI. The result is checked as
			// 500×500, so the cropped image is rescaled to that size.
			File.WriteAllBytes(((Android.Net.Uri)i.GetParcelableExtra("output")).Path, Png(50, 80));
			return (Result.Ok, null);
		});
		try
		{
			IsPng(rs.RunCropDialog(file), 500, 500);
			Assert.Equal("file://" + file, asked.Data.ToString());
			Assert.Equal("com.crop.Crop", asked.Component.ClassName);
			AndroidHost.ClearActivities();
			// A cancelled crop gives null even though the earlier output file is still on disk.
			AndroidHost.AddActivity(CROP, "com.crop", "com.crop.Crop", i => (Result.Canceled, null));
			Assert.Null(rs.RunCropDialog(file));	// the earlier result is not taken
		}
		finally { AndroidHost.ClearActivities(); }
	}

	[Fact]
	public void GzipWaveFileAndCulture()
	{
		var gz = Get<IGzipCompDecomp>();
		short[] s = { 1, -2, 300, short.MinValue, short.MaxValue };
		// Only the first 4 samples are compressed. The output starts with the gzip magic bytes 1F
		// 8B.
		var z = gz.CompressGzip(s, 4);
		Assert.Equal(new byte[] { 0x1F, 0x8B }, z.Take(2));
		Assert.Equal(s.Take(4), gz.DecompressGzip(z));
		var ms = new MemoryStream();
		using (var g = new GZipStream(ms, CompressionMode.Compress, true))
			g.Write(new byte[] { 1, 0, 2, 0, 9 });
		// Five bytes decode as the little-endian shorts 1 and 2.
		Assert.Equal(new short[] { 1, 2 }, gz.DecompressGzip(ms.ToArray()));	// odd byte dropped

		var path = Path.Combine(Directory.CreateDirectory(Host.Root).FullName, "w.wav");
		var header = WaveFile.GetFileHeader(2);
		// Writes the header, then only 2 samples, little-endian: 0x1234 becomes 34 12 and -2
		// becomes FE FF. The third sample, 7, is left out.
		Get<IWaveFile>().WriteWaveFile(path, header, new short[] { 0x1234, -2, 7 }, 2);
		Assert.Equal(header.Concat(new byte[] { 0x34, 0x12, 0xFE, 0xFF }), File.ReadAllBytes(path));

		var was = Java.Util.Locale.Default;
		// Java's ko_KR maps to the .NET culture name ko-KR. The default locale is restored in
		// finally.
		Java.Util.Locale.Default = new Java.Util.Locale("ko_KR");
		try { Assert.Equal("ko-KR", Get<ILocalize>().GetCurrentCultureInfo().Name); }
		finally { Java.Util.Locale.Default = was; }
	}

	[Fact]
	public void LullabyWrittenOncePlayedAndStopped()
	{
		var lul = Get<ILullabyPlay>();
		var field = typeof(Dependencies).GetField("mLullabyPlayer", BindingFlags.NonPublic | BindingFlags.Instance);
		LullabyPlayView.mCurrLultitle = "a";
		// A second call while playing does not rewrite the file: it still holds {1, 2}. The file
		// is named after the current title.
		lul.PlayLullaby(new byte[] { 1, 2 }, 44100);
		lul.PlayLullaby(new byte[] { 3 }, 44100);
		var player = (Android.Media.MediaPlayer)field.GetValue(lul);
		Assert.True(player.IsPlaying);
		Assert.Equal(Path.Combine(Sd, "SMLullaby_a.AAC"), player.DataSource);
		Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(player.DataSource));
		lul.StopLullaby();
		Assert.False(player.IsPlaying);

		// Called with a null buffer. The next title then writes its own file.
		lul.PlayLullaby(null, 0);
		LullabyPlayView.mCurrLultitle = "b";
		lul.PlayLullaby(new byte[] { 3 }, 44100);
		Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(Path.Combine(Sd, "SMLullaby_b.AAC")));
		lul.StopLullaby();
	}

	static Dictionary<string, string> Row(params string[] kv)
	{
		var r = new Dictionary<string, string>();
		// Arguments alternate key and value, so the count must be even.
		for (int i = 0; i < kv.Length; i += 2) r[kv[i]] = kv[i + 1];
		return r;
	}

	[Fact]
	public void AudioInfoThroughPickerAndContentRows()
	{
		var ap = Get<IAudioPicker>();
		string uri = null;
		// The picker activity returns whichever URI Info set just before the call.
		AndroidHost.AddActivity(Intent.ActionGetContent, "com.files", "Pick", i => (Result.Ok, new Intent().SetData(Android.Net.Uri.Parse(uri))));
		const string media = "content://media/external/audio/media", doc = "content://com.android.providers.media.documents/document/audio%3A";
		ContentResolver.AddRow("content://downloads/public_downloads/42", Row("artist", "Ann", "title", "Song", "_data", "/m/s.mp3"));
		ContentResolver.AddRow(media, Row("_id", "8", "title", "No"));
		ContentResolver.AddRow(media, Row("_id", "7", "_display_name", "x.mp3"));
		ContentResolver.AddRow(media + "/9", Row("artist", "Bo", "_data", "/m/9.mp3"));
		string Info(string u)
		{
			uri = u;
			string got = "none";
			// The result arrives through the callback. "none" means the callback never ran.
			ap.GetAudioInfo(r => got = r);
			return got;
		}
		try
		{
			// Results read artist/title/path. A media document with no artist gives "Unknown" and
			// the display name as title. A row with no title gives "No info". A missing row or
			// provider gives empty fields plus the URI. An unknown authority gives null, and a
			// file URI never calls back.
			Assert.Equal("Ann/Song//m/s.mp3", Info("content://com.android.providers.downloads.documents/document/42"));
			Assert.Equal("Unknown/x.mp3/" + doc + "7", Info(doc + "7"));
			Assert.Equal("Bo/No info//m/9.mp3", Info(media + "/9"));
			Assert.Equal("//" + doc + "5", Info(doc + "5"));	// no such row
			Assert.Equal("//" + media + "/10", Info(media + "/10"));	// no provider
			Assert.Null(Info("content://com.example.files/a"));
			Assert.Equal("none", Info("file:///m/a.mp3"));
		}
		finally
		{
			AndroidHost.ClearActivities();
			ContentResolver.ClearRows();
		}
	}

	[Fact]
	public void AudioDecodedEncodedAndUpsampled()
	{
		var ap = Get<IAudioPicker>();
		// 3000 samples whose header is patched to 44100 Hz (offset 24) and 2 channels (byte 22).
		var pcm = Enumerable.Range(0, 3000).Select(i => (short)(i * 7 - 9000)).ToArray();
		var h = WaveFile.GetFileHeader(pcm.Length);
		BitConverter.GetBytes(44100).CopyTo(h, 24);
		h[22] = 2;
		var wav = Path.Combine(Directory.CreateDirectory(Host.Root).FullName, "s.wav");
		Get<IWaveFile>().WriteWaveFile(wav, h, pcm, pcm.Length);
		var d = ap.PickAudioData(wav);
		// The output is 44100 × 4 = 176400 zeros before and after the samples, so n = 355800. Five
		// trailer shorts follow: 1, 44100 - 32768 = 11332, 355800 / 32768 = 10, 355800 % 32768 =
		// 28120, and the channel count.
		int pad = 44100 * 4, n = pcm.Length + 2 * pad;
		Assert.Equal(n + 5, d.Length);
		Assert.Equal(pcm, d.Skip(pad).Take(pcm.Length));
		Assert.True(d.Take(pad).Concat(d.Skip(pad + pcm.Length).Take(pad)).All(v => v == 0));
		Assert.Equal(new short[] { 1, 44100 - 32768, (short)(n / 32768), (short)(n % 32768), 2 }, d.Skip(n));
		// A missing file gives null.
		Assert.Null(ap.PickAudioData(wav + ".none"));

		// 6000 bytes in 4096-byte codec buffers: two frames, each behind its ADTS header (LC, 44100 = index 4, 2 channels)
		var aac = ap.EncodeMP3Buffer(pcm, 44100, pcm.Length, 2);
		Assert.Equal(4103 + 1911, aac.Length);
		Assert.Equal(new byte[] { 0xFF, 0xF1, 0x50, 0x82, 0x00, 0xFF, 0xFC }, aac.Take(7));
		Assert.Equal(new byte[] { 0xFF, 0xF1, 0x50, 0x80, 0xEE, 0xFF, 0xFC }, aac.Skip(4103).Take(7));
		var raw = new byte[6000];
		Buffer.BlockCopy(pcm, 0, raw, 0, 6000);
		// With both headers removed, the frame payloads joined together equal the raw PCM bytes.
		Assert.Equal(raw, aac.Skip(7).Take(4096).Concat(aac.Skip(4110)));
		// A rate of 12345 gives null.
		Assert.Null(ap.EncodeMP3Buffer(pcm, 12345, pcm.Length, 1));

		var dst = new short[4];
		// Two samples fill four outputs: 0, the midpoint 50, 100, and the last value held.
		ap.UpsampeRate(new short[] { 0, 100 }, 2, dst, 16000);
		Assert.Equal(new short[] { 0, 50, 100, 100 }, dst);
	}
}
