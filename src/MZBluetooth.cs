using System;
using System.Linq;
using Android.Bluetooth;
using Android.Content;
using Android.Media;

namespace SKeeperMama.Droid
{
	public interface IBluetoothBaseListener
	{
		void BluetoothServiceConnected(int profile, IBluetoothProfile proxy);
		void BluetoothServiceDisconnected(int profile);
	}

	/// <summary>
	/// Bluetooth manager for the stethoscope, known by its device name. The data link is an RFCOMM socket to it;
	/// without the data link its sound comes over the headset profile's SCO audio.
	/// </summary>
	public class MZBluetooth
	{
		public const string MOZART_NAME_PREFIX = "Stethoscope";
		/// <summary>
		/// Profile number handed to the listener for the headset proxy.
		/// </summary>
		public const int PROFILE_HEADSET = 0;
		private static readonly Java.Util.UUID SPP_UUID = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

		private static MZBluetooth mInst = null;

		public BluetoothAdapter mBluetoothAdapter = null;
		public bool mbUseDataComm = true;
		/// <summary>
		/// Mode last sent to the stethoscope, -1 when none was sent on this connection.
		/// </summary>
		public int mnModeSended = -1;
		public bool mbScoConnected = false;

		private bool mbMozartConnected = false;
		private BluetoothDevice mMozartDevice = null;
		private BluetoothSocket mBTSock = null;
		private IBluetoothProfile mHeadsetProxy = null;
		private AudioManager mAudioManager = null;

		public static MZBluetooth Inst()
		{
			if (mInst == null)
			{
				mInst = new MZBluetooth();
			}
			return mInst;
		}

		private class ProfileListener : Java.Lang.Object, IBluetoothProfileServiceListener
		{
			public void OnServiceConnected(ProfileType profile, IBluetoothProfile proxy)
			{
				Inst().mHeadsetProxy = proxy;
				var dev = proxy.ConnectedDevices.FirstOrDefault(IsMozart);
				if (dev != null)
				{
					Inst().mMozartDevice = dev;
					Inst().mbMozartConnected = true;
					Inst().mbUseDataComm = !SettingInfo.mCurrSettings.audiomodeforced;
				}
				MainActivity.mBTListener.BluetoothServiceConnected(PROFILE_HEADSET, proxy);
			}

			public void OnServiceDisconnected(ProfileType profile)
			{
				Inst().mHeadsetProxy = null;
				Inst().mbMozartConnected = false;
				MainActivity.mBTListener.BluetoothServiceDisconnected(PROFILE_HEADSET);
			}
		}

		/// <summary>
		/// Gets the adapter and the headset profile's proxy, whose callbacks reach MainActivity.mBTListener. With the
		/// adapter off, the listener hears at once that the profile is gone, so the user is asked to turn it on.
		/// </summary>
		public void initBluetooth(Context context, bool bReinit)
		{
			mAudioManager = (AudioManager)context.GetSystemService(Context.AudioService);
			mBluetoothAdapter = BluetoothAdapter.DefaultAdapter;
			if (mBluetoothAdapter == null)
			{
				return;
			}
			if (bReinit && mHeadsetProxy != null)
			{
				mBluetoothAdapter.CloseProfileProxy(ProfileType.Headset, mHeadsetProxy);
			}
			mBluetoothAdapter.GetProfileProxy(context, new ProfileListener(), ProfileType.Headset);
			if (!mBluetoothAdapter.IsEnabled)
			{
				MainActivity.mBTListener.BluetoothServiceDisconnected(PROFILE_HEADSET);
			}
		}

		private static bool IsMozart(BluetoothDevice device)
		{
			return device != null && device.Name != null && device.Name.StartsWith(MOZART_NAME_PREFIX);
		}

		private static bool IsMozart(Intent intent)
		{
			return IsMozart(intent.GetParcelableExtra(BluetoothDevice.ExtraDevice) as BluetoothDevice);
		}

		public bool isMbMozartConnected()
		{
			return mbMozartConnected;
		}

		/// <summary>
		/// True when the connected device is the stethoscope.
		/// </summary>
		public bool ActionAclConnected(Intent intent)
		{
			if (!IsMozart(intent))
			{
				return false;
			}
			mMozartDevice = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
			mbMozartConnected = true;
			return true;
		}

		/// <summary>
		/// True when the disconnected device is the stethoscope; its socket is closed.
		/// </summary>
		public bool ActionAclDisconnected(Intent intent)
		{
			if (!IsMozart(intent))
			{
				return false;
			}
			mbMozartConnected = false;
			CloseSocket();
			return true;
		}

		public void ActionScoAudioStateUpdated(Intent intent)
		{
			mbScoConnected = intent.GetIntExtra(AudioManager.ExtraScoAudioState, -1) == 1;
		}

		public BluetoothSocket GetBTSock()
		{
			return mBTSock;
		}

		public bool isBTSockConnected()
		{
			return mBTSock != null && mBTSock.IsConnected;
		}

		private bool OpenSocket()
		{
			if (mMozartDevice == null)
			{
				return false;
			}
			try
			{
				mBTSock = mMozartDevice.CreateRfcommSocketToServiceRecord(SPP_UUID);
				mBTSock.Connect();
				return true;
			}
			catch (Java.IO.IOException e)
			{
				Android.Util.Log.Error(Setting.strDebugTag, "RFCOMM connect: " + e.Message);
				CloseSocket();
				return false;
			}
		}

		private void CloseSocket()
		{
			if (mBTSock != null)
			{
				mBTSock.Close();
				mBTSock = null;
			}
		}

		/// <summary>
		/// Data link: connects the socket to the stethoscope. Audio mode: turns SCO on.
		/// </summary>
		public void StartBluetoothRecord()
		{
			if (mbUseDataComm)
			{
				CloseSocket();
				OpenSocket();
			}
			else if (mAudioManager != null)
			{
				mAudioManager.Mode = Mode.InCommunication;
				mAudioManager.StartBluetoothSco();
				mAudioManager.BluetoothScoOn = true;
			}
		}

		public void StopBluetoothRecord()
		{
			if (mbUseDataComm)
			{
				CloseSocket();
			}
			else if (mAudioManager != null)
			{
				mAudioManager.BluetoothScoOn = false;
				mAudioManager.StopBluetoothSco();
				mAudioManager.Mode = Mode.Normal;
			}
		}

		/// <summary>
		/// Sends 'M' and the mode's digit to the stethoscope, over the open socket or one opened for it. A mode already
		/// sent on this connection is not sent again. True when sent.
		/// </summary>
		public bool SendMozartModeCmd(int nMode)
		{
			if (nMode == mnModeSended)
			{
				return false;
			}
			bool bOpened = false;
			if (!isBTSockConnected())
			{
				if (!OpenSocket())
				{
					return false;
				}
				bOpened = true;
			}
			try
			{
				mBTSock.OutputStream.Write(new byte[] { (byte)'M', (byte)('0' + nMode) }, 0, 2);
				mnModeSended = nMode;
				return true;
			}
			catch (System.IO.IOException)
			{
				return false;
			}
			finally
			{
				if (bOpened)
				{
					CloseSocket();
				}
			}
		}

		public void CloseAudioManager()
		{
			if (mAudioManager != null)
			{
				mAudioManager.BluetoothScoOn = false;
				mAudioManager.Mode = Mode.Normal;
			}
			if (mBluetoothAdapter != null && mHeadsetProxy != null)
			{
				mBluetoothAdapter.CloseProfileProxy(ProfileType.Headset, mHeadsetProxy);
				mHeadsetProxy = null;
			}
		}
	}
}
