// Stand-in for the Android host's activity side (Android.App, Android.Views.Window): the life cycle as the host drives
// it, dialogs, and the other apps that answer started intents. AndroidHost is the device: the example and the tests
// launch MainActivity, press keys and play the other apps through it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.OS;

namespace Android.Views
{
	[Flags]
	public enum WindowManagerFlags { KeepScreenOn = 0x80, TranslucentStatus = 0x4000000 }

	[Flags]
	public enum SoftInput { AdjustPan = 0x20 }

	public class Window : Java.Lang.Object
	{
		private readonly object mLock = new object();
		public WindowManagerFlags Flags { get; private set; }
		public SoftInput SoftInputMode { get; private set; }
		public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) { lock (mLock) Flags = (Flags & ~mask) | (flags & mask); }
		public void AddFlags(WindowManagerFlags flags) { lock (mLock) Flags |= flags; }
		public void ClearFlags(WindowManagerFlags flags) { lock (mLock) Flags &= ~flags; }
		public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
	}
}

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
	}

	public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

	public class Application : Context
	{
		/// <summary>The application context, shared by every activity of the app.</summary>
		public static Context Context { get; } = new Application();
	}

	public class Activity : Context
	{
		public Android.Views.Window Window { get; } = new Android.Views.Window();
		public Android.Content.Res.Resources.Theme Theme { get; } = new Android.Content.Res.Resources.Theme();
		public Android.Media.Stream VolumeControlStream { get; set; }
		public bool IsFinishing { get; private set; }

		protected internal virtual void OnApplyThemeResource(Android.Content.Res.Resources.Theme theme, int resid, bool first) => theme.ApplyStyle(resid, true);
		protected internal virtual void OnCreate(Bundle savedInstanceState) { }
		protected internal virtual void OnDestroy() { }
		protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		public virtual void OnBackPressed() => Finish();
		public virtual void Finish() => IsFinishing = true;
		public bool MoveTaskToBack(bool nonRoot) => true;
		public void RunOnUiThread(Action action) => action();
		public override void StartActivity(Intent intent) => AndroidHost.Start(this, intent, -1);
		public void StartActivityForResult(Intent intent, int requestCode) => AndroidHost.Start(this, intent, requestCode);
	}

	/// <summary>Shows itself on the console and keeps the last one shown, whose button the host can press.</summary>
	public class AlertDialog : Java.Lang.Object
	{
		public static AlertDialog Last { get; private set; }
		public string Title { get; private set; }
		public string Message { get; private set; }
		public string PositiveText { get; private set; }
		public bool Cancelable { get; private set; } = true;
		private EventHandler<DialogClickEventArgs> mPositive;

		public void PressPositive() => mPositive?.Invoke(this, new DialogClickEventArgs(-1));

		public class Builder : Java.Lang.Object
		{
			private readonly AlertDialog mDialog = new AlertDialog();
			public Builder(Context context) { }
			public Builder SetTitle(string title) { mDialog.Title = title; return this; }
			public Builder SetMessage(string message) { mDialog.Message = message; return this; }
			public Builder SetCancelable(bool cancelable) { mDialog.Cancelable = cancelable; return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { mDialog.PositiveText = text; mDialog.mPositive = handler; return this; }
			public AlertDialog Show()
			{
				Last = mDialog;
				Console.WriteLine("[alert] " + mDialog.Title + ": " + mDialog.Message + " [" + mDialog.PositiveText + "]");
				return mDialog;
			}
		}
	}

	public static class AndroidHost
	{
		private class OtherActivity
		{
			public string Action, PackageName, ClassName;
			public Func<Intent, (Result, Intent)> Answer;
		}

		private static readonly List<OtherActivity> mOthers = new List<OtherActivity>();
		private static XDocument mManifest;

		/// <summary>Every intent started, in order.</summary>
		public static readonly List<Intent> Started = new List<Intent>();

		/// <summary>The app's manifest, Properties/AndroidManifest.xml beside the app.</summary>
		public static XDocument Manifest => mManifest ??= XDocument.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml"));

		/// <summary>Registers an activity of another app for an action; its answer, if any, is run on another thread
		/// when an intent with that action is started for a result, and handed back through OnActivityResult.</summary>
		public static void AddActivity(string action, string packageName, string className, Func<Intent, (Result, Intent)> answer)
		{
			lock (mOthers) mOthers.Add(new OtherActivity { Action = action, PackageName = packageName, ClassName = className, Answer = answer });
		}

		public static void ClearActivities() { lock (mOthers) mOthers.Clear(); }

		internal static IEnumerable<(string PackageName, string ClassName)> ActivitiesFor(string action)
		{
			lock (mOthers) return mOthers.Where(o => o.Action == action).Select(o => (o.PackageName, o.ClassName)).ToList();
		}

		public static Intent LastStarted { get { lock (Started) return Started.LastOrDefault(); } }

		internal static void Start(Activity from, Intent intent, int requestCode)
		{
			lock (Started) Started.Add(intent);
			Console.WriteLine("[start] " + intent.Action + (intent.Package != null ? " " + intent.Package : ""));
			OtherActivity other;
			lock (mOthers) other = mOthers.FirstOrDefault(o => o.Action == intent.Action && o.Answer != null);
			if (from == null || requestCode < 0 || other == null)
				return;
			new System.Threading.Thread(() =>
			{
				var (result, data) = other.Answer(intent);
				from.OnActivityResult(requestCode, result, data);
			}) { IsBackground = true }.Start();
		}

		/// <summary>Starts the activity as Android does: the manifest's theme through OnApplyThemeResource, then OnCreate with no saved state.</summary>
		public static T Launch<T>() where T : Activity, new()
		{
			XNamespace a = "http://schemas.android.com/apk/res/android";
			var activity = new T();
			var theme = (string)Manifest.Descendants("activity").Select(e => e.Attribute(a + "theme")).FirstOrDefault(t => t != null)
				?? (string)Manifest.Descendants("application").First().Attribute(a + "theme");
			// The app's files folder, which SpecialFolder.Personal names on Android: under the storage root, created.
			System.Environment.SetEnvironmentVariable("HOME", System.IO.Path.Combine(Android.OS.Environment.Root, "files"));
			System.IO.Directory.CreateDirectory(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.DoNotVerify));
			activity.OnApplyThemeResource(activity.Theme, ResourceId(typeof(T), theme), true);
			activity.OnCreate(null);
			return activity;
		}

		/// <summary>Presses Back; an activity that finishes is then destroyed.</summary>
		public static void PressBack(Activity activity)
		{
			activity.OnBackPressed();
			if (activity.IsFinishing)
				activity.OnDestroy();
		}

		/// <summary>"@style/Name" to its id in the app's Resource class, as aapt numbered it.</summary>
		public static int ResourceId(Type inApp, string reference)
		{
			var parts = reference.TrimStart('@').Split('/');
			var res = inApp.Assembly.GetTypes().First(t => t.Name == "Resource" && t.DeclaringType == null);
			var kind = res.GetNestedType(char.ToUpper(parts[0][0]) + parts[0].Substring(1));
			return (int)kind.GetField(parts[1]).GetValue(null);
		}
	}
}
