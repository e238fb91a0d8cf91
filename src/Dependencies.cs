/*
 * Android implementations of the shared app's platform services, registered through the
 * Xamarin.Forms Dependency attribute so that one Dependencies instance serves database access,
 * image handling, gzip packing of 16-bit sample arrays, WAV writing, locale lookup, Bluetooth
 * prompts, lullaby playback and audio picking. Database backup and restore copy the file whose
 * path GetConnection last stored in the static mDbPath, so GetConnection has to run before either
 * of them. The crop and audio pickers start an activity on MainActivity.mActivity and then block
 * on MainActivity.mWaitCropEvent. GetAudioInfo reads the chosen item from the static mUriSong once
 * that wait returns. Audio moves through MediaCodec in both directions: PickAudioData decodes a
 * file into a padded short array with a five-value trailer. EncodeMP3Buffer encodes short samples
 * into AAC frames, each prefixed by an ADTS header that addADTStoPacket fills from the rate index
 * and channel count EncodeMP3Buffer stores just before encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Stream = System.IO.Stream;
using System.Threading.Tasks;

using Android.Bluetooth;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Provider;

using SKeeperMama;
using SKeeperMama.Droid;
using SKeperMamaDM.Modules;

using SQLite.Net.Platform.XamarinAndroid;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using XLabs.Ioc;


[assembly: Dependency(typeof(Dependencies))]

namespace SKeeperMama.Droid
{
    /// <summary>
    /// The gzip, wave-file, Bluetooth, lullaby and audio-picker members are implemented explicitly,
    /// so they can be reached only through a reference typed as that interface, not through a
    /// Dependencies variable.
    /// </summary>
    public class Dependencies : ISQLite, IPicture, IGzipCompDecomp, IWaveFile, ILocalize, IimageResizer, IBluetooth, ILullabyPlay, IAudioPicker
    {
        /// <summary>
        /// Preserve keeps the parameterless constructor from being stripped by the Xamarin linker,
        /// because the instance is created by reflection through the Dependency attribute rather
        /// than by a direct call.
        /// </summary>
        [Android.Runtime.Preserve]
        public Dependencies()
        {
        }

        #region DB
        /// <summary>
        /// Shared by every instance; it holds the main database path from the most recent
        /// GetConnection call and is not set anywhere else.
        /// </summary>
        static string mDbPath;

        /// <summary>
        /// Builds the path of SKeeperMama.db in the app's Personal folder, records it in mDbPath
        /// for backup and restore, and returns a new connection object on every call, which the
        /// caller then owns.
        /// </summary>
        public SQLite.Net.SQLiteConnection GetConnection()
        {
            var sqliteFilename = "SKeeperMama.db";
            string documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
            var path = System.IO.Path.Combine(documentsPath, sqliteFilename);
            System.Console.WriteLine(path); // Just for debugging

            // Create the connection
            var conn = new SQLite.Net.SQLiteConnection(new SQLitePlatformAndroid(), path, true);

            // Return the database connection 
            mDbPath = path;

            return conn;
        }

        /// <summary>
        /// Same pattern as GetConnection but for the separate SKeeperMAI.db file; it leaves mDbPath
        /// alone, so backup and restore never cover this database.
        /// </summary>
        public SQLite.Net.SQLiteConnection GetMAIConnection()
        {
            var sqliteFilename = "SKeeperMAI.db";
            string documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
            var path = System.IO.Path.Combine(documentsPath, sqliteFilename);
            // Create the connection
            var conn = new SQLite.Net.SQLiteConnection(new SQLitePlatformAndroid(), path, true);
            return conn;
        }
        /// <summary>
        /// Copies the live database byte for byte to the external storage root under a timestamped
        /// name of the form SKeeperMama_yyyyMMdd_HHmmss.db, so each backup is a new file rather
        /// than an overwrite of the previous one.
        /// </summary>
        public void BackupDatabase()
        {
            try
            {
                String format = "_yyyyMMdd_HHmmss";
                // A newly constructed DateTimeFormatInfo is culture-independent, so the digits in
                // the file name do not depend on the device's culture settings.
                System.Globalization.DateTimeFormatInfo fmt = new System.Globalization.DateTimeFormatInfo();
                DateTime date = DateTime.Now;
                String strCurTime = date.ToString(format, fmt);
                string szBackupname = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath + "/SKeeperMama" + strCurTime + ".db";
                using Stream sIn = new FileStream(mDbPath, FileMode.Open);
                using Stream sOut = new FileStream(szBackupname, FileMode.Create);

                // Copies in 4 KB chunks; Read returns 0 only at end of file, so the final partial
                // chunk is written with its real length.
                byte[] buffer = new byte[4096];
                int length;
                while ((length = sIn.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sOut.Write(buffer, 0, length);
                }
                Android.Widget.Toast.MakeText(MainActivity.mActivity, "Backup OK", Android.Widget.ToastLength.Short).Show();
            }
            catch (IOException ex)
            {
                // Only IOException is handled, and the toast is the only signal of failure;
                // nothing is returned to the caller.
                Android.Widget.Toast.MakeText(MainActivity.mActivity, "Backup failed", Android.Widget.ToastLength.Short).Show();
            }
        }

        /// <summary>
        /// Overwrites the live database with SKeeperMama.db from the external storage root, which
        /// is the fixed name without the timestamp that BackupDatabase adds. The destination is
        /// opened with FileMode.Create, which truncates it, but only after the source has opened,
        /// so a missing source leaves the current database untouched.
        /// </summary>
        public void RestoreDatabase()
        {
            try
            {
                string szRestorefile = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath + "/SKeeperMama.db";
                using Stream sIn = new FileStream(szRestorefile, FileMode.Open);
                if (null == sIn)
                {
                    Android.Widget.Toast.MakeText(MainActivity.mActivity, "No database file to restore", Android.Widget.ToastLength.Short).Show();
                    return;
                }
                using Stream sOut = new FileStream(mDbPath, FileMode.Create);

                byte[] buffer = new byte[4096];
                int length = 0;
                while ((length = sIn.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sOut.Write(buffer, 0, length);
                }
                Android.Widget.Toast.MakeText(MainActivity.mActivity, "Restore OK, Restart app", Android.Widget.ToastLength.Short).Show();
            }
            catch (FileNotFoundException ex)
            {
                // A missing restore file throws when the source is opened, before the destination
                // is touched, so the current database stays as it was.
                Android.Widget.Toast.MakeText(MainActivity.mActivity, "No database file to restore", Android.Widget.ToastLength.Short).Show();
            }
        }
        #endregion

        #region IPicture
        /// <summary>
        /// Resolves the ImageSource to an Android Bitmap through the stream-based handler, then
        /// encodes it as JPEG at quality 100 into memory and returns the bytes.
        /// </summary>
        public async Task<byte[]> PictureToBuffer(ImageSource imgSrc)
        {
            var cs = new StreamImagesourceHandler();
            var bm = await cs.LoadImageAsync(imgSrc, MainActivity.mActivity);
            MemoryStream msBytes = new MemoryStream();
            bm.Compress(Bitmap.CompressFormat.Jpeg, 100, msBytes);
            return msBytes.ToArray();
        }
        #endregion
        #region IGzipComp

        /// <summary>
        /// Reinterprets the first nLengthAsShort samples as raw bytes, two per short in the
        /// platform's byte order, and gzips them. Example: 1000 samples give 2000 bytes of input to
        /// the compressor.
        /// </summary>
        byte[] IGzipCompDecomp.CompressGzip(short[] srcRaw, int nLengthAsShort)
        {
            byte[] bSrc = new byte[nLengthAsShort * 2];
            System.Buffer.BlockCopy(srcRaw, 0, bSrc, 0, nLengthAsShort * 2);
            using (MemoryStream mso = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives the GZipStream's disposal.
                // Disposing the GZipStream is what writes the last compressed block and the gzip
                // trailer, so ToArray has to come after this using block.
                using (GZipStream gzs = new GZipStream(mso, CompressionMode.Compress, true))
                {
                    gzs.Write(bSrc, 0, bSrc.Length);
                }
                return mso.ToArray();
            }
        }

        /// <summary>
        /// Inverse of CompressGzip: inflates the whole stream in 4 KB reads, then packs the bytes
        /// back into shorts two at a time. An odd final byte is dropped by the division by 2.
        /// </summary>
        short[] IGzipCompDecomp.DecompressGzip(byte[] srcZip)
        {
            using (GZipStream gzs = new GZipStream(new MemoryStream(srcZip), CompressionMode.Decompress))
            {
                byte[] buffer = new byte[4096];

                using (MemoryStream mso = new MemoryStream())
                {
                    int lenRead = 0;
                    do
                    {
                        // Read returns 0 only once the compressed stream is exhausted, which ends
                        // the do-while loop.
                        lenRead = gzs.Read(buffer, 0, 4096);
                        if (lenRead > 0)
                        {
                            mso.Write(buffer, 0, lenRead);
                        }
                    }
                    while (lenRead > 0);

                    short[] src = new short[mso.ToArray().Length / 2];
                    System.Buffer.BlockCopy(mso.ToArray(), 0, src, 0, src.Length * 2);
                    return src;
                }
            }
        }
        #endregion

        #region IWaveFile;
        /// <summary>
        /// Writes the header bytes unchanged, then the first len samples little-endian, low byte
        /// first. Example: the sample 0x1234 is written as 0x34 then 0x12. The header's contents
        /// and size fields are supplied entirely by the caller.
        /// </summary>
        void IWaveFile.WriteWaveFile(string filepath, byte[] header, short[] data, int len)
        {
            FileStream fs = new FileStream(filepath, FileMode.Create);
            fs.Write(header, 0, header.Length);
            for (int i = 0; i < len; ++i)
            {
                fs.WriteByte((byte)(data[i]));
                fs.WriteByte((byte)(data[i] >> 8));
            }
            fs.Dispose();
        }
        #endregion

        #region ILocalize for other language
        /// <summary>
        /// Java locales print as language_COUNTRY while .NET expects language-COUNTRY, so en_US
        /// becomes en-US.
        /// </summary>
        public System.Globalization.CultureInfo GetCurrentCultureInfo()
        {
            var androidLocale = Java.Util.Locale.Default;
            var netLanguage = androidLocale.ToString().Replace("_", "-");
                                        // format for .net 
            return new System.Globalization.CultureInfo(netLanguage);
        }
        #endregion

        #region Image
        /// <summary>
        /// Request codes for the crop activity and the audio-pick activity started below.
        /// </summary>
        public const int REQ_CODE_PICK_CROP = 1281;
        public const int REQ_CODE_PICK_AUDIO = 1282;

        /// <summary>
        /// Sends the image at sOrgPath to the first activity that handles the camera crop action,
        /// waits for it, and returns its output scaled to 500 by 500 pixels as PNG bytes. Returns
        /// null when no activity handles the action or when no non-empty output file appears.
        /// </summary>
        public byte[] RunCropDialog(string sOrgPath)
        {
            global::Android.Net.Uri androidUri = global::Android.Net.Uri.FromFile(new Java.IO.File(sOrgPath));
            Intent intent = new Intent("com.android.camera.action.CROP");

            intent.SetDataAndType(androidUri, "image/*");
            // QueryIntentActivities lists the installed activities that accept this action and
            // type; an empty list means there is nothing to launch.
            IList<global::Android.Content.PM.ResolveInfo> list = MainActivity.mActivity.PackageManager.QueryIntentActivities(intent, 0);
            int size = list.Count;
            if (size > 0)
            {
                global::Java.IO.File tempImageFile = GetTempImageFile();
                // Deleting any earlier output first means the existence and length check after the
                // wait succeeds only for a file written by this crop.
                if (tempImageFile.Exists())
                {
                    tempImageFile.Delete();
                }
                intent.SetData(androidUri);
                // Extras read by the crop activity: a 1:1 aspect ratio and the file it should
                // write its result to.
                intent.PutExtra("aspectX", 500);
                intent.PutExtra("aspectY", 500);
                intent.PutExtra("output", global::Android.Net.Uri.FromFile(tempImageFile));
                Intent i = new Intent(intent);
                global::Android.Content.PM.ResolveInfo res = list[0];

                // Targeting the first match explicitly starts that activity directly, even when
                // several crop activities are installed.
                i.SetComponent(new global::Android.Content.ComponentName(res.ActivityInfo.PackageName, res.ActivityInfo.Name));
                MainActivity.mActivity.StartActivityForResult(i, REQ_CODE_PICK_CROP);
                // Blocks the calling thread until MainActivity.mWaitCropEvent is signalled; the
                // code below assumes the crop activity has finished by then.
                MainActivity.mWaitCropEvent.WaitOne();

                if (tempImageFile.Exists() && tempImageFile.Length() > 0)
                {
                    global::Android.Graphics.BitmapFactory.Options options = new global::Android.Graphics.BitmapFactory.Options
                    {
                        InPurgeable = true
                    };
                    Bitmap bitm = BitmapFactory.DecodeFile(tempImageFile.Path);
                    // Always scaled to exactly 500 by 500 with filtering, whatever size the crop
                    // produced.
                    Bitmap bitm_resized = Bitmap.CreateScaledBitmap(bitm, 500, 500, true);

                    using (MemoryStream stream = new MemoryStream())
                    {
                        bitm_resized.Compress(Bitmap.CompressFormat.Png, 100, stream);
                        byte[] bResized = stream.ToArray();
                        // The bitmaps are recycled and disposed before returning, so their native
                        // pixel memory is released right away.
                        options.Dispose();
                        bitm.Recycle();
                        bitm.Dispose();
                        bitm_resized.Recycle();
                        bitm_resized.Dispose();
                        return bResized;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scales the image so its longer side fits the matching limit, keeps the aspect ratio, and
        /// returns PNG bytes. Only the longer side is compared: a portrait image is checked against
        /// maxHeight only, and a landscape or square one against maxWidth only. An image already
        /// within its limit keeps scale 1, so nothing is enlarged.
        /// </summary>
        public byte[] ResizeImage(byte[] imageData, double maxWidth, double maxHeight)
        {
            float scale = 1.0f;
            // Load the bitmap
            global::Android.Graphics.BitmapFactory.Options options = new global::Android.Graphics.BitmapFactory.Options
            {
                InPurgeable = true
            };
            Bitmap bitmSrc = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length, options);

            // Example: 800 wide by 1000 high with maxHeight 600 gives scale 0.6 and an 480 by 600
            // result; 2000 wide by 1000 high with maxWidth 500 gives scale 0.25 and a 500 by 250
            // result.
            if (bitmSrc.Height > bitmSrc.Width)
            {
                if (bitmSrc.Height > maxHeight)
                {
                    scale = (float)(maxHeight / bitmSrc.Height);
                }
            }
            else
            {
                if (bitmSrc.Width > maxWidth)
                {
                    scale = (float)(maxWidth / bitmSrc.Width);
                }
            }
            // The int casts below truncate, so a computed 333.7 becomes 333.
            float newWidth = bitmSrc.Width * scale;
            float newHeight = bitmSrc.Height * scale;
            Bitmap bitm_resized = Bitmap.CreateScaledBitmap(bitmSrc, (int)newWidth, (int)newHeight, true);
            using (MemoryStream writeStream = new MemoryStream())
            {
                bitm_resized.Compress(Bitmap.CompressFormat.Png, 100, writeStream);
                byte[] bResized = writeStream.ToArray();
                options.Dispose();
                bitmSrc.Recycle();
                bitmSrc.Dispose();
                bitm_resized.Recycle();
                bitm_resized.Dispose();
                return bResized;
            }
        }

        /// <summary>
        /// Names the crop output file tempimage.png inside an app-named temp folder on external
        /// storage and creates the folder if it is missing; the file itself is only named here, not
        /// created.
        /// </summary>
        Java.IO.File GetTempImageFile()
        {
            Java.IO.File directoryFile =
                new global::Java.IO.File(
                    global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath + "/Android/data/" + MainActivity.mActivity.PackageName + "/temp/");  // context being the Activity pointer
            if (!directoryFile.Exists())
            {
                directoryFile.Mkdirs();
            }

            global::Java.IO.File photoFile = new global::Java.IO.File(directoryFile, "tempimage.png");
            return photoFile;
        }
        #endregion
        #region IBluetooth
        /// <summary>
        /// Delegates straight to MainActivity without touching any state in this class.
        /// </summary>
        void IBluetooth.SendMozartSetCmd()
        {
            MainActivity.SendModeCmdToMozart();
        }

        /// <summary>
        /// Has three outcomes. With the adapter off, it asks the system to enable Bluetooth
        /// (request code 256). With the adapter on and the language Korean or English, it shows a
        /// dialog whose only button opens the Bluetooth settings screen. For any other language, it
        /// opens that screen directly.
        /// </summary>
        void IBluetooth.GoBluetoothSetting()
        {
            if (!MZBluetooth.Inst().mBluetoothAdapter.IsEnabled)
            {
                Intent enableBtIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
                MainActivity.mActivity.StartActivityForResult(enableBtIntent, 256);
            }
            else if (App.mCurrLZ == App.enumLZ.KOR || App.mCurrLZ == App.enumLZ.ENG)
            {
                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(MainActivity.mActivity);

                alert.SetTitle("Skeepr Mama");
                // Non-cancelable, so back or an outside tap cannot dismiss the dialog; the
                // positive button is the only way out of it.
                alert.SetCancelable(false);
                string szButton;
                if (App.mCurrLZ == App.enumLZ.ENG)
                {
                    szButton = "OK";
                    alert.SetMessage("SKeeper is not connected. This will move to Bluetooth Setting.");
                }
                else
                {
                    szButton = "확인";
                    alert.SetMessage("SKeeper가 연결되어 있지 않습니다. 블루투스 세팅 화면으로 이동합니다.");
                }
                alert.SetPositiveButton(szButton, (e, a) =>
                {
                    var intent = new Intent("android.settings.BLUETOOTH_SETTINGS");
                    MainActivity.mActivity.StartActivity(intent);
                });
                alert.Show();
            }
            else
            {
                var intent = new Intent("android.settings.BLUETOOTH_SETTINGS");
                MainActivity.mActivity.StartActivity(intent);
            }
        }
        #endregion
        #region ILullabyPlay
        /// <summary>
        /// Static and written only once: while it is non-null, PrepareLullabyFile returns early,
        /// and later PlayLullaby calls play this same file whatever data they pass, until
        /// PlayLullaby(null) clears it.
        /// </summary>
        private static Java.IO.File msLulFile = null;
        private void PrepareLullabyFile(byte[] bWaveData)
        {
            if (msLulFile != null)
            {
                return;
            }
            // The file name uses the lullaby title current when the file is first created, and the
            // file sits in the external storage root.
            msLulFile = new Java.IO.File(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath + "/SMLullaby_" + LullabyPlayView.mCurrLultitle + ".AAC");
            msLulFile.DeleteOnExit();
            Java.IO.FileOutputStream fos = new Java.IO.FileOutputStream(msLulFile);
            fos.Write(bWaveData);
            fos.Close();
            fos.Dispose();
        }

        private MediaPlayer mLullabyPlayer = null;
        /// <summary>
        /// Null data acts as a reset: it drops the cached file reference so the next call writes
        /// fresh data, and nothing is played. Otherwise it creates a new player, makes sure the
        /// file exists, and calls Prepare synchronously before Start, so the call returns only once
        /// playback has begun.
        /// </summary>
        void ILullabyPlay.PlayLullaby(byte[] bWaveData, int nSampleRate)
        {
            if (bWaveData == null)
            {
                if (msLulFile != null)
                {
                    // Dispose releases only the Java wrapper object; the file on disk is not
                    // deleted here.
                    msLulFile.Dispose();
                    msLulFile = null;
                }
                return;
            }
            mLullabyPlayer = new MediaPlayer();
            PrepareLullabyFile(bWaveData);
            try
            {
                mLullabyPlayer.SetDataSource(msLulFile.AbsolutePath);
            }
            catch (Java.IO.IOException ex)
            {
                // When the data source cannot be set, the new player is released and the field is
                // cleared, so StopLullaby finds nothing to stop.
                mLullabyPlayer.Release();
                mLullabyPlayer = null;
                return;
            }
            mLullabyPlayer.Prepare();
            mLullabyPlayer.Start();
        }
        private Java.IO.FileInputStream mFIS;
        /// <summary>
        /// Stops and disposes the current player if there is one; with no player stored, the call
        /// does nothing.
        /// </summary>
        void ILullabyPlay.StopLullaby()
        {
            if (mLullabyPlayer != null)
            {
                mLullabyPlayer.Stop();
                mLullabyPlayer.Dispose();
                mLullabyPlayer = null;
                if (mFIS != null)
                {
                    mFIS.Close();
                    mFIS.Dispose();
                    mFIS = null;
                }
            }
        }
        /// <summary>
        /// Used both as the encoder's AAC profile setting and, minus one, as the two-bit profile
        /// field of each ADTS header.
        /// </summary>
        private const int AAC_PROFILE = 2;   // AAC LC
        /// <summary>
        /// The rate index into maiSampleFreqAAC and the channel count written into each ADTS
        /// header. EncodeMP3Buffer overwrites both before encoding; the defaults 4 and 2 mean 44100
        /// Hz stereo.
        /// </summary>
        private int mAACFreqIndex = 4;
        private int mAACChannel = 2;
        /// <summary>
        /// Fills a 7-byte ADTS header at the start of packet. packetLen is the whole frame length
        /// including these 7 bytes, split as its top 2 bits (&gt;&gt; 11), middle 8 bits ((&amp;
        /// 0x7FF) &gt;&gt; 3) and low 3 bits (&amp; 7). Example: profile 2, index 4, 2 channels and
        /// length 300 give FF F1 50 80 25 9F FC.
        /// </summary>
        private void addADTStoPacket(byte[] packet, int packetLen)
        {
            int profile = AAC_PROFILE;
            int freqIdx = mAACFreqIndex;
            int chanCfg = mAACChannel;

            packet[0] = (byte)0xFF;
            packet[1] = (byte)0xF1;
            packet[2] = (byte)(((profile - 1) << 6) + (freqIdx << 2) + (chanCfg >> 2));
            packet[3] = (byte)(((chanCfg & 3) << 6) + (packetLen >> 11));
            packet[4] = (byte)((packetLen & 0x7FF) >> 3);
            packet[5] = (byte)(((packetLen & 7) << 5) + 0x1F);
            packet[6] = (byte)0xFC;
        }
        #endregion
        #region IAudioPicker

        /// <summary>
        /// Static slot for the item chosen in the audio picker; GetAudioInfo reads it right after
        /// its wait returns, so it has to hold that pick by then.
        /// </summary>
        public static Android.Net.Uri mUriSong = null;
        /// <summary>
        /// Decodes the first audio track of a file into 16-bit PCM and returns it padded and
        /// followed by a five-value trailer. Returns null when the path is null, the file does not
        /// exist, no data source can be set, or there is no audio track.
        /// </summary>
        short[] IAudioPicker.PickAudioData(string sSongPath)
        {
            if (sSongPath == null)
            {
                return null;
            }
            var audioFile = new Java.IO.File(sSongPath);
            if (!audioFile.Exists())
            {
                audioFile.Dispose();
                return null;
            }
            int iSampleRateOut = 0;
            int iChannelsOut = 2;
            var extractor = new MediaExtractor();
            MediaCodec decoder = null;
            bool bRet = true;
            try
            {
                extractor.SetDataSource(sSongPath);
            }
            catch (global::Java.IO.IOException ex)
            {
                bRet = false;
            }
            // The Uri fallback is reached only for paths that exist as files but that
            // SetDataSource rejected, because a missing file has already returned null above.
            if (!bRet)
            {
                try
                {
                    Android.Net.Uri uri = Android.Net.Uri.Parse(sSongPath);
                    extractor.SetDataSource(MainActivity.mActivity, uri, null);
                }
                catch (global::Java.IO.IOException ex)
                {
                    return null;
                }
            }
            // Takes the first track whose MIME type starts with audio/ and reads its sample rate
            // and channel count for the trailer.
            for (int i = 0; i < extractor.TrackCount; ++i)
            {
                var format = extractor.GetTrackFormat(i);
                var mime = format.GetString(MediaFormat.KeyMime);
                if (mime.StartsWith("audio/"))
                {
                    extractor.SelectTrack(i);
                    iSampleRateOut = format.GetInteger(MediaFormat.KeySampleRate);
                    iChannelsOut = format.GetInteger(MediaFormat.KeyChannelCount);
                    decoder = MediaCodec.CreateDecoderByType(mime);
                    decoder.Configure(format, null, null, 0);
                    break;
                }
            }
            if (decoder == null)
            {
                extractor.Release();
                return null;
            }
            decoder.Start();
            Java.Nio.ByteBuffer[] inputBuffers = decoder.GetInputBuffers();
            Java.Nio.ByteBuffer[] outputBuffers = decoder.GetOutputBuffers();
            var info = new global::Android.Media.MediaCodec.BufferInfo();
            short[] shortData = null;
            // Scratch copy for output buffers; it grows to the largest output size seen, starting
            // at 5000 bytes.
            byte[] bTemp = new byte[5000];
            using (MemoryStream msMusicData = new MemoryStream())
            {
                // Each pass feeds one compressed sample and then polls output with a zero timeout;
                // once the extractor has no more samples, end of stream is queued and the loop
                // waits for the frames still in the decoder, up to the one that ends the stream.
                bool bInputDone = false;
                while (true)
                {
                    // DequeueInputBuffer(-1) waits indefinitely for a free input buffer; once end
                    // of stream has been queued, no more input is requested.
                    int inputBufIndex = bInputDone ? -1 : decoder.DequeueInputBuffer(-1);
                    if (inputBufIndex >= 0)
                    {
                        var buffer = inputBuffers[inputBufIndex];
                        var sampleSize = extractor.ReadSampleData(buffer, 0);
                        // A negative sample size means the extractor has no more data, so an empty
                        // buffer flagged end of stream is queued instead.
                        if (sampleSize < 0)
                        {
                            decoder.QueueInputBuffer(inputBufIndex, 0, 0, 0, MediaCodecBufferFlags.EndOfStream);
                            bInputDone = true;
                        }
                        else
                        {
                            decoder.QueueInputBuffer(inputBufIndex, 0, sampleSize, 0, 0);
                            extractor.Advance();
                        }
                    }
                    else if (!bInputDone)
                    {
                        break;
                    }
                    // The timeout is in microseconds: zero while input is still being fed, then 10
                    // ms per poll once input is done.
                    int decoderStatus = decoder.DequeueOutputBuffer(info, bInputDone ? 10000 : 0);
                    if (info.Size > bTemp.Length)
                    {
                        Array.Resize<byte>(ref bTemp, info.Size);
                    }
                    // Negative statuses, such as no buffer being ready yet or a format or buffer
                    // change, are skipped and the loop polls again.
                    if (decoderStatus >= 0)
                    {
                        var buffer = outputBuffers[decoderStatus];
                        buffer.Get(bTemp, 0, info.Size);
                        buffer.Clear();
                        msMusicData.Write(bTemp, 0, info.Size);
                        decoder.ReleaseOutputBuffer(decoderStatus, false);
                        if ((info.Flags & MediaCodecBufferFlags.EndOfStream) != 0)
                        {
                            break;
                        }
                    }
                }
                decoder.Stop();
                decoder.Release();
                decoder = null;

                extractor.Release();
                extractor = null;
                System.GC.Collect();

                // Layout: sr*4 zero shorts, the decoded PCM, sr*4 more zero shorts, then the
                // sample rate and sample count, each split as value / 32768 and value % 32768, and
                // finally the channel count. The sample count includes both padding runs. Example:
                // sr 44100 and 1000 PCM bytes give nLengthPCM 706600, nPCMSample 353300 and a
                // 353305-short array, with the trailer 1, 11332, 10, 25620, channels.
                int nLengthPCM = msMusicData.ToArray().Length;
                nLengthPCM = nLengthPCM + iSampleRateOut * 2 * 8;
                int nPCMSample = nLengthPCM / 2;
                shortData = new short[(nLengthPCM + 10) / 2];

                // The destination offset is in bytes, so iSampleRateOut * 8 bytes skips
                // iSampleRateOut * 4 shorts of leading silence.
                System.Buffer.BlockCopy(msMusicData.ToArray(), 0, shortData, iSampleRateOut * 8, msMusicData.ToArray().Length);
                nLengthPCM = nLengthPCM / 2;
                // Splitting by 32768 keeps each stored part within a non-negative short, for
                // values below 32768 * 32768.
                shortData[nLengthPCM] = (short)(iSampleRateOut / 32768);
                shortData[nLengthPCM + 1] = (short)(iSampleRateOut % 32768);
                shortData[nLengthPCM + 2] = (short)(nPCMSample / 32768);
                shortData[nLengthPCM + 3] = (short)(nPCMSample % 32768);
                shortData[nLengthPCM + 4] = (short)iChannelsOut;
            }
            return shortData;
        }

        private bool IsExternalStorageDocument(Android.Net.Uri uri)
        {
            // Calling Equals on the literal returns false for a null authority instead of
            // throwing.
            return "com.android.externalstorage.documents".Equals(uri.Authority);
        }

        /**
        * @param uri The Uri to check.
        * @return Whether the Uri authority is DownloadsProvider.
        */
        private bool IsDownloadsDocument(Android.Net.Uri uri)
        {
            return "com.android.providers.downloads.documents".Equals(uri.Authority);
        }

        /**
        * @param uri The Uri to check.
        * @return Whether the Uri authority is MediaProvider.
        */
        private bool IsMediaDocument(Android.Net.Uri uri)
        {
            return "com.android.providers.media.documents".Equals(uri.Authority);
        }

        /**
        * @param uri The Uri to check.
        * @return Whether the Uri authority is Google Photos.
        */
        private bool IsGooglePhotosUri(Android.Net.Uri uri)
        {
            return "com.google.android.apps.photos.content".Equals(uri.Authority);
        }

        /// <summary>
        /// Opens the system's audio chooser and blocks on the shared wait event. It then resolves
        /// the chosen content URI to a cursor and passes a slash-joined description to pfCompleted.
        /// Nothing is invoked when mUriSong is null or its scheme is not content.
        /// </summary>
        void IAudioPicker.GetAudioInfo(Action<string> pfCompleted)
        {
            if (pfCompleted == null)
            {
                return;
            }
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType("audio/*");
            MainActivity.mActivity.StartActivityForResult(intent, REQ_CODE_PICK_AUDIO);
            MainActivity.mWaitCropEvent.WaitOne();
            if (mUriSong != null && mUriSong.Scheme.Equals("content"))
            {
                global::Android.Database.ICursor cursor;
                // DocumentsContract exists from API level 19. A document URI from it is mapped to
                // a provider URI before querying, and any other URI is queried as it is.
                if (App.mnOSVer >= 19)
                {
                    bool bDoc = DocumentsContract.IsDocumentUri(MainActivity.mActivity, mUriSong);
                    if (!bDoc)
                    {
                        // A non-document URI is queried only when its authority contains media;
                        // any other provider yields a null callback.
                        if (!mUriSong.Authority.Contains("media"))
                        {
                            pfCompleted.Invoke(null);
                            return;
                        }
                        cursor = MainActivity.mActivity.ContentResolver.Query(mUriSong, null, null, null, null);
                    }
                    else
                    {
                        var docId = DocumentsContract.GetDocumentId(mUriSong);
                        Android.Net.Uri realUri = null;
                        if (IsDownloadsDocument(mUriSong))
                        {
                            // Download document ids are numeric row ids appended to the public
                            // downloads URI; a non-numeric id makes long.Parse throw.
                            realUri = ContentUris.WithAppendedId(Android.Net.Uri.Parse("content://downloads/public_downloads"), long.Parse(docId));
                            cursor = MainActivity.mActivity.ContentResolver.Query(realUri, null, null, null, null);
                        }
                        else
                        {
                            // Other document ids have the form type:id; the type selects the
                            // MediaStore table and the id is matched against the _id column.
                            String[] split = docId.Split(':');
                            var type = split[0];
                            if ("image".Equals(type))
                            {
                                realUri = MediaStore.Images.Media.ExternalContentUri;
                            }
                            else if ("video".Equals(type))
                            {
                                realUri = MediaStore.Video.Media.ExternalContentUri;
                            }
                            else if ("audio".Equals(type))
                            {
                                realUri = MediaStore.Audio.Media.ExternalContentUri;
                            }
                            else if ("primary".Equals(type))
                            {
                                realUri = mUriSong;
                            }
                            string selection = "_id=?";
                            string[] selectionArgs = new string[] {
                                split[1]
                            };
                            cursor = MainActivity.mActivity.ContentResolver.Query(realUri, null, selection, selectionArgs, null);
                        }
                    }
                }
                else
                {
                    cursor = MainActivity.mActivity.ContentResolver.Query(mUriSong, null, null, null, null);
                }
                if (cursor == null)
                {
                    // With no cursor, the raw URI is passed with two leading slashes, so the first
                    // two slash-separated fields of the result are empty.
                    pfCompleted.Invoke("//" + mUriSong.ToString());
                    return;
                }
                // The result has the form artist/name/path, each part falling back as below.
                // Example: a row with no artist column, title Song and _data /music/a.mp3 gives
                // Unknown/Song//music/a.mp3.
                if (cursor.MoveToFirst())
                {
                    String szInfo;
                    int idx = cursor.GetColumnIndex("artist");
                    if (idx >= 0)
                    {
                        szInfo = cursor.GetString(idx);
                    }
                    else
                    {
                        szInfo = "Unknown";
                    }
                    idx = cursor.GetColumnIndex("title");
                    if (idx >= 0)
                    {
                        szInfo = szInfo + "/" + cursor.GetString(idx);
                    }
                    else
                    {
                        idx = cursor.GetColumnIndex("_display_name");
                        if (idx >= 0)
                        {
                            szInfo = szInfo + "/" + cursor.GetString(idx);
                        }
                        else
                        {
                            szInfo = szInfo + "/No info";
                        }
                    }
                    idx = cursor.GetColumnIndex("_data");
                    if (idx >= 0)
                    {
                        szInfo = szInfo + "/" + cursor.GetString(idx);
                    }
                    else
                    {
                        szInfo = szInfo + "/" + mUriSong.ToString();
                    }
                    // The cursor is closed in both branches before the callback runs.
                    cursor.Close();
                    pfCompleted.Invoke(szInfo);
                }
                else
                {
                    cursor.Close();
                    pfCompleted.Invoke("//" + mUriSong.ToString());
                }
            }
        }

        /// <summary>
        /// Encodes the first nSamples shorts of sWave with the AAC-LC encoder and returns its
        /// frames concatenated, each carrying a 7-byte ADTS header. Returns null when nSampleRate
        /// is not in maiSampleFreqAAC. The bit rate is 65536 above 8000 Hz and 32768 otherwise.
        /// </summary>
        byte[] IAudioPicker.EncodeMP3Buffer(short[] sWave, int nSampleRate, int nSamples, int nChannel )
        {
            var encoder = MediaCodec.CreateEncoderByType("audio/mp4a-latm");
            var outFormat = new MediaFormat();
            outFormat.SetString(MediaFormat.KeyMime, "audio/mp4a-latm");
            outFormat.SetInteger(MediaFormat.KeyChannelCount, nChannel);
            outFormat.SetInteger(MediaFormat.KeySampleRate, nSampleRate);
            if(nSampleRate > 8000)
            {
                outFormat.SetInteger(MediaFormat.KeyBitRate, 64 * 1024);
            }
            else
            {
                outFormat.SetInteger(MediaFormat.KeyBitRate, 32 * 1024);
            }
            outFormat.SetInteger(MediaFormat.KeyAacProfile, AAC_PROFILE);
            encoder.Configure(outFormat, null, null, MediaCodecConfigFlags.Encode);
            var info = new MediaCodec.BufferInfo();


            int i;
            
            // The position found here is the ADTS sampling-frequency index: 44100 stops at 4 and
            // 8000 at 11. The encoder is released before returning null, since it was already
            // created above.
            for (i = 0; i < maiSampleFreqAAC.Length; ++i)
            {
                if (nSampleRate == maiSampleFreqAAC[i])
                {
                    break;
                }
            }
            if (i == maiSampleFreqAAC.Length)
            {
                encoder.Release();
                return null;
            }
            // Stored in fields because addADTStoPacket reads them rather than taking parameters,
            // so they have to be set before any output frame is wrapped.
            mAACFreqIndex = i;
            mAACChannel = nChannel;
            // indexRead and lenInByte count bytes, which is also the unit Buffer.BlockCopy uses
            // for offsets into the short array. Example: 10000 samples make 20000 bytes, which go
            // into 8192-byte input buffers as 8192, 8192 and 3616, with the last flagged end of
            // stream.
            int lenInByte = nSamples * 2;
            int indexRead = 0;
            // Empty input starts with output already marked done, so the loop exits at once and an
            // empty array is returned.
            bool bOutputDone = lenInByte <= 0;
            byte[] bRet = null;
            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Start();
                var encInputBuffer = encoder.GetInputBuffers();
                var encOutBuffer = encoder.GetOutputBuffers();

                while (true)
                {
                    int rest = lenInByte - indexRead;
                    if (rest <= 0 && bOutputDone)
                    {
                        break;
                    }
                    byte[] bSrc = new byte[8192];
                    int encInIndex = rest > 0 ? encoder.DequeueInputBuffer(-1) : -1;
                    if (encInIndex >= 0)
                    {
                        var inBuf = encInputBuffer[encInIndex];
                        inBuf.Clear();
                        int sizeToCopy = inBuf.Capacity();
                        if (sizeToCopy > rest)
                        {
                            sizeToCopy = rest;
                        }
                        Buffer.BlockCopy(sWave, indexRead, bSrc, 0, sizeToCopy);
                        inBuf.Put(bSrc, 0, sizeToCopy);
                        indexRead += sizeToCopy;
                        // The last chunk carries EndOfStream so the encoder can flush its
                        // remaining frames; the output loop polls with a zero timeout and drains
                        // whatever is ready after each input, and once all input is in, it waits
                        // for the flushed frames up to the one that ends the stream.
                        encoder.QueueInputBuffer(encInIndex, 0, sizeToCopy,
                            0, (indexRead < lenInByte) ? 0 : MediaCodecBufferFlags.EndOfStream);
                    }
                    // Before all input is queued, output is polled without waiting; afterwards
                    // each poll waits up to 10 ms. The inner loop drains every buffer that is
                    // ready.
                    int encOutIndex = encoder.DequeueOutputBuffer(info, rest > 0 ? 0 : 10000);
                    while (encOutIndex >= 0)
                    {
                        bOutputDone = (info.Flags & MediaCodecBufferFlags.EndOfStream) != 0;
                        var buf = encOutBuffer[encOutIndex];

                        buf.Position(info.Offset);
                        buf.Limit(info.Offset + info.Size);
                        int adtsLen;
                        // Codec-config buffers carry encoder setup data rather than audio. They
                        // get no header and are not written, while each audio frame with data gets
                        // a header sized for that frame.
                        if ((info.Flags & MediaCodecBufferFlags.CodecConfig) == 0)
                        {
                            adtsLen = 7;
                        }
                        else
                        {
                            adtsLen = 0;
                        }
                        byte[] bTemp = new byte[info.Size + adtsLen];
                        if (adtsLen > 0)
                        {
                            // The length passed includes the 7 header bytes, because the ADTS
                            // frame length field counts the whole frame.
                            addADTStoPacket(bTemp, info.Size + adtsLen);
                        }
                        buf.Get(bTemp, adtsLen, info.Size);
                        buf.Clear();
                        if (adtsLen > 0 && info.Size > 0)
                        {
                            ms.Write(bTemp, 0, bTemp.Length);
                        }
                        encoder.ReleaseOutputBuffer(encOutIndex, false);
                        encOutIndex = encoder.DequeueOutputBuffer(info, rest > 0 ? 0 : 10000);
                    }
                }
                encoder.Stop();
                encoder.Release();
                encoder = null;
                bRet = new byte[ms.ToArray().Length];
                Buffer.BlockCopy(ms.ToArray(), 0, bRet, 0, bRet.Length);
            }
            return bRet;
        }

        /// <summary>
        /// ADTS sampling-frequency table in index order; a rate missing from this list makes
        /// EncodeMP3Buffer return null.
        /// </summary>
        private static readonly int[] maiSampleFreqAAC = new int[]{
          96000, 88200, 64000, 48000, 44100, 32000,
          24000, 22050, 16000, 12000, 11025, 8000, 7350};

        /// <summary>
        /// Forwards its arguments unchanged to Samplerate.Upsample8KTo; the destination array sDst
        /// is supplied by the caller, since nothing is returned.
        /// </summary>
        void IAudioPicker.UpsampeRate(short[] sSrc, int nSrcSample, short[] sDst, int nTargetSR)
        {
            Samplerate.Upsample8KTo(sSrc, nSrcSample, sDst, nTargetSR);
        }
        #endregion
    }
}
