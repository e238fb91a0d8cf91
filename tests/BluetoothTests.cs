/*
 * Runs the app's Bluetooth handling against the host's simulated adapter. Two bonded devices are
 * created once, at class load. Tests connect, disconnect, enable and disable the adapter, then
 * check the static flags and dialogs exposed by MainActivity, App, MZBluetooth and CSKMZAudio.
 * Headset and SCO broadcasts reach the receiver that MainActivity keeps in a private static field.
 * All of this state is shared between tests, so each test puts back what it changed before it
 * ends.
 */
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Widget;
using SKeeperMama;
using SKeeperMama.Droid;
using SKeperMamaDM.Modules;
using Xamarin.Forms;
using Xunit;

public class BluetoothTests
{
	static readonly BluetoothAdapter Ad = BluetoothAdapter.DefaultAdapter;
	/// <summary>
	/// Only the device with the stethoscope name is expected to count as the app's device. The
	/// other device checks that a foreign bonded device is ignored.
	/// </summary>
	static readonly BluetoothDevice Sk = Pair("Stethoscope-M1"), Other = Pair("JBL Go");
	static MZBluetooth Bt => MZBluetooth.Inst();

	static BluetoothDevice Pair(string name)
	{
		// The address ends with the name's length, which keeps the two addresses apart:
		// "Stethoscope-M1" gives ":14" and the other name gives ":6".
		var d = new BluetoothDevice(name, "00:11:22:33:44:" + name.Length);
		Ad.AddBondedDevice(d);
		return d;
	}

	/// <summary>
	/// Read through reflection because the field is private and static. It is read fresh each time
	/// because Initialize replaces it (see the destroy test).
	/// </summary>
	static BroadcastReceiver Receiver => (BroadcastReceiver)typeof(MainActivity).GetField("mHeadsetPlugReceiver", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
	static void Send(Intent i) => Android.App.Application.Context.SendBroadcast(i);

	[Fact]
	public void InitBluetoothProxyReachesListener()
	{
		var act = Host.Start();
		Assert.Same(Ad, Bt.mBluetoothAdapter);
		// Set to 1 before disabling. Disabling must start the enable-request activity and keep the
		// flag at 1, and enabling must then move it to 2.
		MainActivity.mnBluetoothPowerOn = 1;
		Ad.Disable();
		Assert.Equal(BluetoothAdapter.ActionRequestEnable, AndroidHost.LastStarted.Action);
		Assert.Equal(1, MainActivity.mnBluetoothPowerOn);
		Ad.Enable();
		Assert.Equal(2, MainActivity.mnBluetoothPowerOn);
		Ad.Connect(Sk);
		// Cleared first so the assert after initBluetooth shows that initBluetooth itself found
		// the stethoscope already connected.
		App.mbBTConnected = false;
		// With audio mode forced, the connection must leave the data link off.
		SettingInfo.mCurrSettings.audiomodeforced = true;
		Bt.initBluetooth(act, true);
		Assert.True(App.mbBTConnected);
		Assert.False(Bt.mbUseDataComm);
		SettingInfo.mCurrSettings.audiomodeforced = false;
		// Put back for later tests before disconnecting, because the disconnect leaves the flags
		// as they are.
		Bt.mbUseDataComm = true;
		Ad.Disconnect(Sk);
		Assert.False(App.mbBTConnected);
		// Closes the dialog raised by the disconnect so the next test starts without it.
		App.HideDialog(5);
		MainActivity.mnBluetoothPowerOn = 0;
	}

	[Fact]
	public void ReceiverTracksHeadsetStethoscopeAndSco()
	{
		Host.Start();
		// A plug with a microphone sets both flags. The unplug intent has no microphone extra,
		// which is why the mic flag is cleared by hand afterwards.
		Send(new Intent(Android.Media.AudioManager.ActionHeadsetPlug).PutExtra("state", 1).PutExtra("microphone", 1));
		Assert.True(MainActivity.mbHeadsetPluged && MainActivity.mbHeadsetMic);
		Send(new Intent(Android.Media.AudioManager.ActionHeadsetPlug).PutExtra("state", 0));
		Assert.False(MainActivity.mbHeadsetPluged);
		MainActivity.mbHeadsetMic = false;

		// A bonded device that is not the stethoscope must not mark anything connected. Its
		// disconnect must not raise the stethoscope-lost dialog.
		Ad.Connect(Other);
		Assert.False(Bt.isMbMozartConnected() || App.mbBTConnected);
		Ad.Disconnect(Other);
		Assert.False(Host.Dialog("The stethoscope was"));

		SettingInfo.mCurrSettings.audiomodeforced = true;
		// 3 is written first so that the -1 checked after connecting shows the connect reset it.
		Bt.mnModeSended = 3;
		// A dialog is open before connecting. After the connect, no dialog titled "Waiting" may
		// remain.
		App.ShowDialog(4);
		Ad.Connect(Sk);
		Assert.True(Bt.isMbMozartConnected() && App.mbBTConnected);
		Assert.False(Bt.mbUseDataComm || Host.Dialog("Waiting"));
		Assert.Equal(-1, Bt.mnModeSended);

		// Primes the recording state as if a recording were running. This makes
		// StopBluetoothRecord's cleanup visible: the flag is cleared, the wave index becomes -1
		// and the BPM label becomes "--".
		CSKMZAudio.mbIsRecording = true;
		CSKMZAudio.mbRecStart = false;
		CSKMZAudio.mWaveIndex = 5;
		MeasureView.mnCurrBPM = 0;
		App.mMeasureView.mLblBPM.Text = "x";
		Bt.StartBluetoothRecord();
		Assert.True(Bt.mbScoConnected);
		Bt.StopBluetoothRecord();
		Assert.False(Bt.mbScoConnected || CSKMZAudio.mbIsRecording);
		Assert.Equal(-1, CSKMZAudio.mWaveIndex);
		Assert.Equal("--", App.mMeasureView.mLblBPM.Text);

		Ad.Disconnect(Sk);
		Assert.False(App.mbBTConnected);
		Assert.True(Host.Dialog("The stethoscope was"));
		App.HideDialog(5);
		SettingInfo.mCurrSettings.audiomodeforced = false;
		Bt.mbUseDataComm = true;
		CSKMZAudio.mbIsRecording = true;
		// With the data link on and audio mode not forced, an SCO state of 0 must leave the
		// recording flag set.
		Send(new Intent(Android.Media.AudioManager.ActionScoAudioStateUpdated).PutExtra(Android.Media.AudioManager.ExtraScoAudioState, 0));
		Assert.True(CSKMZAudio.mbIsRecording);
		CSKMZAudio.mbIsRecording = false;
		CSKMZAudio.mWaveIndex = 0;
	}

	[Fact]
	public void DisconnectStopsDataLinkRecording()
	{
		Host.Start();
		// The current profile is saved and restored at the end. A fresh profile gives the default
		// mode.
		var pf = ProfileInfo.mPfCurr;
		ProfileInfo.mPfCurr = new ProfileInfo();
		Sk.Received.Clear();
		// The simulated stethoscope streams 3 s of 120 bpm beats. Received collects the bytes the
		// app writes to it.
		Sk.SoundFile = Host.Wav("bt.wav", Host.Beats(120, 3));
		Ad.Connect(Sk);
		Assert.True(Bt.mbUseDataComm);
		DependencyService.Get<SKMZ.ISKMZAudio>().StartRecord();
		// Waits up to 200 × 10 ms = 2 s for StartRecord to send 'S' over the socket.
		for (int i = 0; i < 200 && !Sk.Received.Contains((byte)'S'); i++) System.Threading.Thread.Sleep(10);
		Assert.True(Bt.isBTSockConnected());
		Assert.Same(Sk, Bt.GetBTSock().RemoteDevice);
		Ad.Disconnect(Sk);
		Assert.False(CSKMZAudio.mbIsRecording || Bt.isBTSockConnected() || App.mbBTConnected);
		Assert.True(Host.Dialog("The stethoscope was"));
		Assert.Equal(0, CSKMZAudio.mWaveIndex);	// dropped in the countdown: nothing recorded

		Ad.Connect(Sk);	// dropped after the countdown: what was processed stays
		App.mMeasureView.StartMeasure(100);
		// Waits up to 5 s for 20 graph points. At 128 samples per point, this gives the lower
		// bound below: 20 × 128 = 2560 samples kept.
		for (int i = 0; i < 500 && CSKMZAudio.mGraphIndex < 20; i++) System.Threading.Thread.Sleep(10);
		Ad.Disconnect(Sk);
		Assert.InRange(CSKMZAudio.mWaveIndex, 20 * 128, 2000 * 128);
		// A disconnect after the countdown must also end the record loop and close the socket.
		Assert.True(AudioUtils.mbRecordTerminated && !Bt.isBTSockConnected());
		App.HideDialog(5);
		ProfileInfo.mPfCurr = pf;
	}

	[Fact]
	public void ModeCommandGoesToConnectedStethoscope()
	{
		Host.Start();
		var bt = DependencyService.Get<IBluetooth>();
		var pf = ProfileInfo.mPfCurr;
		Sk.Received.Clear();
		// With nothing connected, the mode command must write no bytes.
		ProfileInfo.mPfCurr = new ProfileInfo { mode = ProfileInfo.MODE_FETAL };
		MainActivity.SendModeCmdToMozart();
		Assert.Empty(Sk.Received);
		Ad.Connect(Sk);
		// Connected but with no profile: nothing is sent and mnModeSended goes to -1.
		ProfileInfo.mPfCurr = null;
		bt.SendMozartSetCmd();
		Assert.Empty(Sk.Received);
		Assert.Equal(-1, Bt.mnModeSended);
		ProfileInfo.mPfCurr = new ProfileInfo { mode = ProfileInfo.MODE_FETAL };
		MainActivity.SendModeCmdToMozart();
		// Fetal mode goes out as 'M' followed by '2', and 2 is stored in mnModeSended. Woman mode
		// ends in '1' and the toast reads Bell.
		Assert.Equal(new byte[] { (byte)'M', (byte)'2' }, Sk.Received);
		Assert.Equal(2, Bt.mnModeSended);
		Assert.EndsWith(" Mode : Fetal", Toast.Last.Text);
		ProfileInfo.mPfCurr.mode = ProfileInfo.MODE_WOMAN;
		bt.SendMozartSetCmd();
		Assert.Equal((byte)'1', Sk.Received.Last());
		Assert.EndsWith(" Mode : Bell", Toast.Last.Text);
		Ad.Disconnect(Sk);
		App.HideDialog(5);
		ProfileInfo.mPfCurr = pf;
	}

	[Fact]
	public void GoBluetoothSettingByAdapterAndLanguage()
	{
		Host.Start();
		var bt = DependencyService.Get<IBluetooth>();
		var lz = App.mCurrLZ;
		// With the adapter off, GoBluetoothSetting starts the enable request straight away:
		// exactly one activity, and no alert.
		Ad.Disable();
		int n = AndroidHost.Started.Count;
		bt.GoBluetoothSetting();
		Assert.Equal(n + 1, AndroidHost.Started.Count);
		Assert.Equal(BluetoothAdapter.ActionRequestEnable, AndroidHost.LastStarted.Action);
		Ad.Enable();
		// For Korean and English an alert with localized OK text appears. No activity starts until
		// its positive button is pressed, which opens Bluetooth settings.
		foreach (var (l, text) in new[] { (App.enumLZ.KOR, "확인"), (App.enumLZ.ENG, "OK") })
		{
			App.mCurrLZ = l;
			n = AndroidHost.Started.Count;
			bt.GoBluetoothSetting();
			Assert.Equal(text, AlertDialog.Last.PositiveText);
			Assert.Equal(n, AndroidHost.Started.Count);
			AlertDialog.Last.PressPositive();
			Assert.Equal("android.settings.BLUETOOTH_SETTINGS", AndroidHost.LastStarted.Action);
		}
		// For Japanese no new alert is built, since the last alert is still the English one, and
		// settings start at once.
		var alert = AlertDialog.Last;
		App.mCurrLZ = App.enumLZ.JPN;
		n = AndroidHost.Started.Count;
		bt.GoBluetoothSetting();
		Assert.Same(alert, AlertDialog.Last);
		Assert.Equal(n + 1, AndroidHost.Started.Count);
		Assert.Equal("android.settings.BLUETOOTH_SETTINGS", AndroidHost.LastStarted.Action);
		App.mCurrLZ = lz;
	}

	[Fact]
	public void DestroyClosesAudioAndTurnsOffBluetoothItTurnedOn()
	{
		var act = Host.Start();
		var am = (Android.Media.AudioManager)act.GetSystemService(Context.AudioService);
		var flags = BindingFlags.NonPublic | BindingFlags.Instance;
		// OnDestroy runs on a new instance with the power-on flag at 2 and then at 1. Only 2 turns
		// the adapter off. Both runs clear SCO, unregister the receiver and count one process
		// kill, and neither starts an activity.
		foreach (int st in new[] { 2, 1 })
		{
			var receiver = Receiver;
			int kills = Host.Kills, n = AndroidHost.Started.Count;
			am.BluetoothScoOn = true;
			MainActivity.mnBluetoothPowerOn = st;
			typeof(MainActivity).GetMethod("OnDestroy", flags).Invoke(new MainActivity(), null);
			Assert.Equal(st != 2, Ad.IsEnabled);
			Assert.False(am.BluetoothScoOn || Context.IsRegistered(receiver));
			Assert.Equal(kills + 1, Host.Kills);
			// Re-enabling after destroy must not change the flag.
			Ad.Enable();
			Assert.Equal(st, MainActivity.mnBluetoothPowerOn);
			Assert.Equal(n, AndroidHost.Started.Count);
			// Initialize re-registers a receiver on the host activity; the next round reads it
			// again. After the loop the flag must be 0.
			typeof(MainActivity).GetMethod("Initialize", flags).Invoke(act, null);
		}
		Assert.Equal(0, MainActivity.mnBluetoothPowerOn);
		Assert.True(Context.IsRegistered(Receiver));
	}
}
