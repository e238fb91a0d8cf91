/*
 * Hosts the app's Xamarin.Forms UI in one portrait Android activity and ties it to Bluetooth and
 * wired-headset audio. OnCreate sets up the XLabs resolver, Forms, the window layout and the App
 * instance. Initialize then picks the recording source, starts Bluetooth and registers
 * BluetoothHeadsetReceiver for headset-plug, ACL and SCO broadcasts. BluetoothBaseListener and the
 * receiver change shared static state on MainActivity, such as the power-on flag, the headset
 * flags and mActivity, and pass connection changes to App through UpdateMozartConnected.
 * OnActivityResult signals mWaitCropEvent for picker results and records whether the user turned
 * Bluetooth on, and OnDestroy undoes the registration and ends the process.
 */
using System;
using System.Threading;

using Android.App;

using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Widget;
using Android.Runtime;
using Android.Bluetooth;

using Android.Media;

using Java.Lang;


using Xamarin.Forms;
using XLabs.Ioc;
using XLabs.Platform.Services;

using SKMZGeneral;

using Android.Views;
using Android.Graphics;


namespace SKeeperMama.Droid
{
    [Activity(Label = "Skeeper mama", Icon = "@drawable/icon", Theme = "@style/StartUpAppTheme", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : XLabs.Forms.XFormsApplicationDroid  
    {
        /// <summary>
        /// Set in OnCreate and used by the static helpers, the listener and the receiver to start
        /// activities, run code on the UI thread and show toasts; it holds the most recently
        /// created instance.
        /// </summary>
        public static MainActivity mActivity;

        /// <summary>
        /// Starts unsignaled, and OnActivityResult sets it for both the crop and the audio pick
        /// request codes. Because it is auto-reset, each Set releases one waiting thread and the
        /// handle then returns to unsignaled.
        /// </summary>
        public static System.Threading.EventWaitHandle mWaitCropEvent = new System.Threading.EventWaitHandle(false, EventResetMode.AutoReset);


        /// <summary>
        /// The code uses three values. Initialize sets 0. The value is 1 when the user answered the
        /// enable request but the adapter is still off. It is 2 when the adapter is on after that
        /// request, or when a service connects while the value is 1. Only 2 makes OnDestroy disable
        /// the adapter.
        /// </summary>
        public static int mnBluetoothPowerOn = 0;	//0:off, 1 : on because muse
        /// <summary>
        /// Created and registered in Initialize on the application context, and unregistered in
        /// OnDestroy.
        /// </summary>
        private static BluetoothHeadsetReceiver mHeadsetPlugReceiver;
        public static BluetoothBaseListener mBTListener;


        public static bool mbNeedToSendCmd = false; // 모드 전송

        /// <summary>
        /// Time in milliseconds of the last Back press that showed the exit toast. Starting at 0
        /// puts the first press outside the two-second window.
        /// </summary>
        long mnBackPressTime = 0;
        Toast mBackToast;


        //////////////////////////////////////////////////////////////////////////////////

        #region jack
        public static bool mbHeadsetPluged = false;
        public static bool mbHeadsetMic = false;	//false : streo, true : mono
        #endregion

        /// <summary>
        /// Created in OnCreate and passed to LoadApplication.
        /// </summary>
        public static App mApp;

        //////////////////////////////////////////////////////////////////////////////////
        

        protected override void OnApplyThemeResource(Android.Content.Res.Resources.Theme theme, int resid, bool first)
        {
            // The base call always receives MainTheme in place of resid, whatever style the system
            // asks for.
            base.OnApplyThemeResource(theme, Resource.Style.MainTheme, first);
        }

        protected override void OnCreate(Bundle bundle)
        {

            // Assigned before base.OnCreate so that static code reached during creation can
            // already use mActivity.
            mActivity = this;

            base.OnCreate(bundle);

            // On first launch SetIoc builds the resolver. If a resolver is already set, the
            // registered IXFormsApp is pointed at this new activity instance instead.
            if (!Resolver.IsSet)
            {
                SetIoc();
            }
            else
            {
                var app = Resolver.Resolve<XLabs.Platform.Mvvm.IXFormsApp>() as XLabs.Platform.Mvvm.IXFormsApp<XLabs.Forms.XFormsApplicationDroid>;
                app.AppContext = this;
            }

            Forms.Init(this, bundle);
            Forms.SetTitleBarVisibility(Xamarin.Forms.AndroidTitleBarVisibility.Never);

            App.mnOSVer = (int)Android.OS.Build.VERSION.SdkInt;
            // At SDK level 19 and above the status bar is made translucent and content is padded
            // down by PADDING_TOP. Lower levels get no padding.
            if (App.mnOSVer >= 19)
            {
                Window.SetFlags(WindowManagerFlags.TranslucentStatus, WindowManagerFlags.TranslucentStatus);
                LayoutParam.PADDING_TOP = 70;
            }
            else
            {
                LayoutParam.PADDING_TOP = 0;
            }
            
            mApp = new App();

            App.mbIOS = false;
            Setting.msGraphFileName = mActivity.ExternalCacheDir + "/result.png";
            LoadApplication(mApp);
            // Joins version name and version code with an underscore; for example, name 1.2 and
            // code 5 give "1.2_5".
            App.msVersionString = PackageManager.GetPackageInfo(PackageName, 0).VersionName + "_" + PackageManager.GetPackageInfo(PackageName, 0).VersionCode;

            this.Window.SetSoftInputMode(global::Android.Views.SoftInput.AdjustPan);
        
            // Runs after LoadApplication, because the receiver it registers calls App methods such
            // as HideDialog.
            Initialize();
        }

        
        public void SetIoc()
        {
            // Returns early when a resolver exists, so the container is built at most once per
            // process.
            if (Resolver.IsSet)
                return;

            var container = new SimpleContainer();
            var forms_app = new XLabs.Forms.XFormsAppDroid();
            forms_app.Init(this, true);
            // IDevice resolves through a factory to the current device, and IMediaPicker maps to
            // MediaPicker. IXFormsApp resolves to the single forms_app instance set up above,
            // which OnCreate later resolves again to rebind its AppContext.
            container
                .Register<XLabs.Platform.Device.IDevice>(
                    t => XLabs.Platform.Device.AndroidDevice.CurrentDevice)
                .Register<XLabs.Platform.Services.Media.IMediaPicker, XLabs.Platform.Services.Media.MediaPicker>()
                .Register<XLabs.Platform.Mvvm.IXFormsApp>(forms_app);

            Resolver.SetResolver(container.GetResolver());

        }

        protected override void OnDestroy()
        {
            // Undoes the registration from Initialize, using the same application context the
            // receiver was registered on.
            Android.App.Application.Context.UnregisterReceiver(mHeadsetPlugReceiver);

            MZBluetooth.Inst().CloseAudioManager();

            if (MainActivity.mnBluetoothPowerOn == 2)
            {
                MZBluetooth.Inst().mBluetoothAdapter.Disable();
            }
            
            base.OnDestroy();

            {
                // After base teardown the task moves to the background and the process is killed,
                // so static fields such as mActivity, mApp and the Bluetooth state do not outlive
                // the activity.
                MoveTaskToBack(true);
                Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
            }
        }


        /// <summary>
        /// Back is handled in priority order: close an open menu, then leave the settings page,
        /// then require two presses within 2000 ms to exit.
        /// </summary>
        public override void OnBackPressed()
        {
            ////////////////////////////////////////////////////////////////////////
            if (App.IsMenuShown())
            {
                App.ShowMasterPage(false);   
                return;
            }

            ////////////////////////////////////////////////////////////////////////
            if (Xamarin.Forms.Application.Current.MainPage.GetType() != typeof(IntroView))
            {
                MasterDetailPage main = (MasterDetailPage)Xamarin.Forms.Application.Current.MainPage;
                if (main != null)
                {
                    // From the settings page, Back navigates instead of exiting. It goes to the
                    // profile list when there is no current profile, otherwise to the home screen,
                    // and resets the menu selection to -1.
                    if (main.Detail != null && main.Detail.GetType() == typeof(SettingView))
                    {
                        // if you have profile, move profile view, otherwise move profiles
                        if (ProfileInfo.mPfCurr == null)
                        {
                            App.Go(typeof(ProfileAMView));
                        }
                        else
                        {
                            App.Go(typeof(HomeScreenView));
                        }
                        MenuPage.miCurrSelMenu = -1;
                        return;
                    }
                }
            }
            /////////////////////////////////////////////////////////////////////////
            if (JavaSystem.CurrentTimeMillis() > mnBackPressTime + 2000)
            {
                mnBackPressTime = JavaSystem.CurrentTimeMillis();
                mBackToast = Toast.MakeText(this, "Press 'Back' button again", ToastLength.Short);
                mBackToast.Show();
            }
            else if (JavaSystem.CurrentTimeMillis() <= mnBackPressTime + 2000)
            {
                // Cancels the toast from the first press before finishing so that it does not stay
                // on screen.
                mBackToast.Cancel();
                base.OnBackPressed();
                Finish();
            }

            /////////////////////////////////////////////////////////////////////////
        }

        private void Initialize()
        {
            mbHeadsetPluged = false;
            // Every branch of getModelAudioSource returns VoiceRecognition. The model checks only change
            // settings for the SD49 and SM-N910 prefixes, where audio mode is forced.
            AudioReader.mnAudioSource = getModelAudioSource();

            mnBluetoothPowerOn = 0;
            mBTListener = new BluetoothBaseListener();
            MZBluetooth.Inst().initBluetooth(this, false);

            mHeadsetPlugReceiver = new BluetoothHeadsetReceiver();
            // One receiver covers wired headset plug, Bluetooth ACL connect and disconnect, and
            // SCO audio state, and OnReceive tells them apart by the action string.
            IntentFilter intentFilter = new IntentFilter();
            intentFilter.AddAction(AudioManager.ActionHeadsetPlug);
            intentFilter.AddAction("android.bluetooth.device.action.ACL_CONNECTED");
            intentFilter.AddAction("android.bluetooth.device.action.ACL_DISCONNECTED");
            intentFilter.AddAction("android.media.ACTION_SCO_AUDIO_STATE_UPDATED");
            Android.App.Application.Context.RegisterReceiver(mHeadsetPlugReceiver, intentFilter);

            // The hardware volume keys adjust the music stream while this activity is in front.
            this.VolumeControlStream = Android.Media.Stream.Music;
            AudioUtils.SetInputGainDefault();
            AudioUtils.mbMuteDataMode = false;
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Both picker results release mWaitCropEvent whatever the result code. For the audio
            // pick, mUriSong is null unless the result was Ok, so the waiting side can tell a
            // cancel apart.
            if (requestCode == Dependencies.REQ_CODE_PICK_CROP)
            {   //picture (crop)
                mWaitCropEvent.Set();
            }
            else if (requestCode == Dependencies.REQ_CODE_PICK_AUDIO)
            {
                if (resultCode == Result.Ok)
                    Dependencies.mUriSong = data.Data;
                else
                    Dependencies.mUriSong = null;
                mWaitCropEvent.Set();
            }
            else if (requestCode == 0x100 && resultCode != Result.Canceled)
            {
                // Request code 0x100 is the enable request started in
                // BluetoothServiceDisconnected. If the adapter is now on, state 2 marks Bluetooth
                // as turned on through the app and the system Bluetooth settings screen opens.
                // Otherwise state 1 waits for BluetoothServiceConnected to raise it to 2.
                if (MZBluetooth.Inst().mBluetoothAdapter.IsEnabled)
                {
                    mnBluetoothPowerOn = 2;
                    Android.Util.Log.Debug(Setting.strDebugTag, "oAR, BT turn on by user");

                    Intent settingsIntent = new Intent("android.settings.BLUETOOTH_SETTINGS");
                    mActivity.StartActivity(settingsIntent);
                }
                else
                {
                    mnBluetoothPowerOn = 1;
                }
            }
        }


        public static void UpdateMozartConnected(bool bDelay)
        {
            // Reads the connection state from MZBluetooth at call time and passes it to
            // App.updateBTState.
            App.updateBTState(MZBluetooth.Inst().isMbMozartConnected());
        }

        public static void SendModeCmdToMozart()
        {
            // Nothing is sent without a current profile and a connection. The toast appears only
            // when SendMozartModeCmd reports success, and it is posted to the UI thread.
            if (ProfileInfo.mPfCurr == null)
            {
                return;
            }

            if (MZBluetooth.Inst().isMbMozartConnected())
            {
                if (MZBluetooth.Inst().SendMozartModeCmd(ProfileInfo.mPfCurr.mode))
                {
                    mActivity.RunOnUiThread(delegate
                    {
                        if (ProfileInfo.IsFetalMode())
                            Toast.MakeText(mActivity, "*Skeeper Mode : Fetal", ToastLength.Short).Show();
                        else
                            Toast.MakeText(mActivity, "*Skeeper Mode : Bell", ToastLength.Short).Show();
                    });
                }
            }
        }


        public static AudioSource getModelAudioSource()
        {
            // Upper-casing makes the prefix checks ignore case; for example, "sm-n9100" matches
            // SM-N910.
            string sModel = Android.OS.Build.Model.ToUpper();
            //Model:SHV-E210L  SHV-E210S 54KAT
            //Model.ShV-E310L  SHV-E310S  KLTEKT
            //SHV-E210*, SHV-E330*, SM-N900*
            if (sModel.StartsWith("SD49") || sModel.StartsWith("SM-N910"))
            {
                // Calling this method also changes settings for these prefixes, not only the value
                // it returns.
                SettingInfo.mCurrSettings.audiomodeforced = true;
                Setting.mbDisableAMCheck = true;
                return AudioSource.VoiceRecognition;
            }
            else if (sModel.StartsWith("SHV-E210") || sModel.StartsWith("SHV-E330") || sModel.StartsWith("SM-N900") ||
                Android.OS.Build.Brand.Equals("Xiaomi"))
            {
                return AudioSource.VoiceRecognition;
            }
            else
            {
                return AudioSource.VoiceRecognition;
            }
        }
    }

    /// <summary>
    /// Receives Bluetooth profile connect and disconnect callbacks and turns them into power-state
    /// and connection updates on MainActivity.
    /// </summary>
    public class BluetoothBaseListener : IBluetoothBaseListener
    {
        public BluetoothBaseListener()
        {

        }

        public void BluetoothServiceConnected(int profile, IBluetoothProfile proxy)
        {
            Android.Util.Log.Debug(Setting.strDebugTag, "App 2.0 - BluetoothServiceConnected : " + MZBluetooth.Inst().isMbMozartConnected());

            // A pending state 1 becomes 2 once a profile service connects, which later lets
            // OnDestroy disable the adapter.
            if (MainActivity.mnBluetoothPowerOn == 1)
                MainActivity.mnBluetoothPowerOn = 2;

            MainActivity.UpdateMozartConnected(false);
        }

        public void BluetoothServiceDisconnected(int profile)
        {
            // Losing the headset profile asks the user to enable Bluetooth, and the reply comes
            // back to OnActivityResult under request code 0x100. Other profiles only refresh the
            // connection state.
            if (profile == MZBluetooth.PROFILE_HEADSET)
            {
                {
                    Android.Content.Intent enableIntent = new Android.Content.Intent(BluetoothAdapter.ActionRequestEnable);
                    MainActivity.mActivity.StartActivityForResult(enableIntent, 0x100);
                }
            }

            MainActivity.UpdateMozartConnected(false);
        }
    }


    /// <summary>
    /// Handles the actions registered in Initialize, and every update goes to static state on
    /// MainActivity, MZBluetooth, CSKMZAudio or App.
    /// </summary>
    [BroadcastReceiver]
    public class BluetoothHeadsetReceiver : BroadcastReceiver
    {
        public BluetoothHeadsetReceiver()
        {
        }

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == AudioManager.ActionHeadsetPlug)
            {
                // A state of 0 means unplugged. Any other value counts as plugged, and only then
                // is the microphone extra read.
                int state = intent.Extras.GetInt("state");
                if (state == 0)
                    MainActivity.mbHeadsetPluged = false;
                else
                {
                    MainActivity.mbHeadsetMic = intent.Extras.GetInt("microphone") == 1; //True : monoPhone
                    MainActivity.mbHeadsetPluged = true;
                }

            }
            else if (intent.Action == "android.bluetooth.device.action.ACL_CONNECTED")
            {
                int i = 0;
                // Polls up to 10 times at 100 ms, about one second in total, for the previous
                // serial link to drop. If it is still connected after the tenth check, i ends at
                // 10 and the event is ignored.
                for (; i < 10; i++) // wait until serial socket disconnect
                {
                    if (MZBluetooth.Inst().isMbMozartConnected() == false)
                        break;
                    Java.Lang.Thread.Sleep(100);
                }
                if (i == 10)
                    return;

                // Data communication is used only when the audio mode is not forced. The models
                // that getModelAudioSource forces therefore skip it, and the SCO branch below handles
                // their events.
                MZBluetooth.Inst().mbUseDataComm = !SettingInfo.mCurrSettings.audiomodeforced;
                MZBluetooth.Inst().mnModeSended = -1;
                // The gain reset and connection update happen only when ActionAclConnected returns
                // true. The wait and disconnected dialogs are hidden either way.
                if (MZBluetooth.Inst().ActionAclConnected(intent))
                {
                    AudioUtils.SetInputGainDefault();
                    MainActivity.UpdateMozartConnected(true);
                }

                App.HideDialog(App.DIALOG_WAIT_MOZART);
                App.HideDialog(App.DIALOG_DISCONNECTED);
                Android.Util.Log.Debug(Setting.strDebugTag, "acl connect");
            }
            else if (intent.Action == "android.bluetooth.device.action.ACL_DISCONNECTED")
            {
                // The recording flag is captured before ActionAclDisconnected runs, and that
                // captured value decides whether to stop recording.
                bool bIsRecording = CSKMZAudio.mbIsRecording;
                
                Android.Util.Log.Debug(Setting.strDebugTag, "@@bluetooth disconnect");
                bool bIsSK = MZBluetooth.Inst().ActionAclDisconnected(intent);
                // Only a disconnect that ActionAclDisconnected reports as true stops recording and
                // shows the disconnected dialog. The wait dialog is hidden for every disconnect.
                if (bIsSK)
                {
                    if (bIsRecording)
                    {
                        SKMZAudio.StopRecord();
                    }


                    MainActivity.UpdateMozartConnected(false);
                    App.ShowDialog(App.DIALOG_DISCONNECTED);
                }
                App.HideDialog(App.DIALOG_WAIT_MOZART);
            }
            else if (MZBluetooth.Inst().mbUseDataComm == false)
            {
                // Reached for the SCO action only while mbUseDataComm is false.
                if (intent.Action == "android.media.ACTION_SCO_AUDIO_STATE_UPDATED")
                {
                    MZBluetooth.Inst().ActionScoAudioStateUpdated(intent);

                    // The default of -1 applies when the extra is missing, and it matches neither
                    // branch.
                    int audioState = intent.GetIntExtra("android.media.extra.SCO_AUDIO_STATE", -1);
                    if (audioState == 1)  // EXTRA_SCO_AUDIO_STATE_CONNECTED
                    {
                        Android.Util.Log.Debug(Setting.strDebugTag, "+SCO connect");
                    }
                    else if (audioState == 0) // EXTRA_SCO_AUDIO_STATE_DISCONNECTED
                    {
                        Android.Util.Log.Debug(Setting.strDebugTag, "-SCO disconnect");
                        // When SCO drops during recording, a recording that never started gets
                        // mWaveIndex -1, the recording flag is cleared, and the measure view is
                        // refreshed through OnBPMChange with null arguments.
                        if (CSKMZAudio.mbIsRecording)
                        {
                            if (!CSKMZAudio.mbRecStart)
                                CSKMZAudio.mWaveIndex = -1; //not started, lastcount.. cancel..
                            CSKMZAudio.mbIsRecording = false;
                            App.mMeasureView.OnBPMChange(null, null);
                        }
                    }
                }
            }
        }
    }
}
