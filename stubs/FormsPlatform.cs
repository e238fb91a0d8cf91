// Stand-in for the Xamarin.Forms Android platform (Xamarin.Forms.Platform.Android, and the ExportRendererAttribute and
// AndroidTitleBarVisibility that live in that assembly): Forms.Init sets Device.PlatformServices and registers exported
// renderers and [Dependency] classes through Forms' own Registrar; LoadApplication shows App.MainPage, creating the
// renderer of each element that has one and calling SetElement (anew each time a page is shown), lays the page out to
// the display and draws page backgrounds and the native views onto a Skia-backed canvas. Modal pages are the dialogs
// shown over the current page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using XLabs.Platform.Device;

namespace Xamarin.Forms
{
	public enum AndroidTitleBarVisibility { Default, Never }

	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class ExportRendererAttribute : HandlerAttribute
	{
		public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
	}

	public static class Forms
	{
		public static global::Android.Content.Context Context { get; private set; }
		public static bool IsInitialized { get; private set; }
		public static AndroidTitleBarVisibility TitleBarVisibility { get; private set; }

		public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
		{
			Context = activity;
			if (IsInitialized) return;
			Device.PlatformServices = new PlatformServices();
			DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
			Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
			IsInitialized = true;
		}

		public static void SetTitleBarVisibility(AndroidTitleBarVisibility visibility) => TitleBarVisibility = visibility;

		private class SystemResourcesProvider : ISystemResourcesProvider
		{
			public IResourceDictionary GetSystemResources() => new ResourceDictionary();
		}

		private class StandInTicker : Ticker
		{
			private Timer mTimer;
			protected override void EnableTimer() => mTimer = new Timer(_ => SendSignals(), null, 0, 16);
			protected override void DisableTimer() => mTimer?.Dispose();
		}

		private class PlatformServices : IPlatformServices
		{
			public bool IsInvokeRequired => false;
			public string RuntimePlatform => Device.Android;
			public OSAppTheme RequestedTheme => OSAppTheme.Light;
			public void BeginInvokeOnMainThread(Action action) => action();
			public Ticker CreateTicker() => new StandInTicker();
			public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
			public string GetHash(string input) => GetMD5Hash(input);
			public string GetMD5Hash(string input) => string.Concat(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
			public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch { NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Large => 22, _ => 17 };
			public Color GetNamedColor(string name) => Color.Default;
			public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(File.OpenRead(uri.LocalPath));
			public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
			public void OpenUriAction(Uri uri) => Console.WriteLine("[open] " + uri);
			public void StartTimer(TimeSpan interval, Func<bool> callback)
			{
				Timer t = null;
				t = new Timer(_ => { if (!callback()) t.Dispose(); }, null, interval, interval);
			}
			public void QuitApplication() { }
			public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
			{
				var r = Platform.Android.Platform.GetRenderer(view);
				if (r == null) return new SizeRequest(Size.Zero);
				var screen = AndroidDevice.CurrentDevice.Display;
				double d = screen.Scale;
				// An unbounded side is measured at most to the screen's size.
				r.View.Measure((int)(Math.Min(widthConstraint * d, screen.Width)), (int)(Math.Min(heightConstraint * d, screen.Height)));
				return new SizeRequest(new Size(r.View.MeasuredWidth / d, r.View.MeasuredHeight / d));
			}
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
	{
		public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
		public TElement OldElement { get; }
		public TElement NewElement { get; }
	}

	public interface IVisualElementRenderer
	{
		VisualElement Element { get; }
		global::Android.Views.View View { get; }
		void SetElement(VisualElement element);
	}

	/// <summary>The renderer is the container view of its native control, as on Android.</summary>
	public abstract class ViewRenderer<TElement, TNativeView> : global::Android.Views.ViewGroup, IVisualElementRenderer
		where TElement : View where TNativeView : global::Android.Views.View
	{
		protected ViewRenderer() : base(Xamarin.Forms.Forms.Context) { }
		public TElement Element { get; private set; }
		public TNativeView Control { get; private set; }
		VisualElement IVisualElementRenderer.Element => Element;
		global::Android.Views.View IVisualElementRenderer.View => this;

		public void SetElement(VisualElement element)
		{
			var old = Element;
			Element = (TElement)element;
			OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
		}

		protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

		protected void SetNativeControl(TNativeView control)
		{
			Control = control;
			AddView(control);
		}
	}

	public class FormsApplicationActivity : global::Android.App.Activity
	{
		public Platform Platform { get; private set; }

		protected void LoadApplication(Application application)
		{
			Platform = new Platform(application);
		}
	}

	/// <summary>Shows the application's main page and the modal pages over it, and draws them.</summary>
	public class Platform : INavigation
	{
		private static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> mRenderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();
		private readonly Application mApp;
		private readonly List<Page> mModals = new List<Page>();
		private Page mShown;

		public static Platform Current { get; private set; }

		public Platform(Application app)
		{
			mApp = app;
			Current = this;
			app.NavigationProxy.Inner = this;
			app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Show(); };
			Show();
		}

		public static IVisualElementRenderer GetRenderer(VisualElement element) => element != null && mRenderers.TryGetValue(element, out var r) ? r : null;

		public Page Shown => mShown;

		private void Show()
		{
			var page = mApp.MainPage;
			if (page == null) return;
			if (page is MasterDetailPage md && page != mShown)
				md.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(MasterDetailPage.Detail) && mApp.MainPage == md) Render(md); };
			mShown = page;
			Render(page);
		}

		private static string Describe(Page page) => page is MasterDetailPage md ? page.GetType().Name + " > " + md.Detail?.GetType().Name : page.GetType().Name;

		private void Render(Page page)
		{
			var d = AndroidDevice.CurrentDevice.Display;
			var screen = new Rectangle(0, 0, d.Width / d.Scale, d.Height / d.Scale);
			CreateRenderers(page);
			// The master is a drawer over the detail; both take the whole screen.
			if (page is IMasterDetailPageController mdc)
				mdc.MasterBounds = mdc.DetailBounds = screen;
			page.Layout(screen);
			Console.WriteLine("[screen] " + Describe(page));
			Draw();
		}

		private static void CreateRenderers(Element element)
		{
			// A page shown again gets new renderers, as on Android, and the ones they replace are disposed. Each element
			// is backed by a native view there (the default one where none is exported), which Forms needs before it lays
			// an element's children out.
			if (element is VisualElement ve)
			{
				ve.IsPlatformEnabled = true;
				var handler = Registrar.Registered.GetHandlerType(ve.GetType());
				if (handler != null && typeof(IVisualElementRenderer).IsAssignableFrom(handler))
				{
					var r = (IVisualElementRenderer)Activator.CreateInstance(handler);
					if (mRenderers.TryGetValue(ve, out var old)) old.View.Dispose();
					mRenderers.AddOrUpdate(ve, r);
					r.SetElement(ve);
				}
			}
			IEnumerable<Element> children = element is MasterDetailPage md ? new Element[] { md.Master, md.Detail }.Where(c => c != null) : ((IElementController)element).LogicalChildren;
			foreach (var c in children.ToList()) CreateRenderers(c);
		}

		/// <summary>What was drawn last: the screen's picture and the canvas that recorded the drawing.</summary>
		public global::Android.Graphics.Bitmap Screen { get; private set; }
		public global::Android.Graphics.Canvas Canvas { get; private set; }

		/// <summary>Draws the background of each page and measures and draws the native view of each rendered element of the shown page (and of the modal pages over it), at the element's place.</summary>
		public global::Android.Graphics.Canvas Draw()
		{
			var d = AndroidDevice.CurrentDevice.Display;
			var bitmap = global::Android.Graphics.Bitmap.CreateBitmap(d.Width, d.Height, global::Android.Graphics.Bitmap.Config.Argb8888);
			var canvas = new global::Android.Graphics.Canvas(bitmap);
			canvas.DrawColor(global::Android.Graphics.Color.White);
			var pages = new List<Page> { mShown is MasterDetailPage md ? md.Detail ?? md : mShown };
			lock (mModals) pages.AddRange(mModals);
			foreach (var p in pages.Where(p => p != null))
				DrawTree(p, canvas, d.Scale);
			Screen = bitmap;
			Canvas = canvas;
			return canvas;
		}

		private static void DrawTree(Element element, global::Android.Graphics.Canvas canvas, double scale)
		{
			var ve = element as VisualElement;
			var b = ve?.Bounds ?? Rectangle.Zero;
			var origin = b.Location;
			for (var p = ve?.Parent as VisualElement; p != null; p = p.Parent as VisualElement) origin = origin.Offset(p.X, p.Y);
			if (ve is Page page && page.BackgroundColor != Color.Default)
			{
				var c = page.BackgroundColor;
				var paint = new global::Android.Graphics.Paint { Color = new global::Android.Graphics.Color((int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255), (int)(c.A * 255)) };
				canvas.DrawRect((float)(origin.X * scale), (float)(origin.Y * scale), (float)((origin.X + b.Width) * scale), (float)((origin.Y + b.Height) * scale), paint);
			}
			if (GetRenderer(ve) is IVisualElementRenderer r)
			{
				r.View.Measure((int)(b.Width * scale), (int)(b.Height * scale));
				canvas.Save();
				canvas.Translate((float)(origin.X * scale), (float)(origin.Y * scale));
				r.View.Draw(canvas);
				canvas.Restore();
			}
			foreach (var c in ((IElementController)element).LogicalChildren.ToList()) DrawTree(c, canvas, scale);
		}

		/// <summary>Saves the picture of the screen as PNG.</summary>
		public void SaveScreen(string path)
		{
			using (var fs = File.Create(path)) Screen.Compress(global::Android.Graphics.Bitmap.CompressFormat.Png, 100, fs);
		}

		// INavigation: the modal pages are shown over the current page.
		public IReadOnlyList<Page> ModalStack { get { lock (mModals) return mModals.ToList(); } }
		public IReadOnlyList<Page> NavigationStack => new List<Page>();
		public Task PushModalAsync(Page page) => PushModalAsync(page, false);
		public Task PushModalAsync(Page page, bool animated)
		{
			lock (mModals) mModals.Add(page);
			Console.WriteLine("[dialog shown] " + (page.Title ?? page.GetType().Name));
			CreateRenderers(page);
			return Task.CompletedTask;
		}
		public Task<Page> PopModalAsync() => PopModalAsync(false);
		public Task<Page> PopModalAsync(bool animated)
		{
			Page page;
			lock (mModals)
			{
				page = mModals.LastOrDefault();
				if (page != null) mModals.Remove(page);
			}
			if (page != null) Console.WriteLine("[dialog hidden] " + (page.Title ?? page.GetType().Name));
			return Task.FromResult(page);
		}
		public void InsertPageBefore(Page page, Page before) => throw new NotSupportedException();
		public Task<Page> PopAsync() => throw new NotSupportedException();
		public Task<Page> PopAsync(bool animated) => throw new NotSupportedException();
		public Task PopToRootAsync() => throw new NotSupportedException();
		public Task PopToRootAsync(bool animated) => throw new NotSupportedException();
		public Task PushAsync(Page page) => throw new NotSupportedException();
		public Task PushAsync(Page page, bool animated) => throw new NotSupportedException();
		public void RemovePage(Page page) => throw new NotSupportedException();
	}

	/// <summary>Loads an ImageSource (a stream or a file) into a bitmap.</summary>
	public class StreamImagesourceHandler
	{
		public async Task<global::Android.Graphics.Bitmap> LoadImageAsync(ImageSource imagesource, global::Android.Content.Context context, CancellationToken cancelationToken = default)
		{
			if (imagesource is FileImageSource file)
				return global::Android.Graphics.BitmapFactory.DecodeFile(file.File);
			if (imagesource is StreamImageSource src && src.Stream != null)
				using (var stream = await ((IStreamImageSource)src).GetStreamAsync(cancelationToken).ConfigureAwait(false))
					return stream == null ? null : global::Android.Graphics.BitmapFactory.DecodeStream(stream);
			return null;
		}
	}
}
