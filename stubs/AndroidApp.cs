// Stand-in for the Android host as Mono.Android binds it (Android.OS, Android.Content, Android.Widget, Android.Util,
// Android.Net, Android.Provider, Android.Database, Android.Runtime): intents, receivers and broadcasts, packages read
// from the manifest, content rows, storage folders, toasts, the process. The activities and the device's part
// (AndroidHost) are in AndroidHost.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.All)]
	public class PreserveAttribute : Attribute { }
}

namespace Android.Util
{
	public static class Log
	{
		public static bool Enabled = System.Environment.GetEnvironmentVariable("ANDROID_LOG") != null;
		public static int Debug(string tag, string msg) => Write("D", tag, msg);
		public static int Error(string tag, string msg) => Write("E", tag, msg);
		private static int Write(string level, string tag, string msg)
		{
			if (Enabled) Console.Error.WriteLine(level + "/" + tag + ": " + msg);
			// Always returns 0 and prints only when ANDROID_LOG is set, where Android's Log writes
			// to logcat and returns the number of bytes written.
			return 0;
		}
	}
}

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> mValues = new Dictionary<string, object>();
		public int GetInt(string key) => mValues.TryGetValue(key, out var v) && v is int n ? n : 0;
		public string GetString(string key) => mValues.TryGetValue(key, out var v) ? v as string : null;
		public object Get(string key) => mValues.TryGetValue(key, out var v) ? v : null;
	}

	public enum BuildVersionCodes { Kitkat = 19, M = 23 }

	public static class Build
	{
		public static string Model = "Stand-in";
		public static string Brand = "generic";
		public static class VERSION
		{
			/// <summary>
			/// Fixed at API 23 unless the host changes it, where a real device reports its own
			/// level; Model and Brand are fixed the same way.
			/// </summary>
			public static BuildVersionCodes SdkInt = BuildVersionCodes.M;
		}
	}

	public static class Environment
	{
		/// <summary>The device's storage root; the host can point it elsewhere.</summary>
		public static string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "android-standin");
		public static Java.IO.File ExternalStorageDirectory
		{
			get { var d = new Java.IO.File(System.IO.Path.Combine(Root, "sdcard")); d.Mkdirs(); return d; }
		}
	}

	public static class Process
	{
		/// <summary>What ending the process does; the host may replace it (a test keeps its own process).</summary>
		public static Action<int> Kill = pid => System.Environment.Exit(0);
		public static int MyPid() => System.Environment.ProcessId;
		/// <summary>
		/// The default Kill ignores the pid and exits this whole process with code 0, where
		/// Android's KillProcess signals the process with the given pid.
		/// </summary>
		public static void KillProcess(int pid) => Kill(pid);
	}

	public abstract class AsyncTask : Java.Lang.Object
	{
		private System.Threading.Thread mThread;
		protected virtual void OnPreExecute() { }
		protected abstract Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms);
		protected virtual void OnPostExecute(Java.Lang.Object result) { }
		/// <summary>OnPreExecute on the caller's thread, DoInBackground on a worker, then OnPostExecute.</summary>
		public AsyncTask Execute(params Java.Lang.Object[] parms)
		{
			OnPreExecute();
			// OnPostExecute runs on the worker thread right after DoInBackground, unlike Android,
			// which posts it to the UI thread.
			mThread = new System.Threading.Thread(() => OnPostExecute(DoInBackground(parms))) { IsBackground = true };
			mThread.Start();
			return this;
		}
	}
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object
	{
		private readonly string mText;
		private Uri(string text) { mText = text; }
		public static Uri Parse(string text) => new Uri(text);
		public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
		public string Scheme => mText.Contains(':') ? mText.Substring(0, mText.IndexOf(':')) : null;
		private string Rest => mText.Contains("://") ? mText.Substring(mText.IndexOf("://") + 3) : null;
		public string Authority => Rest == null ? null : Rest.Split('/')[0];
		public string Path => Rest == null ? mText : Rest.Substring(Authority.Length);
		public IList<string> PathSegments => Path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(System.Uri.UnescapeDataString).ToList();
		public override string ToString() => mText;
		public override bool Equals(object obj) => obj is Uri u && u.mText == mText;
		public override int GetHashCode() => mText.GetHashCode();
	}
}

namespace Android.Database
{
	public interface ICursor : IDisposable
	{
		bool MoveToFirst();
		int GetColumnIndex(string columnName);
		string GetString(int columnIndex);
		void Close();
	}
}

namespace Android.Content.PM
{
	public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

	public class PackageInfo : Java.Lang.Object
	{
		public string PackageName, VersionName;
		public int VersionCode;
	}

	public class ActivityInfo : Java.Lang.Object
	{
		public string PackageName, Name;
	}

	public class ResolveInfo : Java.Lang.Object
	{
		public ActivityInfo ActivityInfo;
	}

	public class PackageManager : Java.Lang.Object
	{
		/// <summary>Other apps installed on the device, by package name; the host adds them.</summary>
		public static readonly HashSet<string> InstalledPackages = new HashSet<string>();

		/// <summary>versionName and versionCode as the manifest holds them.</summary>
		public PackageInfo GetPackageInfo(string packageName, int flags)
		{
			XNamespace a = "http://schemas.android.com/apk/res/android";
			var m = Android.App.AndroidHost.Manifest.Root;
			if ((string)m.Attribute("package") != packageName)
				throw new NameNotFoundException(packageName);
			return new PackageInfo { PackageName = packageName, VersionName = (string)m.Attribute(a + "versionName"), VersionCode = int.Parse((string)m.Attribute(a + "versionCode")) };
		}

		public Intent GetLaunchIntentForPackage(string packageName)
		{
			// The intent carries only the MAIN action and the package, where Android's also names
			// the launcher activity as its component and adds the LAUNCHER category.
			lock (InstalledPackages)
				return InstalledPackages.Contains(packageName) ? new Intent("android.intent.action.MAIN").SetPackage(packageName) : null;
		}

		/// <summary>The activities of other apps that the host registered for the intent's action.</summary>
		public IList<ResolveInfo> QueryIntentActivities(Intent intent, int flags)
		{
			return Android.App.AndroidHost.ActivitiesFor(intent.Action)
				.Select(r => new ResolveInfo { ActivityInfo = new ActivityInfo { PackageName = r.PackageName, Name = r.ClassName } }).ToList();
		}

		public class NameNotFoundException : Java.Lang.Throwable { public NameNotFoundException(string name) : base(name) { } }
	}
}

namespace Android.Content.Res
{
	public class Resources : Java.Lang.Object
	{
		public class Theme : Java.Lang.Object
		{
			/// <summary>The style ids applied to this theme, in order.</summary>
			public readonly List<int> AppliedStyles = new List<int>();
			/// <summary>
			/// Only records the id; force is ignored and no style attributes are applied, unlike
			/// Android, which merges the style into the theme.
			/// </summary>
			public void ApplyStyle(int resId, bool force) => AppliedStyles.Add(resId);
		}
	}
}

namespace Android.Content
{
	[Flags]
	public enum ActivityFlags { GrantReadUriPermission = 1 }

	[AttributeUsage(AttributeTargets.Class)]
	public class BroadcastReceiverAttribute : Attribute { }

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	public class IntentFilter : Java.Lang.Object
	{
		private readonly List<string> mActions = new List<string>();
		public void AddAction(string action) => mActions.Add(action);
		public bool HasAction(string action) => mActions.Contains(action);
	}

	public class ComponentName : Java.Lang.Object
	{
		public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
		public string PackageName { get; }
		public string ClassName { get; }
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string ExtraStream = "android.intent.extra.STREAM";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraIntent = "android.intent.extra.INTENT";
		public const string ExtraTitle = "android.intent.extra.TITLE";

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(Intent other)
		{
			Action = other.Action; Data = other.Data; Type = other.Type; Package = other.Package; Component = other.Component; Flags = other.Flags;
			foreach (var kv in other.Extras.mValues) Extras.mValues[kv.Key] = kv.Value;
		}
		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		public string Type { get; set; }
		public string Package { get; set; }
		public ComponentName Component { get; set; }
		public ActivityFlags Flags { get; set; }
		public Android.OS.Bundle Extras { get; } = new Android.OS.Bundle();

		public Intent PutExtra(string name, object value) { Extras.mValues[name] = value; return this; }
		public int GetIntExtra(string name, int defaultValue) => Extras.mValues.TryGetValue(name, out var v) && v is int n ? n : defaultValue;
		public Java.Lang.Object GetParcelableExtra(string name) => Extras.Get(name) as Java.Lang.Object;
		public Intent SetType(string type) { Type = type; return this; }
		public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
		public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
		public Intent SetPackage(string pkg) { Package = pkg; return this; }
		public Intent SetComponent(ComponentName component) { Component = component; return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
	}

	public class ClipData : Java.Lang.Object
	{
		private ClipData(string label, string text) { Label = label; Text = text; }
		public string Label { get; }
		public string Text { get; }
		public static ClipData NewPlainText(string label, string text) => new ClipData(label, text);
	}

	public class ClipboardManager : Java.Lang.Object
	{
		internal static readonly ClipboardManager Instance = new ClipboardManager();
		public ClipData PrimaryClip { get; set; }
	}

	public static class ContentUris
	{
		public static Android.Net.Uri WithAppendedId(Android.Net.Uri contentUri, long id) => Android.Net.Uri.Parse(contentUri.ToString().TrimEnd('/') + "/" + id);
	}

	/// <summary>Content rows by Uri, which the host adds; a query of a Uri with no rows added gives null, as a missing provider does.</summary>
	public class ContentResolver : Java.Lang.Object
	{
		private static readonly Dictionary<string, List<Dictionary<string, string>>> mTables = new Dictionary<string, List<Dictionary<string, string>>>();

		public static void AddRow(string uri, Dictionary<string, string> row)
		{
			lock (mTables)
			{
				if (!mTables.TryGetValue(uri, out var rows)) mTables[uri] = rows = new List<Dictionary<string, string>>();
				rows.Add(row);
			}
		}

		public static void ClearRows() { lock (mTables) mTables.Clear(); }

		/// <summary>Only the "column=?" selection form is understood, with its one argument.</summary>
		public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
		{
			List<Dictionary<string, string>> rows;
			lock (mTables)
				if (uri == null || !mTables.TryGetValue(uri.ToString(), out rows)) return null;
			IEnumerable<Dictionary<string, string>> sel = rows;
			if (selection != null)
			{
				// Takes the column name before '=' and compares it with selectionArgs[0] only;
				// projection and sortOrder are ignored, where Android hands them all to the
				// provider.
				string col = selection.Split('=')[0].Trim();
				sel = rows.Where(r => r.TryGetValue(col, out var v) && v == selectionArgs[0]);
			}
			return new RowCursor(sel.ToList());
		}

		private class RowCursor : Java.Lang.Object, Android.Database.ICursor
		{
			private readonly List<Dictionary<string, string>> mRows;
			private readonly List<string> mColumns;
			private int mPos = -1;
			public RowCursor(List<Dictionary<string, string>> rows) { mRows = rows; mColumns = rows.SelectMany(r => r.Keys).Distinct().ToList(); }
			public bool MoveToFirst() { mPos = 0; return mRows.Count > 0; }
			public int GetColumnIndex(string columnName) => mColumns.IndexOf(columnName);
			public string GetString(int columnIndex) => mRows[mPos].TryGetValue(mColumns[columnIndex], out var v) ? v : null;
			public void Close() { }
		}
	}

	/// <summary>What every context shares in one app: its receivers, package, folders and system services.</summary>
	public abstract class Context : Java.Lang.Object
	{
		public const string AudioService = "audio";
		public const string ClipboardService = "clipboard";

		private static readonly List<(BroadcastReceiver, IntentFilter)> mReceivers = new List<(BroadcastReceiver, IntentFilter)>();

		public static bool IsRegistered(BroadcastReceiver receiver) { lock (mReceivers) return mReceivers.Any(r => r.Item1 == receiver); }

		public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (mReceivers) mReceivers.Add((receiver, filter));
			return null;
		}

		public virtual void UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (mReceivers)
				if (mReceivers.RemoveAll(r => r.Item1 == receiver) == 0)
					throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
		}

		/// <summary>Delivers the intent to each registered receiver whose filter has its action, on the caller's thread.</summary>
		public virtual void SendBroadcast(Intent intent)
		{
			List<BroadcastReceiver> targets;
			lock (mReceivers) targets = mReceivers.Where(r => r.Item2.HasAction(intent.Action)).Select(r => r.Item1).ToList();
			// Receivers run synchronously, before SendBroadcast returns, where Android queues the
			// broadcast and calls OnReceive later on the main thread.
			foreach (var r in targets) r.OnReceive(this, intent);
		}

		public virtual string PackageName => (string)Android.App.AndroidHost.Manifest.Root.Attribute("package");
		public virtual Android.Content.PM.PackageManager PackageManager { get; } = new Android.Content.PM.PackageManager();
		public virtual ContentResolver ContentResolver { get; } = new ContentResolver();

		public virtual Java.IO.File ExternalCacheDir
		{
			get
			{
				var d = new Java.IO.File(System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path, "Android", "data", PackageName, "cache"));
				d.Mkdirs();
				return d;
			}
		}

		public virtual Java.Lang.Object GetSystemService(string name)
		{
			switch (name)
			{
				case AudioService: return Android.Media.AudioManager.Instance;
				case ClipboardService: return ClipboardManager.Instance;
				default: return null;
			}
		}

		public virtual void StartActivity(Intent intent) => Android.App.AndroidHost.Start(null, intent, -1);
	}
}

namespace Android.Widget
{
	public enum ToastLength { Short = 0, Long = 1 }

	/// <summary>Prints what it shows to the console and keeps the last one shown.</summary>
	public class Toast : Java.Lang.Object
	{
		public static Toast Last { get; private set; }
		public static readonly List<string> Shown = new List<string>();
		private Toast(string text) { Text = text; }
		public string Text { get; }
		public bool Cancelled { get; private set; }
		/// <summary>
		/// Context and duration are ignored; Show only records and prints the text rather than
		/// putting it on screen.
		/// </summary>
		public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast(text);
		public void Show()
		{
			Last = this;
			lock (Shown) Shown.Add(Text);
			Console.WriteLine("[toast] " + Text);
		}
		public void Cancel() => Cancelled = true;
	}
}

namespace Android.Provider
{
	public static class DocumentsContract
	{
		public static bool IsDocumentUri(Android.Content.Context context, Android.Net.Uri uri)
		{
			var seg = uri.PathSegments;
			return uri.Scheme == "content" && uri.Authority != null && uri.Authority.EndsWith(".documents") && seg.Count == 2 && seg[0] == "document";
		}

		public static string GetDocumentId(Android.Net.Uri uri)
		{
			var seg = uri.PathSegments;
			if (seg.Count < 2 || seg[0] != "document") throw new Java.Lang.IllegalArgumentException("Invalid URI: " + uri);
			return seg[1];
		}
	}

	public static class MediaStore
	{
		public static class Images { public static class Media { public static readonly Android.Net.Uri ExternalContentUri = Android.Net.Uri.Parse("content://media/external/images/media"); } }
		public static class Video { public static class Media { public static readonly Android.Net.Uri ExternalContentUri = Android.Net.Uri.Parse("content://media/external/video/media"); } }
		public static class Audio { public static class Media { public static readonly Android.Net.Uri ExternalContentUri = Android.Net.Uri.Parse("content://media/external/audio/media"); } }
	}
}
