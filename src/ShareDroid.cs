/*
 * Carries out the IShareSNS sharing actions on Android. Email attaches a temporary wav file. SMS
 * sends the share text. Every app-specific target goes through RunIntentByPackage.
 * RunIntentByPackage checks that the package is installed, then uploads the sound and an HTML page
 * over FTP on a worker thread while the caller blocks. After that it sends the resulting http link
 * either as text or drawn into an image. Its return codes are 0 for launched, 2 for not installed
 * or any thrown exception, and 3 for a failed upload.
 */
using System;
using Android.Content;
using Android.Graphics;
using System.Threading;
using System.Net.FtpClient;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;

using Java.IO;
using Java.Util;
using Java.Lang;
using Android.Net;
using Android.OS;

[assembly: Xamarin.Forms.Dependency(typeof(SKeeperMama.Droid.ShareDroid))]

namespace SKeeperMama.Droid
{
	public class ShareDroid : IShareSNS
	{
		/// <summary>
		/// This wait handle is static and auto-reset, so it is shared by every instance, and each
		/// Set releases one wait.
		/// </summary>
		private static EventWaitHandle mFTPWait = new EventWaitHandle(false, EventResetMode.AutoReset);

		public ShareDroid()
		{
		}

		void IShareSNS.SendEmail(Action<int> pfCompleted)
		{
			string sTitle = Util.GetShareTitle();
			var fileUris = new ArrayList();
			long time = JavaSystem.CurrentTimeMillis();
			string sFileHeader = "Heart_" + time;
			AudioUtils.setData(null, ProfileInfo.mPfCurr.mode, false);
			var sWaveFile = sFileHeader + ".wav";
			var wavFile = SaveTempWave(MainActivity.mActivity, CSKMZAudio.mConvertedBuffer, CSKMZAudio.mWaveIndex, sWaveFile);
			fileUris.Add(Android.Net.Uri.FromFile(wavFile));

			Intent intent = new Intent(Intent.ActionSendMultiple);
			intent.SetType("text/plain");
			intent.PutExtra(Intent.ExtraSubject, sTitle);
			intent.PutExtra(Intent.ExtraText, Util.GetShareText(0));
			// ActionSendMultiple expects a list of file Uris in ExtraStream.
			intent.PutExtra(Intent.ExtraStream, fileUris);

			// The callback reports 0 as soon as the chooser is launched, not when the mail is
			// sent.
			MainActivity.mActivity.StartActivity(Intent.CreateChooser(intent, "Email - Skeeper"));

			if (pfCompleted != null)
			{
				pfCompleted(0);
			}
		}

		void IShareSNS.SendSMS(Action<int> pfCompleted)
		{
			string share_message = Util.GetShareText(0);

			Intent sendIntent = new Intent(Intent.ActionSend);
			// The message is put in both the sms_body extra and ExtraText, so SMS apps and general
			// text receivers both get it.
			sendIntent.PutExtra("sms_body", share_message);
			sendIntent.PutExtra(Intent.ExtraText, share_message);

			sendIntent.SetType("text/plain");
			MainActivity.mActivity.StartActivity(sendIntent);

			if (pfCompleted != null)
			{
				pfCompleted(0);
			}
		}

		void IShareSNS.SendFacebook(Action<int> pfCompleted)
		{
			var nRet = RunIntentByPackage("com.facebook.katana", 5);
			// The callback runs only for a non-zero result, which means a launch that succeeds
			// reports nothing.
			if (nRet > 0)
			{
				if (pfCompleted != null)
				{
					pfCompleted(nRet);
				}
			}
		}

		void IShareSNS.SendKakao(Action<int> pfCompleted)
		{
			var nRet = RunIntentByPackage("com.kakao.talk", 0);
			if (nRet > 0)
			{
				if (pfCompleted != null)
				{
					pfCompleted(nRet);
				}
			}
		}
		void IShareSNS.SendWechat(Action<int> pfCompleted)
		{
			var nRet = RunIntentByPackage("com.tencent.mm", 0);
			if (nRet > 0)
			{
				if (pfCompleted != null)
				{
					pfCompleted(nRet);
				}
			}
		}
		void IShareSNS.SendTweeter(Action<int> pfCompleted)
		{
			var nRet = RunIntentByPackage("com.twitter.android", 0);
			if (nRet > 0)
			{
				if (pfCompleted != null)
				{
					pfCompleted(nRet);
				}
			}
		}
		void IShareSNS.SendLine(Action<int> pfCompleted)
		{
			var nRet = RunIntentByPackage("jp.naver.line.android", 4);
			// If the first package returns 2, the second package is tried, and only that second
			// result is reported.
			if (nRet == 2)
			{
				nRet = RunIntentByPackage("com.linecorp.linelite", 4);
				if (nRet > 0)
				{
					if (pfCompleted != null)
					{
						pfCompleted(nRet);
					}
				}
			}
			else if (nRet > 0)
			{
				if (pfCompleted != null)
				{
					pfCompleted(nRet);
				}
			}
		}
		void IShareSNS.SendInstagram(Action<int> pfCompleted)
		{
			var nRet = RunIntentByPackage("com.instagram.android", 5);

			if (nRet > 0)
			{
				if (pfCompleted != null)
				{
					pfCompleted(nRet);
				}
			}
		}

		/// <summary>
		/// With nOption 5 the message is drawn into a PNG and sent as an image. With 0 the intent
		/// also gets GrantReadUriPermission. Any other value sends plain text.
		/// </summary>
		private int RunIntentByPackage(string sPackage, int nOption)
		{
			try
			{
				// The launch intent serves only as an installed check. A new ActionSend intent
				// aimed at the package replaces it.
				var sendIntent = MainActivity.mActivity.PackageManager.GetLaunchIntentForPackage(sPackage);
				if (sendIntent == null)
				{
					return 2;	//not installed
				}
				sendIntent.Dispose();
				sendIntent = new Intent(Intent.ActionSend);
				sendIntent = sendIntent.SetPackage(sPackage);

				var sShare = UploadFileWithFTP();
				if (sShare == null)
				{
					return 3;	//not uploaded
				}
				string share_message = Util.GetShareText(1);

				// With a lullaby buffer or in adult mode, the link is appended on its own line.
				// Otherwise it replaces the <!Z#> token in the text.
				if (ShareView.msLullabyBuf != null || ProfileInfo.IsAdultMode())
				{
					share_message = share_message + sShare + "\n";
				}
				else
				{
					share_message = share_message.Replace("<!Z#>", sShare);
				}

				if (nOption == 5)
				{
					var bitmap = Bitmap.CreateBitmap(1200, 640, Bitmap.Config.Rgb565);
					Canvas canvas = new Canvas(bitmap);
					Paint paint = new Paint();
					paint.TextSize = 50;
					paint.Color = Color.Black;
					canvas.DrawColor(Color.White);
					var sShareLines = share_message.Split('\n');
					int nYPos = 100;
					for (var iLine = 0; iLine < sShareLines.Length - 4; iLine++)
					{
						canvas.DrawText(sShareLines[iLine], 20, nYPos, paint);
						nYPos += 70;
					}

					ClipboardManager clipboard = (ClipboardManager)MainActivity.mActivity.GetSystemService(Android.Content.Context.ClipboardService);
					// The second-to-last line is copied to the clipboard.
					ClipData clip = ClipData.NewPlainText(string.Empty, sShareLines[sShareLines.Length - 2]);
					clipboard.PrimaryClip = clip;

					try
					{
						// Write errors are ignored, and the intent still points at this file.
						using (FileStream fs = new FileStream(Setting.msGraphFileName, FileMode.Create))
						{
							if (fs != null)
							{
								bitmap.Compress(Bitmap.CompressFormat.Png, 100, fs);
								fs.Close();
							}
						}
					}
					catch (System.Exception ex)
					{
					}
					canvas.Dispose();
					bitmap.Dispose();
					clip.Dispose();
					clipboard.Dispose();

					sendIntent.SetType("image/*");
					sendIntent.PutExtra(Intent.ExtraStream, Android.Net.Uri.FromFile(new Java.IO.File(Setting.msGraphFileName)));
				}
				else
				{
					sendIntent.SetType("text/plain");
					sendIntent.PutExtra(Intent.ExtraText, share_message);
				}

				if (nOption == 0)
				{
					sendIntent.AddFlags(Android.Content.ActivityFlags.GrantReadUriPermission);
				}

				MainActivity.mActivity.StartActivity(sendIntent);
			}
			catch (System.Exception ex)
			{
				return 2;	//not installed
			}
			return 0;
		}

		/// <summary>
		/// Blocks the caller until the worker thread signals. Returns the http link to the uploaded
		/// HTML page, or null when offline or when encoding or the upload throws.
		/// </summary>
		private string UploadFileWithFTP()
		{
			// When there is no network, null is returned without starting a thread.
			if (!NetworkInterface.GetIsNetworkAvailable())
			{
				return null;
			}
			// Reset clears any leftover signal so that WaitOne waits for this upload.
			mFTPWait.Reset();
			string sHTMLFileName = null;
			new Java.Lang.Thread(new Java.Lang.Runnable(() =>
			{
				// Everything up to the upload can throw too; any failure gives null and still releases the caller.
				try
				{
					byte[] buf;
					if (ShareView.msLullabyBuf == null)
					{
						buf = Xamarin.Forms.DependencyService.Get<IAudioPicker>().EncodeMP3Buffer(CSKMZAudio.mConvertedBuffer, 8000, CSKMZAudio.mWaveIndex, 1);
					}
					else
					{
						buf = ShareView.msLullabyBuf;
					}

					Util.SetFileTimeTick();
					var sFilePath = Util.GetShareSoundLink(0);
					sHTMLFileName = Util.GetShareSoundLink(1);
					var sHTMLText = Util.GetHTMLText();

					// Disposed when the upload ends, whether it succeeds or throws.
					using var ftp = new FtpClient();
					ftp.Credentials = new NetworkCredential(Setting.msFTPUser, Setting.msFTPPassword);
					ftp.Host = Setting.msFTPHost;
					ftp.ConnectTimeout = 5000;

					byte[] bufHTML = Encoding.UTF8.GetBytes(sHTMLText);
					// The HTML page is uploaded first and the sound file second, both under
					// hbsounds/.
					using (Stream fileStream = ftp.OpenWrite("hbsounds/" + sHTMLFileName))
					{
						fileStream.Write(bufHTML, 0, bufHTML.Length);
						fileStream.Close();
					}
					using (Stream fileStream = ftp.OpenWrite("hbsounds/" + sFilePath))
					{
						fileStream.Write(buf, 0, buf.Length);
						fileStream.Close();
					}
					// Only after both writes succeed does the name become the full link, built
					// with the second argument set to true.
					sHTMLFileName = Util.GetShareSoundLink(1, true);
				}
				catch (System.Exception)
				{
					sHTMLFileName = null;
				}
				// Set runs after the try/catch, so the caller is released on success and on
				// failure alike.
				mFTPWait.Set();

			})).Start();

			// Blocks the calling thread until the worker signals.
			mFTPWait.WaitOne();

			if (sHTMLFileName == null)
			{
				return null;
			}
			// The ftp scheme is rewritten to http.
			return sHTMLFileName.Replace("ftp://", "http://");
		}

		public static Java.IO.File getTempWaveFile(Android.Content.Context context, string filename)
		{
			return new Java.IO.File(context.ExternalCacheDir, filename);
		}

		public static Java.IO.File SaveTempWave(Android.Content.Context context, short[] buffer, int len, string filename)
		{
			// The file is written to the app's external cache directory and marked for deletion on
			// exit.
			var file = getTempWaveFile(context, filename);
			WaveFile.SaveToFile(buffer, len, file.AbsolutePath);
			file.DeleteOnExit();

			return file;
		}

		public static void SaveImage(Bitmap bitmap, Java.IO.File file)
		{
		}

		public static Java.IO.File SaveTempImage(Android.Content.Context context, Bitmap bitmap)
		{
			var file = new Java.IO.File(context.ExternalCacheDir, "result.png");
			SaveImage(bitmap, file);
			file.DeleteOnExit();

			return file;
		}
	}

	public class Samplerate
	{
		/// <summary>
		/// These are entry points in the native library Samplerate.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Samplerate", EntryPoint = "SRTest")]
		public static extern void SRTest();

		[System.Runtime.InteropServices.DllImport("Samplerate", EntryPoint = "Upsample8KTo")]
		public static extern void Upsample8KTo(short[] sSrc, int nSrcSamples, short[] sDst, int nSampleRate);
	}
}
