/*
 * Declares the contracts between the shared pages and the platform code. The shared side gets
 * implementations such as ISKMZAudio through DependencyService and hears back through
 * IRecordCallback and IPlayCallback, which MeasureView implements.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SKMZ
{
	/// <summary>
	/// The audio back end as the shared pages call it: AudioUtils on Android.
	/// </summary>
	public interface ISKMZAudio
	{
		/// <summary>
		/// MeasureView passes itself as both callbacks when it is built, before any StartRecord.
		/// </summary>
		void InitAudio(IRecordCallback cbRecord, IPlayCallback cbPlay);
		/// <summary>
		/// MeasureView takes 0 as started and returns any other value to its caller unchanged.
		/// </summary>
		int StartRecord();
		void StopRecord();
		bool StartPlay();
		bool PauseAudio();
		void ResumeAudio();
		void StopPlay();
		void SetRawBuffer(short[] buf, int nMode, bool bPlay);
		int GetHBValues(int nKind, int nParam);
		float SetCompLevel();
		bool GetUSBDataComm();
	}

	/// <summary>
	/// onCommand: 1 start acknowledged, 2 end acknowledged, 3 retry, 4 no stethoscope.
	/// </summary>
	public interface IRecordCallback
	{
		/// <summary>
		/// On 4, MeasureView shows the waiting dialog and stops the recording; it shows every
		/// command on its state label.
		/// </summary>
		void onCommand(int nCmd, int nParam);
		void onRMSLevel(float fLevel);
		/// <summary>
		/// MeasureView keeps nBPM as the current BPM and shows it, or -- when it is 0 or less.
		/// </summary>
		void onData(int nGraphIndex, int nHB, int nBPM);
		void onStop();
		void onReadError(int nError);
	}

	public interface IPlayCallback
	{
		/// <summary>
		/// MeasureView resets its play position to 0 here.
		/// </summary>
		void onAudioStop();
		void onUpdatePos(int nPos);
	}
}

namespace SKeperMamaDM.Modules
{
	public interface ISQLite
	{
		SQLite.Net.SQLiteConnection GetConnection();
		SQLite.Net.SQLiteConnection GetMAIConnection();
		void BackupDatabase();
		void RestoreDatabase();
	}

	public interface IPicture
	{
		Task<byte[]> PictureToBuffer(ImageSource imgSrc);
	}

	public interface IGzipCompDecomp
	{
		byte[] CompressGzip(short[] srcRaw, int nLengthAsShort);
		short[] DecompressGzip(byte[] srcZip);
	}

	public interface IWaveFile
	{
		void WriteWaveFile(string filepath, byte[] header, short[] data, int len);
	}

	public interface ILocalize
	{
		System.Globalization.CultureInfo GetCurrentCultureInfo();
	}

	public interface IimageResizer
	{
		byte[] ResizeImage(byte[] imageData, double maxWidth, double maxHeight);
		byte[] RunCropDialog(string sOrgPath);
	}

	public interface IBluetooth
	{
		void SendMozartSetCmd();
		void GoBluetoothSetting();
	}

	public interface ILullabyPlay
	{
		void PlayLullaby(byte[] bWaveData, int nSampleRate);
		void StopLullaby();
	}
}

namespace SKeeperMama
{
	public interface IAudioPicker
	{
		void GetAudioInfo(Action<string> pfCompleted);
		short[] PickAudioData(string sSongPath);
		byte[] EncodeMP3Buffer(short[] sWave, int nSampleRate, int nSamples, int nChannel);
		void UpsampeRate(short[] sSrc, int nSrcSample, short[] sDst, int nTargetSR);
	}

	/// <summary>
	/// E-mail and SMS complete with 0; the app shares complete only when they fail: 2 when the app is missing, 3 when
	/// the upload fails.
	/// </summary>
	public interface IShareSNS
	{
		void SendEmail(Action<int> pfCompleted);
		void SendSMS(Action<int> pfCompleted);
		void SendFacebook(Action<int> pfCompleted);
		void SendKakao(Action<int> pfCompleted);
		void SendWechat(Action<int> pfCompleted);
		void SendTweeter(Action<int> pfCompleted);
		void SendLine(Action<int> pfCompleted);
		void SendInstagram(Action<int> pfCompleted);
	}
}
